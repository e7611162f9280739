/*
 * Guesses which layers hold pipes, pipe labels, household names, houses, septic tanks and wells
 * from what sits on each layer rather than from layer names. Run reads model space once into text
 * and curve lists and indexes the curves in a grid. Each matching object then votes for its layer,
 * and Top keeps the strong layers. The steps depend on each other: pipes are found next to label
 * texts, houses around texts on the chosen name layers, and septic areas exclude the chosen house
 * layers. Apply copies only non-empty guesses into the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    /// <summary>
    /// 图层猜测：按“内容特征”而不是“名字像不像”选图层，各类对象按所在图层投票。
    /// </summary>
    public static class LayerGuess
    {
        /// <summary>
        /// Each list is ordered by vote count, highest first. Report is a readable summary that
        /// includes the label and name text counts.
        /// </summary>
        public class Guess
        {
            public List<string> Pipe = new List<string>();
            public List<string> Label = new List<string>();
            public List<string> Name = new List<string>();
            public List<string> House = new List<string>();
            public List<string> Septic = new List<string>();
            public List<string> Well = new List<string>();
            public string Report;
        }

        /// <summary>得票 ≥ 最高票的 share 倍且不少于 min 才留下，截掉噪页的零星得票。</summary>
        static List<string> Top(Dictionary<string, int> votes, double share = 0.15, int min = 2)
        {
            // Example with votes {A:40, B:7, C:5, D:1}, share 0.15 and min 2: the threshold is 40
            // × 0.15 = 6, so the result is [A, B].
            if (votes.Count == 0) return new List<string>();
            int max = votes.Values.Max();
            return votes.Where(kv => kv.Value >= min && kv.Value >= max * share)
                .OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
        }

        /// <summary>
        /// TryGetValue leaves v at 0 for a new key, so the first vote stores 1.
        /// </summary>
        static void Vote(Dictionary<string, int> d, string k) { d.TryGetValue(k, out int v); d[k] = v + 1; }

        public static Guess Run(Database db, Transaction tr, JhSettings s)
        {
            // The label pattern comes from settings. An invalid pattern makes the Regex
            // constructor throw before any scanning starts.
            var labRe = new Regex(s.LabelRegex, RegexOptions.IgnoreCase);
            var nameRe = new Regex(@"(号|户|号院|号楼)$|^楼下");

            var txts = new List<Txt>(); var curves = new List<Crv>();
            var wellVotes = new Dictionary<string, int>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity; if (e == null) continue;
                var st = e as DBText;
                // Text rotation is folded into 0–180 degrees so that a label and a line direction
                // compare the same way whichever way either points.
                if (st != null) { txts.Add(new Txt { Layer = e.Layer, Text = (st.TextString ?? "").Trim(), C = Center(e, st.Position), Ang = A180(st.Rotation) }); continue; }
                var mt = e as MText;
                if (mt != null) { txts.Add(new Txt { Layer = e.Layer, Text = (mt.Text ?? "").Trim(), C = Center(e, mt.Location), Ang = A180(mt.Rotation) }); continue; }
                // Circles and block references vote only for wells, and only when their layer name
                // contains "井". They never become curves.
                if (e is Circle || e is BlockReference) { if (e.Layer.Contains("井")) Vote(wellVotes, e.Layer); continue; }
                var pts = World.CurvePoints(tr, e, out bool closed);
                if (pts != null && pts.Count >= 2)
                {
                    var b = Geo.Bounds(pts);
                    // A curve counts as closed only with at least three points, because a closed
                    // two-point curve encloses no area.
                    curves.Add(new Crv { Layer = e.Layer, P = pts, Closed = closed && pts.Count >= 3, Min = b.min, Max = b.max });
                }
            }
            var g = new Guess();
            var grid = new Grid<Crv>(10); foreach (var c in curves) grid.Add(c, c.Min, c.Max);

            // 1) 管线标注图层：文字满足标注格式
            var labTxt = txts.Where(x => labRe.IsMatch(x.Text)).ToList();
            var labVote = new Dictionary<string, int>(); foreach (var x in labTxt) Vote(labVote, x.Layer);
            g.Label = Top(labVote);
            // 2) 管线图层：离标注文字很近且方向一致的最近线段所在图层
            var pipeVote = new Dictionary<string, int>();
            foreach (var t in labTxt)
            {
                // bd starts at LabelPipeDist and shrinks to each closer hit, so the nearest open
                // curve within range that also passes the angle test wins. Closed outlines are
                // skipped.
                Crv best = null; double bd = s.LabelPipeDist;
                foreach (var c in grid.Query(t.C, s.LabelPipeDist))
                {
                    if (c.Closed) continue;
                    double d = Geo.DistPtLine(t.C, c.P, out double ang);
                    if (d <= bd && Geo.AngleDiff(ang, t.Ang) <= s.LabelAngleTol) { bd = d; best = c; }
                }
                if (best != null) Vote(pipeVote, best.Layer);
            }
            g.Pipe = Top(pipeVote);

            // 3) 户名图层：短文字里“像户名”的所在图层
            var nameTxt = txts.Where(x => x.Text.Length >= 2 && x.Text.Length <= 20 && nameRe.IsMatch(x.Text) && !labRe.IsMatch(x.Text)).ToList();
            var nameVote = new Dictionary<string, int>(); foreach (var x in nameTxt) Vote(nameVote, x.Layer);
            // Names use a stricter cut (30% of the top vote, at least 3 votes) because short texts
            // ending in 号 or 户 also appear off the name layers.
            g.Name = Top(nameVote, 0.3, 3);
            // 4) 房屋图层：包含户名的最小闭合区域
            var nameSet = new HashSet<string>(g.Name);
            var houseVote = new Dictionary<string, int>();
            // Only names on the layers chosen in step 3 vote here, so an empty Name guess leaves
            // House empty as well.
            foreach (var x in nameTxt.Where(x => nameSet.Contains(x.Layer)))
            {
                // The smallest enclosing closed area between 8 and HouseMaxArea is taken, which
                // avoids block or site outlines that surround many houses. With no candidate the
                // default tuple has a null c.
                var cand = grid.Query(x.C, 0).Where(c => c.Closed && Geo.Inside(x.C, c.P))
                    .Select(c => (c, a: Geo.Area(c.P))).Where(q => q.a >= 8 && q.a <= s.HouseMaxArea)
                    .OrderBy(q => q.a).FirstOrDefault();
                if (cand.c != null) Vote(houseVote, cand.c.Layer);
            }
            g.House = Top(houseVote, 0.2, 2);
            // 5) 化粪池图层：图层名含“粪”的闭合区域；另加含“粪”文字附近最近的非房屋闭合区域
            var sVote = new Dictionary<string, int>();
            foreach (var c in curves.Where(c => c.Closed && c.Layer.Contains("粪"))) Vote(sVote, c.Layer);
            foreach (var x in txts.Where(x => x.Text.Contains("粪")))
            {
                // Closed areas on layers already guessed as houses are excluded. The nearest
                // remaining area between 0.2 and 60 within radius 3 of the text is chosen.
                var cand = grid.Query(x.C, 3).Where(c => c.Closed && !g.House.Contains(c.Layer))
                    .Select(c => (c, a: Geo.Area(c.P))).Where(q => q.a > 0.2 && q.a <= 60)
                    .OrderBy(q => Geo.DistPtPoly(x.C, q.c.P)).FirstOrDefault();
                if (cand.c != null) Vote(sVote, cand.c.Layer);
            }
            // With min 1, a single vote is enough for a septic or well layer.
            g.Septic = Top(sVote, 0.1, 1);
            g.Well = Top(wellVotes, 0.1, 1);

            g.Report =
                $"管线：{J(g.Pipe)}\n标注：{J(g.Label)}（DN 标注 {labTxt.Count} 个）\n" +
                $"户名：{J(g.Name)}（{nameTxt.Count} 个）\n房屋：{J(g.House)}\n化粪池：{J(g.Septic)}\n井：{J(g.Well)}";
            return g;
        }

        /// <summary>只有猜到了才覆盖；猜不到的图层保持原设置。</summary>
        public static void Apply(Guess g, JhSettings s)
        {
            // Each list is assigned as-is, so the settings share the Guess lists. Categories with
            // no guess keep their previous layers.
            if (g.Pipe.Count > 0) s.PipeLayers = g.Pipe;
            if (g.Label.Count > 0) s.LabelLayers = g.Label;
            if (g.Name.Count > 0) s.NameLayers = g.Name;
            if (g.House.Count > 0) s.HouseLayers = g.House;
            if (g.Septic.Count > 0) s.SepticLayers = g.Septic;
            if (g.Well.Count > 0) s.WellLayers = g.Well;
        }

        /// <summary>
        /// An empty list shows the not-found placeholder instead of a blank.
        /// </summary>
        internal static string J(List<string> l) => l.Count == 0 ? "（未找到）" : string.Join("、", l);

        /// <summary>
        /// Example: a rotation of -π/2 gives -90, which becomes 90. A rotation of 3π/2 gives 270 %
        /// 180 = 90 as well.
        /// </summary>
        static double A180(double r) { double a = r * 180 / Math.PI % 180; return a < 0 ? a + 180 : a; }
        static Point2d Center(Entity e, Point3d pos)
        {
            // Reading GeometricExtents can throw for some entities. In that case the text's own
            // insertion point is used as its centre.
            try
            {
                var ex = e.GeometricExtents;
                return new Point2d((ex.MinPoint.X + ex.MaxPoint.X) / 2, (ex.MinPoint.Y + ex.MaxPoint.Y) / 2);
            }
            catch { return new Point2d(pos.X, pos.Y); }
        }
        class Txt { public string Layer, Text; public Point2d C; public double Ang; }
        class Crv { public string Layer; public List<Point2d> P; public bool Closed; public Point2d Min, Max; }
    }
}
