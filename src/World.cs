/*
 * Builds an in-memory model of a drawing's model space: pipes, diameter/length labels,
 * house-number names, house and septic outlines, and wells, each one classified by a rule set and
 * reachable through ById. Collect reads every model-space entity, then LearnColors infers
 * diameters per color from the labels. Link builds the grid indexes, attaches labels to pipes,
 * joins touching pipes, records endpoint gaps, assigns names to houses, and ends with Topology,
 * which floods outward through connected pipes from the houses. LearnColors must run before Link
 * because label matching reads ColorDn, and PipesNear and NamesNear only work once Link has
 * created the grids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    public class World
    {
        public List<PipeG> Pipes = new List<PipeG>();
        /// <summary>
        /// Labels whose text parsed into a diameter and length; label-classified texts that were
        /// risky or failed to parse go to BadLabels with Dn and L left at 0.
        /// </summary>
        public List<LabelG> Labels = new List<LabelG>();
        public List<LabelG> BadLabels = new List<LabelG>();
        public List<NameG> Names = new List<NameG>();
        public List<PolyG> Houses = new List<PolyG>(), Septics = new List<PolyG>();
        public List<WellG> Wells = new List<WellG>();
        /// <summary>
        /// Pipe endpoints that Link found farther than JoinTol but within GapMax of another pipe,
        /// excluding those near a septic outline or a well.
        /// </summary>
        public List<Point2d> Gaps = new List<Point2d>();
        /// <summary>
        /// Every collected entity mapped to its model object, so the value type depends on how the
        /// entity was classified.
        /// </summary>
        public Dictionary<ObjectId, object> ById = new Dictionary<ObjectId, object>();
        public Dictionary<string, NameG> NameByHid = new Dictionary<string, NameG>();
        /// <summary>
        /// Color key (see Key) mapped to the diameter that LearnColors inferred for it.
        /// </summary>
        public Dictionary<int, int> LearnedColorDn = new Dictionary<int, int>();

        /// <summary>
        /// Invariant culture with at most two decimals, e.g. 3.456 gives "3.46" and 2.0 gives "2".
        /// </summary>
        public static string Fmt(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Case-insensitive set; a null input yields an empty set.
        /// </summary>
        static HashSet<string> Set(IEnumerable<string> l) { return new HashSet<string>(l ?? new List<string>(), StringComparer.OrdinalIgnoreCase); }

        /// <summary>多段线/二维多段线/直线取折点；首尾重合的也视为闭合</summary>
        public static List<Point2d> CurvePoints(Transaction tr, Entity e, out bool closed)
        {
            // Returns null for any entity other than a lightweight polyline, a 2D polyline or a
            // line.
            closed = false;
            var raw = new List<Point2d>();
            if (e is Polyline lw)
            {
                for (int i = 0; i < lw.NumberOfVertices; i++) raw.Add(lw.GetPoint2dAt(i));
                closed = lw.Closed;
            }
            else if (e is Line ln) { raw.Add(new Point2d(ln.StartPoint.X, ln.StartPoint.Y)); raw.Add(new Point2d(ln.EndPoint.X, ln.EndPoint.Y)); }
            else if (e is Polyline2d pl)
            {
                foreach (ObjectId v in pl) { var vt = (Vertex2d)tr.GetObject(v, OpenMode.ForRead); raw.Add(new Point2d(vt.Position.X, vt.Position.Y)); }
                closed = pl.Closed;
            }
            else return null;
            // Consecutive vertices closer than 1e-6 are collapsed, so repeated points do not
            // create zero-length segments.
            var pts = new List<Point2d>();
            foreach (var p in raw)
                if (pts.Count == 0 || pts[pts.Count - 1].GetDistanceTo(p) > 1e-6) pts.Add(p);
            // An open polyline such as (0,0),(5,0),(5,5),(0,0) counts as closed, and its repeated
            // last point stays in the list; more than two points are required, so a degenerate
            // line is never marked closed.
            if (!closed && pts.Count > 2 && pts[0].GetDistanceTo(pts[pts.Count - 1]) < 1e-6) closed = true;
            return pts;
        }

        /// <summary>
        /// Tries labRe first, taking group 1 as the diameter and group 2 as the length. Otherwise
        /// it takes the first number as the diameter and the last as the length, e.g. "DN200
        /// L=35.5" gives 200 and 35.5. Only this fallback demands a diameter between 20 and 1000,
        /// and a decimal first number fails int parsing.
        /// </summary>
        public static bool ParseLabel(string txt, Regex labRe, out int dn, out double L)
        {
            dn = 0; L = 0;
            var m = labRe.Match(txt);
            if (m.Success && m.Groups.Count >= 3 && int.TryParse(m.Groups[1].Value, out dn) && double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out L))
                return true;
            var nums = Regex.Matches(txt, @"\d+(?:\.\d+)?").Cast<Match>().Select(x => x.Value).ToList();
            if (nums.Count < 2 || !int.TryParse(nums[0], out dn)) return false;
            return double.TryParse(nums[nums.Count - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out L) && dn >= 20 && dn <= 1000;
        }

        public static bool TextInfo(Entity e, out string text, out Point2d center, out double ang, out double height)
        {
            text = null; center = Point2d.Origin; ang = 0; height = 0;
            Point3d pos;
            if (e is DBText t) { text = t.TextString; pos = t.Position; ang = t.Rotation; height = t.Height; }
            else if (e is MText m) { text = m.Text; pos = m.Location; ang = m.Rotation; height = m.TextHeight; }
            else return false;
            // Radians are folded into degrees in [0,180) so that text reading either way compares
            // alike: 3π/2 gives 90, and -30 degrees becomes 150.
            ang = ang * 180 / Math.PI % 180; if (ang < 0) ang += 180;
            center = new Point2d(pos.X, pos.Y);
            // The extents midpoint is preferred; if GeometricExtents throws, the insertion point
            // is kept.
            try { var x = e.GeometricExtents; center = new Point2d((x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2); } catch { }
            text = (text ?? "").Trim(); return true;
        }

        public static World Collect(Database db, Transaction tr, JhSettings s)
        {
            var w = new World();
            var rs = RuleSet.Effective(s);
            var lset = rs.LayerFilter();
            var labRe = new Regex(s.LabelRegex, RegexOptions.IgnoreCase);
            var colmap = s.ColorDnMap();
            var layInfo = Feat.Layers(db, tr);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity; if (e == null) continue;
                // A null layer filter means every layer is accepted.
                if (lset != null && !lset.Contains(e.Layer)) continue;
                var f = Feat.Of(e, tr, layInfo); if (f == null) continue;
                // A null kind skips the entity; risky labels are still kept, but only as
                // BadLabels.
                var kind = rs.Classify(f, out bool risky); if (kind == null) continue;
                var x = XD.Get(e);
                switch (kind.Value)
                {
                    case FieldKind.Label:
                        if (!risky && ParseLabel(f.Text, labRe, out int dn, out double L))
                        {
                            var g = new LabelG { Id = id, Text = f.Text, Dn = dn, L = L, C = f.C, Ang = f.Ang, Height = f.Height, Tag = x, Ci = f.Color };
                            w.Labels.Add(g); w.ById[id] = g;
                        }
                        else
                        {
                            var g = new LabelG { Id = id, Text = f.Text, C = f.C, Ang = f.Ang, Height = f.Height, Tag = x, Ci = f.Color };
                            w.BadLabels.Add(g); w.ById[id] = g;
                        }
                        break;
                    case FieldKind.Name:
                        var nm = new NameG { Id = id, Hid = id.Handle.ToString(), Text = f.Text, P = f.C, Tag = x };
                        w.Names.Add(nm); w.ById[id] = nm; w.NameByHid[nm.Hid] = nm;
                        break;
                    case FieldKind.Well:
                        var wl = new WellG { Id = id, P = f.C, Tag = x };
                        w.Wells.Add(wl); w.ById[id] = wl;
                        break;
                    case FieldKind.House:
                    case FieldKind.Septic:
                        // 房子/化粪池要折点拿面积和包围，没有折点的丢掉。
                        if (f.P == null) continue;
                        var pq = new PolyG { Id = id, P = f.P, Area = f.Area, Layer = f.Layer, C = f.C, Tag = x };
                        if (kind.Value == FieldKind.Septic) w.Septics.Add(pq); else w.Houses.Add(pq);
                        w.ById[id] = pq;
                        break;
                    case FieldKind.Pipe:
                        if (f.P == null) continue;
                        var b = Geo.Bounds(f.P);
                        // ColorDn comes from the settings color map and is 0 when unmapped, which
                        // lets LearnColors fill it in later.
                        var pg = new PipeG { Id = id, P = f.P, Len = f.Length, Layer = f.Layer, Min = b.Item1, Max = b.Item2, Tag = x, Ci = f.Color, ColorDn = colmap.TryGetValue(f.Color, out int wd) ? wd : 0 };
                        w.Pipes.Add(pg); w.ById[id] = pg;
                        break;
                    default:
                        continue;
                }
            }
            w.LearnColors();
            w.Link(s);
            return w;
        }

        /// <summary>颜色键：ACI 取索引，真彩取 1000000+rgb，其余为 0</summary>
        internal static int Key(Autodesk.AutoCAD.Colors.Color c)
        {
            // ACI indices stay below 1000000, so they never collide with true-color keys;
            // RGB(255,0,0) gives 1000000+16711680 = 17711680. Any other color method yields 0,
            // meaning no usable color.
            if (c == null) return 0;
            if (c.IsByAci) return c.ColorIndex;
            if (c.IsByColor) return 1000000 + ((c.Red << 16) | (c.Green << 8) | c.Blue);
            return 0;
        }
        internal static int ColorOf(Entity e, Dictionary<string, int> layerColor)
        {
            var c = e.Color;
            // ByLayer colors resolve through the layer table, and unknown layers give 0.
            if (c.IsByLayer) return layerColor.TryGetValue(e.Layer, out int v) ? v : 0;
            return Key(c);
        }

        // 按"同色标注的管径"学习每种颜色对应的管径，再补给没有颜色管径的管线。
        // 口径：某颜色的标注里出现最多的管径，占比够高才学；样本太少不学。
        const int LearnMin = 3;       // 某颜色至少要有这么多带管径的标注
        /// <summary>
        /// Share of a color's labels that must agree on one diameter. With 5 labels where 4 say
        /// 200, 4 &gt;= 4 and 200 is learned; with 4 labels where 3 say 200, 3 &lt; 3.2 and nothing
        /// is learned.
        /// </summary>
        const double LearnDominant = 0.8;
        public void LearnColors()
        {
            LearnedColorDn = new Dictionary<int, int>();

            foreach (var g in Labels.Where(l => l.Ci > 0).GroupBy(l => l.Ci))
            {
                var top = g.GroupBy(l => l.Dn).OrderByDescending(x => x.Count()).First();
                if (g.Count() >= LearnMin && top.Count() >= LearnDominant * g.Count())
                    LearnedColorDn[g.Key] = top.Key;
            }
            // Only pipes without a mapped diameter are filled, so the explicit settings map always
            // wins.
            foreach (var p in Pipes)
                if (p.ColorDn == 0 && p.Ci > 0 && LearnedColorDn.TryGetValue(p.Ci, out int dn))
                    p.ColorDn = dn;
        }

        /// <summary>
        /// Compares against the bounding box inflated by d, a cheap filter and not a true distance.
        /// </summary>
        static bool Near(PipeG p, Point2d c, double d)
        {
            return c.X >= p.Min.X - d && c.X <= p.Max.X + d && c.Y >= p.Min.Y - d && c.Y <= p.Max.Y + d;
        }
        /// <summary>
        /// Uses PipeIdx, so it requires Link to have run.
        /// </summary>
        public List<PipeG> PipesNear(Point2d c, double r)
        {
            return PipeIdx.Query(c, r).Where(p => Near(p, c, r)).ToList();
        }

        public Grid<PipeG> PipeIdx;
        public Grid<NameG> NameIdx;
        public Grid<LabelG> LabelIdx;
        /// <summary>建空间索引，关联标注与管、管与管、门牌与房子，并找出线端缺口</summary>
        public void Link(JhSettings s)
        {
            PipeIdx = new Grid<PipeG>(10); foreach (var p in Pipes) PipeIdx.Add(p, p.Min, p.Max);
            var septicIdx = new Grid<PolyG>(10); foreach (var sp in Septics) { var bb = Geo.Bounds(sp.P); septicIdx.Add(sp, bb.Item1, bb.Item2); }
            var wellIdx = new Grid<WellG>(10); foreach (var wl in Wells) wellIdx.Add(wl, wl.P);
            // 标注↔管：取距离加罚分最小的管；颜色或颜色管径相符不罚，
            // 不符罚0.8，有别的颜色归属时罚3。
            foreach (var lb in Labels)
            {
                // Candidates are searched within 1.5×LabelPipeDist, but non-matching pipes must
                // lie within LabelPipeDist itself. With LabelPipeDist 2, a same-color pipe 2.5
                // away scores 2.5 and beats a differently colored pipe 1.0 away, which scores 4.0.
                PipeG best = null; double bs = double.MaxValue, r = s.LabelPipeDist * 1.5;
                foreach (var p in PipesNear(lb.C, r))
                {
                    double d = Geo.DistPtLine(lb.C, p.P, out double ang);
                    if (d > r) continue;
                    if (Geo.AngleDiff(ang, lb.Ang) > s.LabelAngleTol) continue;
                    bool match = (lb.Ci > 0 && p.Ci == lb.Ci) || (p.ColorDn == lb.Dn);
                    // A pipe counts as mixed when the pipe or the label carries color information
                    // that disagrees.
                    bool mixed = !match && (p.ColorDn != 0 || (lb.Ci > 0 && p.Ci > 0));
                    if (!match && d > s.LabelPipeDist) continue;
                    double sc = d + (match ? 0 : mixed ? 3 : 0.8);
                    if (sc < bs) { bs = sc; best = p; }
                }
                lb.Pipe = best;
                // A pipe can collect several labels, while each label points to at most one pipe.
                if (best != null) best.Labs.Add(lb);
            }
            // 管-管相连
            var ord = new Dictionary<PipeG, int>();
            // Index order lets each pair be tested once, from the lower-indexed pipe.
            for (int i = 0; i < Pipes.Count; i++) ord[Pipes[i]] = i;
            foreach (var a in Pipes)
            {
                foreach (var b in PipeIdx.Query(new Point2d(a.Min.X - s.JoinTol, a.Min.Y - s.JoinTol), new Point2d(a.Max.X + s.JoinTol, a.Max.Y + s.JoinTol)))
                {
                    if (ord[b] <= ord[a]) continue;   // 交给 i<j 那一侧；又免了自身和互相
                    // The grid query can return candidates whose boxes do not overlap within
                    // JoinTol, so the boxes are checked again before the costlier distance tests.
                    if (a.Max.X + s.JoinTol < b.Min.X || b.Max.X + s.JoinTol < a.Min.X || a.Max.Y + s.JoinTol < b.Min.Y || b.Max.Y + s.JoinTol < a.Min.Y) continue;
                    // Any endpoint of one pipe lying within JoinTol of the other's polyline
                    // connects them, so T-junctions count as well as end-to-end joins.
                    if (Geo.DistPtLine(a.P[0], b.P) <= s.JoinTol || Geo.DistPtLine(a.P[a.P.Count - 1], b.P) <= s.JoinTol || Geo.DistPtLine(b.P[0], a.P) <= s.JoinTol || Geo.DistPtLine(b.P[b.P.Count - 1], a.P) <= s.JoinTol)
                    { a.Adj.Add(b); b.Adj.Add(a); }
                }
            }
            // 线端缺口
            foreach (var p in Pipes)
            {
                foreach (var ep in new[] { p.P[0], p.P[p.P.Count - 1] })
                {
                    double me = double.MaxValue;
                    // Distance from this endpoint to the nearest other pipe; it stays MaxValue
                    // when no pipe is near.
                    foreach (var o in PipesNear(ep, s.GapMax)) if (o != p) me = Math.Min(me, Geo.DistPtLine(ep, o.P));
                    // Within JoinTol the endpoint is already joined, and beyond GapMax it is a
                    // true line end. With JoinTol 0.05 and GapMax 1, an end 0.3 from another pipe
                    // is a gap.
                    if (me <= s.JoinTol || me > s.GapMax) continue;
                    // An endpoint within 0.5 of a septic outline is a pipe running into the tank,
                    // not a gap.
                    if (septicIdx.Query(ep, 0.5).Any(sp => Geo.DistPtPoly(ep, sp.P) <= 0.5)) continue;
                    // 端点附近有井的不算缺口
                    double wr = Math.Max(0.8, s.WellDist);
                    if (wellIdx.Query(ep, wr).Any(wl => wl.P.GetDistanceTo(ep) <= wr)) continue;
                    Gaps.Add(ep);
                }
            }
            // 门牌↔房子：取包含门牌的最小房子。
            var houseIdx = new Grid<PolyG>(20);
            foreach (var h in Houses) { var b = Geo.Bounds(h.P); houseIdx.Add(h, b.Item1, b.Item2); }
            // A zero-radius query returns houses whose boxes cover the name point; Inside then
            // tests the outline, and the smallest area wins, so a name inside nested outlines
            // takes the inner one.
            foreach (var n in Names)
                n.House = houseIdx.Query(n.P, 0)
                    .Where(h => Geo.Inside(n.P, h.P))
                    .OrderBy(h => h.Area).FirstOrDefault();
            // Names with a house are indexed over the house's whole box, so a search anywhere over
            // the house finds them; houseless names are indexed by their point.
            NameIdx = new Grid<NameG>(20);
            foreach (var nn in Names)
                if (nn.House != null) { var b = Geo.Bounds(nn.House.P); NameIdx.Add(nn, b.Item1, b.Item2); }
                else NameIdx.Add(nn, nn.P);
            LabelIdx = new Grid<LabelG>(20); foreach (var lb in Labels) LabelIdx.Add(lb, lb.C);
            Topology(s);
        }
        /// <summary>
        /// Widens r by 3, the same allowance HouseDist grants names without a house.
        /// </summary>
        public List<NameG> NamesNear(Point2d c, double r) { return NameIdx.Query(c, r + 3); }

        /// <summary>
        /// Multi-source shortest path: every pipe within JoinTol of a named house outline starts at
        /// distance 0 with that name. Leaving a pipe costs its own length, so when A (length 10)
        /// touches the house, B after it gets 10, and C after B (length 5) gets 15.
        /// </summary>
        void Topology(JhSettings s)
        {
            var dist = new Dictionary<PipeG, double>();
            // The unique seq breaks distance ties, so no two entries compare equal; a SortedSet
            // would otherwise drop one of them.
            var heap = new SortedSet<Tuple<double, int, PipeG, NameG>>(Comparer<Tuple<double, int, PipeG, NameG>>.Create((x, y) =>
            {
                if (x.Item1 != y.Item1) return x.Item1.CompareTo(y.Item1);
                return x.Item2.CompareTo(y.Item2);
            }));
            int seq = 0;
            var touching = new Dictionary<PipeG, HashSet<string>>();
            foreach (var n in Names.Where(n => n.House != null))
            {
                var bb = Geo.Bounds(n.House.P);
                foreach (var p in PipeIdx.Query(new Point2d(bb.Item1.X - s.JoinTol, bb.Item1.Y - s.JoinTol), new Point2d(bb.Item2.X + s.JoinTol, bb.Item2.Y + s.JoinTol)))
                {
                    if (Geo.DistLinePoly(p.P, n.House.P) > s.JoinTol) continue;
                    if (!touching.TryGetValue(p, out var set)) touching[p] = set = new HashSet<string>();
                    set.Add(n.Hid);
                    // A pipe touching several houses enters the heap once, with the first name
                    // found.
                    if (!dist.ContainsKey(p)) { dist[p] = 0; heap.Add(Tuple.Create(0.0, seq++, p, n)); }
                }
            }
            while (heap.Count > 0)
            {
                var min = heap.Min; double d = min.Item1; var p = min.Item3; var h = min.Item4;
                heap.Remove(heap.Min);
                // Older entries for an already settled pipe are skipped, which stands in for a
                // decrease-key operation.
                if (p.TopoHh != null) continue;
                p.TopoHh = h; p.TopoDist = d;
                // Pipes past TopoMax are settled but not expanded; the final pass then clears
                // them.
                if (d > s.TopoMax) continue;
                foreach (var o in p.Adj)
                {
                    if (o.TopoHh != null) continue;
                    double nd = d + p.Len;
                    double od;
                    if (!dist.TryGetValue(o, out od) || nd < od) { dist[o] = nd; heap.Add(Tuple.Create(nd, seq++, o, h)); }
                }
            }
            // Pipes touching more than one house lose their assignment, though pipes reached
            // through them keep theirs.
            foreach (var kv in touching) if (kv.Value.Count > 1) kv.Key.TopoHh = null;
            foreach (var p in Pipes.Where(p => p.TopoHh != null && p.TopoDist > s.TopoMax))
                p.TopoHh = null;
        }

        public static double HouseDist(NameG n, Point2d p)
        {
            // Without a house, the distance to the name point less 3, never below 0.
            if (n.House == null) return Math.Max(0, p.GetDistanceTo(n.P) - 3);
            return Geo.DistPtPoly(p, n.House.P);
        }
        public static double Score(NameG n, Point2d p)
        {
            // Adds 5% of the distance to the name point as a tie-breaker: two houses both 2 away,
            // with name points 10 and 30 away, score 2.5 and 3.5.
            return HouseDist(n, p) + 0.05 * p.GetDistanceTo(n.P);
        }
    }

    public enum FieldKind { Pipe, Label, Name, House, Septic, Well }

    public enum HhStatus { Suggested, Confirmed, Pending }

    public enum Role { Name, Pipe, Label, House, Septic, Well }

    /// <summary>
    /// Win32 GetWindowRect fills RECT with a window's screen coordinates; the sequential layout
    /// keeps the four ints in Win32 order.
    /// </summary>
    internal static class Win
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
    }
}
