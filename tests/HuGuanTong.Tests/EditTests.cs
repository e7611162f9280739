/*
 * Tests of the household editing session. Each test builds a fresh Drawing with one to three
 * houses, scans it with Scan(null), calls the session's editing methods (Assign, Confirm,
 * SetPending, Next and the split planners), and then checks the tags on entities and the statuses
 * in s.M. Tags are set directly with SetTag where a test needs a locked or foreign entity. The
 * split tests call Refresh(false) after drawing or tagging more entities past the first scan and
 * before PlanSplits. Households are referred to by Drawing.Hid of the house name, so A and B are
 * ids, not display names.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace JieHu.Tests
{
    public class EditTests
    {
        [Fact]
        public void BrushAddsTogglesRemovesOnlyOwnAndFences()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            var stub = d.Pline(d.PipeL, false, 4, 15, 24, 15, 30);     // unlabelled piece on b's DN110 pipe
            var s = d.Session; s.Scan(null);
            string A = Drawing.Hid(a.Name), B = Drawing.Hid(b.Name);
            // The third argument true makes the brush spread: b's DN110 pipe, its label and the
            // unlabelled piece joined to it all go to A, which makes 3 changes.
            Assert.Equal(3, s.Assign(new[] { b.Pipe110 }, A, true));
            Assert.Equal(new[] { A, A, A }, new[] { b.Pipe110, b.Label110, stub }.Select(i => d.TagOf(i).Hh));
            // The same brush call on entities that are already A's takes them out: 2 entities
            // change and the label's tag is gone.
            Assert.Equal(2, s.Assign(new[] { b.Pipe110 }, A, true));     // a second click takes it out
            Assert.Null(d.TagOf(b.Label110));
            // The fourth argument true only removes, and only from the household given; a's DN160
            // pipe is A's, not B's, so nothing changes and its tag stays A.
            Assert.Equal(0, s.Assign(new[] { a.Pipe160 }, B, false, true)); // not b's: nothing to remove
            Assert.Equal(A, d.TagOf(a.Pipe160).Hh);
            // Corners span x 21..30 and y 18..30, on the side of the drawing where b is placed at
            // 20.
            var fence = new Point3dCollection { new Point3d(21, 30, 0), new Point3d(21, 18, 0), new Point3d(30, 18, 0), new Point3d(30, 30, 0) };
            var sel = d.Doc.Editor.SelectFence(fence);
            Assert.Equal(3, sel.Value.Count);                            // b's septic tank, DN160 pipe and label
            // With spreading off, just the fenced entities are assigned, all three to A.
            s.Assign(sel.Value.GetObjectIds(), A, false);
            Assert.Equal(new[] { A, A, A }, new[] { b.Septic, b.Pipe160, b.Label160 }.Select(i => d.TagOf(i).Hh));
        }

        [Fact]
        public void ChangingAConfirmedHouseholdSetsItBackAndSpreadingStopsAtAnotherLockedPipe()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            var link = d.Pline(d.PipeL, false, 4, 26, 4, 26, 10);         // unlabelled, off a's DN160 pipe
            var s = d.Session; s.Scan(null);
            string A = Drawing.Hid(a.Name), B = Drawing.Hid(b.Name);
            // The link is tagged to B and locked before any edit, so it stands for a pipe that
            // another household has fixed.
            d.SetTag(link, new Tag { Hh = B, Role = Role.Pipe, Locked = true, Dn = 110 });
            s.Confirm(A);
            // Assigning into a confirmed household sends it back to Suggested, and the spread from
            // a's DN160 pipe stops at the locked link, which keeps B.
            s.Assign(new[] { a.Pipe160 }, A, false);
            Assert.Equal(HhStatus.Suggested, s.M.Of(A).M.Status);
            Assert.Equal(B, d.TagOf(link).Hh);
            s.Confirm(B);                                                // b loses its DN160 pipe to a
            // The household that gives an entity up is set back too, so confirmed B returns to
            // Suggested.
            s.Assign(new[] { b.Pipe160 }, A, false);
            Assert.Equal(HhStatus.Suggested, s.M.Of(B).M.Status);
        }

        [Fact]
        public void NextConfirmPendingAndHints()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            // Erasing b's septic tank gives b a problem, so Next(true) offers it ahead of a.
            d.Erase(b.Septic);
            var s = d.Session; s.Scan(null);
            string A = Drawing.Hid(a.Name), B = Drawing.Hid(b.Name);
            var h = s.Next(true);
            Assert.Equal(B, h.Id);                                        // the one with a problem first
            Assert.Contains("没配上化粪池：按 B 再点这户的化粪池归入；图上没画就忽略。", Hints.For(h));
            // Making b current moves the view; its centre lands on (20, 24), with b placed at 20.
            s.SetCurrent(h.Id);
            var v = d.Doc.Editor.GetCurrentView();
            Assert.Equal((20.0, 24.0), (v.CenterPoint.X, v.CenterPoint.Y));
            // Confirming locks the household's tags, checked here on b's DN110 label.
            s.Confirm(B);
            Assert.Equal((HhStatus.Confirmed, true), (s.M.Of(B).M.Status, d.TagOf(b.Label110).Locked));
            Assert.Equal(A, s.Next(true).Id);                             // then any unconfirmed one
            // SetPending keeps the note and sets Pending, and the hint list then holds only the
            // pending message.
            s.SetPending(A, "等现场");
            Assert.Equal(("等现场", HhStatus.Pending), (s.M.Of(A).M.Note, s.M.Of(A).M.Status));
            Assert.Equal(new[] { "已标记待查：处理完后回车确认。" }, Hints.For(s.M.Of(A)));
            // Confirm also ends Pending; with both households confirmed, Next(true) has nothing
            // left to give.
            s.Confirm(A);
            Assert.Null(s.Next(true));
        }

        [Fact]
        public void SplitsCutAtTheJointElseTheTurnElseBetweenLabelsAndTagThePieces()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            var s = d.Session; s.Scan(null);
            string A = Drawing.Hid(a.Name), B = Drawing.Hid(b.Name);
            var shared = new List<ObjectId>();
            // Draws a DN110 label on the pipe layer and tags it as a label of the given household.
            ObjectId Lab(string t, double x, double y, string hh, double rot = 0)
            { var id = d.Text(d.PipeL, t, x, y, rot: rot); d.SetTag(id, new Tag { Hh = hh, Role = Role.Label, Dn = 110 }); return id; }
            // Each of the three shared runs gets one label for A and one for B, so each must be
            // cut in two; the runs differ only in where the cut can go.
            shared.Add(d.Pline(d.PipeL, false, 4, 0, -10, 40, -10));     // a joint at x = 20
            // This branch ends on the first run at (20, -10), which gives that run a joint.
            d.Pline(d.PipeL, false, 4, 20, -20, 20, -10);
            Lab("DN110-5", 5, -9, A); Lab("DN110-6", 30, -9, B);
            shared.Add(d.Pline(d.PipeL, false, 4, 0, -30, 20, -30, 20, -50));   // a turn at (20,-30)
            Lab("DN110-7", 8, -29, A); Lab("DN110-8", 21.2, -42, B, System.Math.PI / 2);
            shared.Add(d.Pline(d.PipeL, false, 4, 0, -60, 40, -60));     // neither
            Lab("DN110-9", 5, -59, A); Lab("DN110-4", 35, -59, B);
            s.Refresh(false);
            // Clearing the diameter of the third run's first label checks that its pieces still
            // come out as DN110, as asserted below.
            s.W.Labels.Single(l => l.Text == "DN110-9").Dn = 0;             // a run whose first label has no diameter
            // Sorting by the first vertex's Y and reversing puts the plans in top-down order: -10,
            // -30, -60.
            var plans = s.PlanSplits().OrderBy(p => p.Pipe.P[0].Y).Reverse().ToList();
            Assert.Equal(new[] { "接入点", "拐点", "两标注中点" }, plans.Select(p => p.Why.Single()));
            // Every cut lands at x = 20: the joint, the turn, and the midpoint of labels at x 5
            // and 35.
            Assert.Equal(new[] { (20.0, -10.0), (20.0, -30.0), (20.0, -60.0) }, plans.Select(p => (p.Points[0].X, p.Points[0].Y)));
            Assert.Equal(3, s.DoSplits(plans));
            foreach (var id in shared) Assert.True(id.IsErased);
            // Each run splits into pieces 20 long, so the length filter below 30 keeps them; six
            // of the kept pipes carry tags, three for each household.
            var pieces = s.W.Pipes.Where(p => p.P[0].Y <= -10 && p.P[0].Y >= -60 && p.P.Count >= 2 && p.Len < 30).ToList();
            Assert.Equal(6, pieces.Count(p => p.Tag != null));
            Assert.All(pieces.Where(p => p.Tag != null), p => Assert.Equal(110, p.Tag.Dn));
            Assert.Equal(3, s.M.Of(A).Pipes.Count(p => p.P[0].Y < 0));
            Assert.Equal(3, s.M.Of(B).Pipes.Count(p => p.P[0].Y < 0));
        }

        [Fact]
        public void ManualCutNeedsAPointAwayFromTheEnds()
        {
            var d = new Drawing();
            var a = d.House("1号", 0);
            var s = d.Session; s.Scan(null);
            var pipe = (PipeG)s.W.ById[a.Pipe160];
            // A point at x 39.97 gives no plan, while x 30 does; the 18 long pipe then splits into
            // pieces of 8 and 10.
            Assert.Null(Splitter.ManualPlan(pipe, new Point2d(39.97, 4.5)));
            var plan = Splitter.ManualPlan(pipe, new Point2d(30, 4.5));
            Assert.Equal(1, s.DoSplits(new List<Splitter.Plan> { plan }));
            var parts = s.M.Of(Drawing.Hid(a.Name)).Pipes.Where(p => p.Dn == 160).Select(p => p.Len).OrderBy(x => x);
            Assert.Equal(new[] { 8.0, 10.0 }, parts.Select(x => System.Math.Round(x, 6)));
        }

        [Fact]
        public void ACutOnTheSameJointAsThePreviousIsDroppedWithItsHousehold()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20); var c = d.House("3号", 40);
            var s = d.Session; s.Scan(null);
            d.Pline(d.PipeL, false, 4, 0, -10, 40, -10);
            d.Pline(d.PipeL, false, 4, 20, -20, 20, -10);                // the only joint, at 20
            // Labels at x 10, 20 and 30 belong to a, b and c. The cut between a and b and the cut
            // between b and c would both fall on the joint at 20, so the second is dropped and c's
            // piece with it.
            foreach (var (t, x, h) in new[] { ("DN110-1", 10.0, a), ("DN110-2", 20.0, b), ("DN110-3", 30.0, c) })
                d.SetTag(d.Text(d.PipeL, t, x, -9), new Tag { Hh = Drawing.Hid(h.Name), Role = Role.Label, Dn = 110 });
            s.Refresh(false);
            var plan = s.PlanSplits().Single();
            Assert.Equal(new[] { 20.0 }, plan.Dists);
            Assert.Equal(new[] { Drawing.Hid(a.Name), Drawing.Hid(b.Name) }, plan.PieceHh);
            Assert.Equal(2, Splitter.Pieces(plan).Count());
        }
    }
}
