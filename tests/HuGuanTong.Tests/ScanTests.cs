/*
 * Tests the scan that tags drawing entities with household ids and builds the model. It covers
 * whole-drawing and window scans, ledger lengths, layer guessing, where settings are stored, and
 * the statistics for bad or loose items.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace JieHu.Tests
{
    public class ScanTests
    {

        [Fact]
        public void WholeDrawingScanTagsMembersAndBuildsTheModel()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20, 10.5, 20);
            // A's DN160 pipe passes through this septic outline with no vertex inside it, yet the
            // outline is still tagged to a.
            var through = d.Rect(d.SepticL, 24, 2.5, 27, 5.5);          // a's DN160 pipe runs through it, no vertex inside
            var s = d.Session;
            var r = s.Scan(null);
            // The two houses give 2 households, 4 labels, 4 pipes and 2 wells, and the extra
            // outline raises the septic count to 3. Nothing is decided from a ledger.
            Assert.Equal((2, 4, 4, 4, 4, 3, 2, 0), (r.Households, r.Labels, r.LabelsAssigned, r.Pipes, r.PipesAssigned, r.Septics, r.Wells, r.ByExcel));
            foreach (var (h, id) in new[] { (a, a.Label110), (a, a.Pipe110), (a, a.Pipe160), (a, a.Septic), (a, through), (a, a.Well), (a, a.House), (b, b.Label160), (b, b.Septic) })
                Assert.Equal(Drawing.Hid(h.Name), d.TagOf(id).Hh);
            var hb = s.M.Of(Drawing.Hid(b.Name));
            // The length text shows the label sum equal to the total, so 10.5 gives "10.5=10.5".
            Assert.Equal((10.5, 20.0, "10.5=10.5", "20=20"), (hb.S110, hb.S160, hb.F110, hb.F160));
            Assert.Empty(hb.Problems);
        }
    
        [Fact]
        public void LedgerLengthsDecideTheLabelsThatFitThem()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); d.House("2号", 20, 10.5, 20);
            // The ledger lengths 10 and 18 for 1号 match its two labels, so both are decided from
            // the ledger and both count as solved.
            d.Ledger(a.Name, 10, 18);
            var r = d.Session.Scan(null);
            Assert.Equal((2, 2, 0, 0), (r.ByExcel, r.XlSolved, r.XlAmbiguous, r.XlUnreachable));
            Assert.Equal(Drawing.Hid(a.Name), d.TagOf(a.Label110).Hh);
        }

        [Fact]
        public void WindowScanLeavesTagsOutsideTheScope()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            var s = d.Session;
            s.Scan(null);
            // Both labels are wrongly put in the other household; only a's are in the window.
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                // Both DN110 labels are retagged to the wrong household before the window scan.
                XD.Set(XD.OpenW(tr, a.Label110), new Tag { Hh = Drawing.Hid(b.Name), Role = Role.Label, Dn = 110 });
                XD.Set(XD.OpenW(tr, b.Label110), new Tag { Hh = Drawing.Hid(a.Name), Role = Role.Label, Dn = 110 });
                tr.Commit();
            }
            // The window holds only a's label and pipe, so a's label is corrected while b's label,
            // outside the window, keeps its wrong tag.
            s.Scan(new HashSet<ObjectId> { a.Label110, a.Pipe110 });
            Assert.Equal(Drawing.Hid(a.Name), d.TagOf(a.Label110).Hh);
            Assert.Equal(Drawing.Hid(a.Name), d.TagOf(b.Label110).Hh);
        }

        [Fact]
        public void LayerGuessFindsOtherLayerNamesAndScanThenFindsHouseholds()
        {
            // Every layer gets a non-default name, so the scan finds nothing until the layers are
            // guessed.
            var d = new Drawing { PipeL = "接户管线", NameL = "门牌", HouseL = "房屋", SepticL = "化粪池", WellL = "检查井" };
            d.House("1号", 0); d.House("2号", 20); d.House("3号", 40);
            var s = d.Session;
            var report = s.AutoLayersIfEmpty();
            Assert.Contains("管线：接户管线", report);
            Assert.Contains("户名：门牌", report);
            Assert.Contains("房屋：房屋", report);
            Assert.Contains("化粪池：化粪池", report);
            Assert.Contains("井：检查井", report);
            // The guessed name layer is also saved to the local settings.
            Assert.Equal(new[] { "门牌" }, JhSettings.LoadLocal().NameLayers);
            var r = s.Scan(null);
            Assert.Equal((3, 6, 6, 3), (r.Households, r.LabelsAssigned, r.PipesAssigned, r.Septics));
            // Once the layers are set, a second call returns null.
            Assert.Null(s.AutoLayersIfEmpty());
        }

        [Fact]
        public void SettingsAreKeptInTheDrawingAndAsTheLocalDefault()
        {
            var d = new Drawing();
            var s = d.Session;
            // The settings are changed on a clone, so the session's own settings change only
            // through SaveSettings.
            var mine = s.S.Clone(); mine.Village = "测试村"; mine.PipeLayers = new List<string> { "P1", "P2" };
            s.SaveSettings(mine);
            Assert.Equal("测试村", JhSettings.LoadLocal().Village);
            string xml;
            // Besides the local default, the settings are stored as XML under "SETTINGS" in the
            // drawing's dictionary.
            using (var tr = d.Db.TransactionManager.StartTransaction()) { xml = Nod.GetString(tr, d.Db, "SETTINGS"); tr.Commit(); }
            var back = JhSettings.FromXml(xml);
            Assert.Equal("测试村", back.Village);
            Assert.Equal(new[] { "P1", "P2" }, back.PipeLayers);
        }
    
        [Fact]
        public void StatisticsCountBadOrphanLabelsGapsAndLooseParts()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); d.House("2号", 20);
            d.Text(d.PipeL, "DN110-abc", 30, 12);               // DN prefix, bad format
            var orphan = d.Text(d.PipeL, "DN110-3", 5, 11);      // no pipe near it
            d.Pline(d.PipeL, false, 4, 12, 5, 12, 10);            // end 1 from a's DN110 pipe
            var s = d.Session;
            s.Scan(null);
            // The statistics asserted below are read after Refresh(true), which follows the scan.
            s.Refresh(true);
            var m = s.M;
            // One bad label, one orphan label, one gap, and one unassigned pipe (the gap pipe).
            Assert.Equal((1, 1, 1, 1, 0), (m.BadLabels.Count, m.Orphans.Count, m.Gaps.Count, m.UnassignedPipes.Count, m.Unassigned.Count));
            var h = m.Of(Drawing.Hid(a.Name));
            // The orphan's 3 is still counted into a's DN110 sum, 10 + 3 = 13, while the household
            // is flagged 标注未配管线, and HouseholdOf reports it as belonging to a.
            Assert.Equal("10+3=13", h.F110);
            Assert.Contains("标注未配管线", h.Problems);
            Assert.Equal(h.Id, s.HouseholdOf(orphan));
        }
    }
}
