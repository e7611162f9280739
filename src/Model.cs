/*
 * Groups a World's drawing entities into per-household Hh records, sums their labelled and drawn
 * pipe lengths, counts bends, checks the results against the metadata table, and gives each
 * household a display color. Run is the only entry point. It creates one Hh per name, hands out
 * labels, pipes, septics, houses and wells by the owner in their tag, and splits shared pipes
 * using Splitter plans. It then fills in totals and Problems for each household, and sets Ordered
 * and colors last.
 */
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace JieHu {
    /// <summary>
    /// Per-household aggregate. Lists are filled by Run, and every numeric and text field stays at
    /// its default until Run's totals pass.
    /// </summary>
    public class Hh {
        public NameG N;
        public HhMeta M;
        public string Id => N.Hid;
        public string Name => N.Text;
        public List<LabelG> Labels = new List<LabelG>();
        public List<PipeG> Pipes = new List<PipeG>();
        /// <summary>
        /// Owned pipes that had no split plan, plus split pieces assigned to this household. Bend
        /// counts are taken over Segs, not Pipes.
        /// </summary>
        public List<PipeG> Segs = new List<PipeG>();
        public List<PolyG> Septics = new List<PolyG>();
        public List<PolyG> Houses = new List<PolyG>();
        public List<WellG> Wells = new List<WellG>();
        /// <summary>
        /// S fields are the sums of label lengths per diameter, rounded to 3 decimals. G fields are
        /// drawn lengths multiplied by the slope factor.
        /// </summary>
        public double S110, S160;
        public double G110, G160;
        public int B45, B90;
        /// <summary>
        /// Text such as "3+4.5=7.5" built from label lengths with World.Fmt. It is empty when no
        /// label of that diameter exists.
        /// </summary>
        public string F110 = "", F160 = "";
        public List<string> Problems = new List<string>();
        public bool Bad => Problems.Count > 0;
        public Color Color;
        public int SortKey;
    }
    public class Model {
        public Dictionary<string, Hh> H = new Dictionary<string, Hh>();
        public List<Hh> Ordered = new List<Hh>();
        public List<LabelG> Unassigned = new List<LabelG>();
        /// <summary>
        /// Labels with no matched pipe. This is independent of whether the label also went to
        /// Unassigned.
        /// </summary>
        public List<LabelG> Orphans = new List<LabelG>();
        public List<LabelG> BadLabels = new List<LabelG>();
        public List<PipeG> UnassignedPipes = new List<PipeG>();
        public List<Point2d> Gaps = new List<Point2d>();
        public List<Splitter.Plan> SplitPlans = new List<Splitter.Plan>();
        /// <summary>
        /// Returns null for a null id as well as for an unknown one, so callers can chain with ?.
        /// directly.
        /// </summary>
        public Hh Of(string id) { Hh h; return id != null && H.TryGetValue(id, out h) ? h : null; }
    }
    public static class Analyzer {
        static Hh OwnerOf(Model md, Tag t) { return t == null ? null : md.Of(t.Hh); }
        /// <summary>
        /// Sort key taken from the first run of digits: "A12B3" gives 12. Names without digits, or
        /// whose digits overflow int, get int.MaxValue and sort last.
        /// </summary>
        public static int NumKey(string name) {
            var m = Regex.Match(name ?? "", "\\d+");
            int v;
            return m.Success && int.TryParse(m.Value, out v) ? v : int.MaxValue;
        }
        /// <summary>
        /// Sixteen candidate colors for AssignColors. Palette[0] is the fallback when nothing is
        /// close.
        /// </summary>
        public static readonly Color[] Palette = new Color[]{
            Color.FromArgb(31,119,180),Color.FromArgb(255,127,14),Color.FromArgb(44,160,44),
            Color.FromArgb(148,103,189),Color.FromArgb(23,190,207),Color.FromArgb(227,119,194),
            Color.FromArgb(140,86,75),Color.FromArgb(188,189,34),Color.FromArgb(0,90,200),
            Color.FromArgb(255,180,0),Color.FromArgb(0,150,120),Color.FromArgb(180,60,170),
            Color.FromArgb(100,140,255),Color.FromArgb(160,110,40),Color.FromArgb(90,200,90),
            Color.FromArgb(255,105,180) };

        public static Model Run(World w, Dictionary<string, HhMeta> meta, JhSettings s) {
            var md = new Model();
            // The "not in table" problem is only raised when at least one metadata entry came from
            // the table.
            bool hasList = meta.Values.Any(x => x.HasXl);
            foreach (var n in w.Names) {
                HhMeta m;
                // Names without metadata get a fresh HhMeta, which is also written into the
                // caller's dictionary.
                if (!meta.TryGetValue(n.Hid, out m)) meta[n.Hid] = m = new HhMeta { Id = n.Hid, Name = n.Text };
                md.H[n.Hid] = new Hh { N = n, M = m, SortKey = NumKey(n.Text) };
            }
            foreach (var l in w.Labels) {
                var h = OwnerOf(md, l.Tag);
                if (h != null) h.Labels.Add(l); else md.Unassigned.Add(l);
                if (l.Pipe == null) md.Orphans.Add(l);
            }
            foreach (var p in w.Pipes) {
                var h = OwnerOf(md, p.Tag);
                if (h != null) h.Pipes.Add(p); else md.UnassignedPipes.Add(p);
            }
            foreach (var q in w.Septics) OwnerOf(md, q.Tag)?.Septics.Add(q);
            foreach (var house in w.Houses) OwnerOf(md, house.Tag)?.Houses.Add(house);
            foreach (var wl in w.Wells) OwnerOf(md, wl.Tag)?.Wells.Add(wl);
            md.BadLabels = w.BadLabels;
            md.Gaps = w.Gaps;
            // Counts per name text. Every h.Name comes from w.Names, so the lookup below always
            // finds a key.
            var dup = w.Names.GroupBy(n => n.Text).ToDictionary(g => g.Key, g => g.Count());
            // Converts plan length to length along the slope. For SlopePct 2, adj = sqrt(1.0004) ≈
            // 1.0002.
            double adj = System.Math.Sqrt(1.0 + System.Math.Pow(s.SlopePct / 100.0, 2));
            // Split pipes are excluded from Segs and replaced by their pieces. Each piece carries
            // the household id it belongs to.
            md.SplitPlans = Splitter.MakePlans(w, md, s, null);
            var split = new Dictionary<PipeG, Splitter.Plan>();
            foreach (var pl in md.SplitPlans) split[pl.Pipe] = pl;
            foreach (var h in md.H.Values) h.Segs.AddRange(h.Pipes.Where(p => !split.ContainsKey(p)));
            foreach (var pl in md.SplitPlans)
                foreach (var piece in Splitter.Pieces(pl)) md.Of(piece.Item1)?.Segs.Add(piece.Item2);
            var multi = new HashSet<string>();
            // Each pipe's geometric length goes to G110/G160 in one of three ways: by split
            // pieces, by its own tag when no label has a known owner, or shared in proportion to
            // the label lengths of each owner.
            foreach (var p in w.Pipes) {
                Splitter.Plan pl;
                if (split.TryGetValue(p, out pl)) {
                    foreach (var hid in pl.PieceHh.Distinct()) multi.Add(hid);
                    foreach (var piece in Splitter.Pieces(pl)) {
                        var h = md.Of(piece.Item1);
                        if (h == null) continue;
                        if (piece.Item2.Dn == 110) h.G110 += piece.Item2.Len * adj;
                        else if (piece.Item2.Dn == 160) h.G160 += piece.Item2.Len * adj;
                    }
                    continue;
                }
                // Only labels whose owner exists in the model count. They are grouped by household
                // id.
                var own = p.Labs.Where(l => md.Of(l.Tag?.Hh) != null).GroupBy(l => l.Tag.Hh).ToList();
                if (own.Count == 0) {
                    var h = OwnerOf(md, p.Tag);
                    if (h != null) { if (p.Dn == 110) h.G110 += p.Len * adj; else if (p.Dn == 160) h.G160 += p.Len * adj; }
                    continue;
                }
                double tot = own.Sum(g => g.Sum(l => l.L));
                foreach (var g in own) {
                    var h = md.H[g.Key];
                    // Share of the pipe for this owner. Labels of 30 and 10 give 0.75 and 0.25 of
                    // Len. A zero total splits evenly.
                    double r = tot > 0 ? g.Sum(l => l.L) / tot : 1.0 / own.Count;
                    // The diameter comes from the group's first label. Other diameters add
                    // nothing.
                    if (g.First().Dn == 110) h.G110 += p.Len * r * adj; else if (g.First().Dn == 160) h.G160 += p.Len * r * adj;
                    // A pipe shared by several owners, or split into pieces, marks each of those
                    // households.
                    if (own.Count > 1) multi.Add(g.Key);
                }
            }
            foreach (var h in md.H.Values) {
                var l110 = h.Labels.Where(l => l.Dn == 110).ToList();
                var l160 = h.Labels.Where(l => l.Dn == 160).ToList();
                h.S110 = System.Math.Round(l110.Sum(l => l.L), 3);
                h.S160 = System.Math.Round(l160.Sum(l => l.L), 3);
                h.F110 = l110.Count == 0 ? "" : string.Join("+", l110.Select(l => World.Fmt(l.L))) + "=" + World.Fmt(h.S110);
                h.F160 = l160.Count == 0 ? "" : string.Join("+", l160.Select(l => World.Fmt(l.L))) + "=" + World.Fmt(h.S160);
                // Geo.Bends returns counts of 45° and 90° bends for a polyline's points, summed
                // over all segments.
                foreach (var p in h.Segs) { var b = Geo.Bends(p.P); h.B45 += b.Item1; h.B90 += b.Item2; }
                var pr = h.Problems;
                var M = h.M;
                if (h.Name == "楼下") pr.Add("户名不完整");
                if (dup[h.Name] > 1) pr.Add("户名重复");
                if (!M.HasXl) {
                    if (hasList) pr.Add("表中无此户");
                } else {
                    if (M.XlDup) pr.Add("表中重复");
                    // The label-versus-table tolerance check is skipped when Decision is "图".
                    if (M.Decision != "图") {
                        if (System.Math.Abs(h.S110 - M.Xl110) > s.ExcelTol) pr.Add("DN110 图" + World.Fmt(h.S110) + "≠表" + World.Fmt(M.Xl110));
                        if (System.Math.Abs(h.S160 - M.Xl160) > s.ExcelTol) pr.Add("DN160 图" + World.Fmt(h.S160) + "≠表" + World.Fmt(M.Xl160));
                    }
                }
                if (l110.Count == 0) pr.Add("无DN110标注");
                if (l160.Count == 0) pr.Add("无DN160标注");
                if (h.Septics.Count == 0) pr.Add("无化粪池");
                if (h.Labels.Any(l => l.Pipe == null)) pr.Add("标注未配管线");
                if (multi.Contains(h.Id)) pr.Add("一条管线跨多户（建议打断）");
                if (M.Status == HhStatus.Pending) pr.Add("待查" + (string.IsNullOrEmpty(M.Note) ? "" : "：" + M.Note));
                // Only removes messages that begin with "DN", which are the mismatch messages.
                // Missing-label messages begin differently and stay.
                if (M.Status == HhStatus.Confirmed) pr.RemoveAll(x => x.StartsWith("DN") && M.Decision == "图");
            }
            // Numeric key first, then name text breaks ties among equal or digitless keys.
            md.Ordered = md.H.Values.OrderBy(h => h.SortKey).ThenBy(h => h.Name).ToList();
            AssignColors(md, s);
            return md;
        }
        /// <summary>
        /// Visits households in position order. For each one, it collects colors already set on
        /// others within NeighborDist and picks the palette color whose smallest weighted distance
        /// to them is largest. The 1e-6 margin keeps the earlier palette entry on ties.
        /// </summary>
        static void AssignColors(Model md, JhSettings s) {
            // 按位置顺序着色；贪心保证相邻色差
            var order = md.H.Values.OrderBy(h => h.N.P.X).ThenBy(h => h.N.P.Y).ToList();
            foreach (var h in order) {
                var used = order.Where(o => !object.ReferenceEquals(o, h) && o.Color != Color.Empty
                    && o.N.P.GetDistanceTo(h.N.P) < s.NeighborDist).Select(o => o.Color).ToList();
                Color best = Palette[0]; double bestScore = -1;
                foreach (var c in Palette) {
                    double d = used.Count == 0 ? 1e9 : used.Min(u => ColorDist(u, c));
                    if (d > bestScore + 1e-6) { bestScore = d; best = c; }
                }
                h.Color = best;
            }
        }
        /// <summary>
        /// Luminance-weighted RGB distance. Black versus white gives sqrt(255²·(0.3+0.59+0.11)) =
        /// 255.
        /// </summary>
        static double ColorDist(Color a, Color b) {
            double dr = a.R - b.R, dg = a.G - b.G, db = a.B - b.B;
            return System.Math.Sqrt(dr * dr * 0.3 + dg * dg * 0.59 + db * db * 0.11);
        }
    }
}
