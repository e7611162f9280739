/*
 * Tests how RuleSet classifies scanned drawing features into field kinds, both with the default
 * layer rules and with a rule learned from one picked sample label.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace JieHu.Tests
{
    public class RecognitionTests
    {
        static List<Feat> Feats(Drawing d)
        {
            // RuleSet.Scan reads the features inside a transaction that is committed before the
            // list is returned.
            using (var tr = d.Db.TransactionManager.StartTransaction()) { var l = RuleSet.Scan(d.Db, tr); tr.Commit(); return l; }
        }

        [Fact]
        public void DefaultRulesClassifyEachKind()
        {
            var d = new Drawing();
            d.House("1号", 0); d.House("2号", 20);
            // Each house contributes two pipes and two labels (DN110 and DN160) plus one of each
            // other kind, so two houses give 4, 4 and then 2 each.
            var counts = RuleSet.FromLayers(new JhSettings()).Counts(Feats(d));
            Assert.Equal(4, counts[FieldKind.Pipe]);
            Assert.Equal(4, counts[FieldKind.Label]);
            Assert.Equal(2, counts[FieldKind.Name]);
            Assert.Equal(2, counts[FieldKind.House]);
            Assert.Equal(2, counts[FieldKind.Septic]);
            Assert.Equal(2, counts[FieldKind.Well]);
        }

        [Fact]
        public void PickedLabelSampleMatchesLabelsOfTheSameFormat()
        {
            var d = new Drawing();
            var a = d.House("1号", 0, l110: 12.5); d.House("2号", 20);
            var feats = Feats(d);
            var rule = new FieldRule { Kind = FieldKind.Label };
            // One DN110-12.5 label is the only sample, and the full feature list is passed along
            // with it.
            rule.AddSample(feats.First(f => f.Id == a.Label110), feats);
            var hits = feats.Where(rule.Match).Select(f => f.Text).OrderBy(x => x).ToList();
            // All four labels match, including the DN160 ones, so the rule learns the label's
            // format rather than its exact text or diameter.
            Assert.Equal(new[] { "DN110-10", "DN110-12.5", "DN160-18", "DN160-18" }, hits);
        }
    }
}
