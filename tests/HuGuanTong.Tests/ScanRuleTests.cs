using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace JieHu.Tests
{
    /// <summary>The rules the scan rests on: locking, the ledger combinations, label scoring, gaps.</summary>
    public class ScanRuleTests
    {
        [Fact]
        public void LockedTagsAndConfirmedHouseholdsKeepTheirLabels()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            d.SetTag(b.Label110, new Tag { Hh = Drawing.Hid(a.Name), Role = Role.Label, Locked = true, Dn = 110 });
            var s = d.Session;
            s.Scan(null);
            Assert.Equal(Drawing.Hid(a.Name), d.TagOf(b.Label110).Hh);
            // A confirmed household takes no labels in matching: a label set loose goes to no one.
            s.Confirm(Drawing.Hid(b.Name));
            Assert.True(d.TagOf(b.Label160).Locked);
            d.SetTag(b.Label160, new Tag { Hh = "", Role = Role.Label, Dn = 160 });
            s.Scan(null);
            Assert.Null(d.TagOf(b.Label160));
        }

        [Fact]
        public void LedgerCombinationsThatTieOrCannotBeMetDecideNothing()
        {
            var d = new Drawing();
            var a = d.House("1号", 0);
            d.Text(d.PipeL, "DN110-10", 15, 2.8);   // a second 10 on the same pipe: two ways to make 10
            d.Ledger(a.Name, 10, 99);
            var r = d.Session.Scan(null);
            Assert.Equal((0, 1, 1, 0), (r.XlSolved, r.XlAmbiguous, r.XlUnreachable, r.ByExcel));
        }

        [Fact]
        public void LabelGoesToTheColourMatchedPipeEvenWhenAnotherIsNearer()
        {
            var d = new Drawing();
            var p110 = d.Pline(d.PipeL, false, 4, 0, 0, 20, 0);
            var p160 = d.Pline(d.PipeL, false, 3, 0, 3, 20, 3);
            d.Text(d.PipeL, "DN160-20", 10, 1.2);    // 1.2 from the DN110 pipe, 1.8 from the DN160 one
            var s = d.Session; s.Refresh(false);
            Assert.Equal(p160, s.W.Labels.Single().Pipe.Id);
        }

        [Fact]
        public void LabelOnAPipeLeadingToAHouseGoesToThatHouseholdThoughAnotherIsNearer()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            // A branch from a's septic pipe running up towards b; its label sits nearer b's house.
            d.Pline(d.PipeL, false, 4, 26, 4, 26, 17);
            var lab = d.Text(d.PipeL, "DN110-13", 27, 14);
            d.Session.Scan(null);
            Assert.Equal(Drawing.Hid(a.Name), d.TagOf(lab).Hh);
        }

        [Fact]
        public void PipeEndsNearAnotherPipeAreGapsUnlessASepticOrWellIsThere()
        {
            var d = new Drawing();
            d.Pline(d.PipeL, false, 4, 0, 0, 20, 0);
            d.Pline(d.PipeL, false, 4, 5, 1, 5, 10);    // end 1 from the first pipe: a gap
            d.Pline(d.PipeL, false, 4, 15, 1, 15, 10);  // the same, but a well stands at the end
            d.Circle(d.WellL, 15, 1, 0.4);
            d.Pline(d.PipeL, false, 4, 8, 0.5, 8, 10);  // within the join tolerance: joined, no gap
            var s = d.Session; s.Refresh(false);
            Assert.Equal(new[] { (5.0, 1.0) }, s.W.Gaps.Select(g => (g.X, g.Y)));
        }
    }
}
