/*
 * Gathers base-map geometry from model space: curves on the configured main layers become point
 * lists, texts matching the node pattern become labelled points, and small circles on node layers
 * become manhole positions. Block references and proxies are exploded down to nested depth 2
 * before classification, and the outer entity's layer decides how its pieces are treated. After
 * collection, the lines are loaded into a grid index used by LinesIn and NodeFor. NodeFor finds
 * the manhole a household reaches first along its connected pipes by cumulative length, or falls
 * back to the hole nearest the point closest to an existing main, then returns the nearest label
 * within 25 units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    /// <summary>
    /// 从当前 CAD 图里提取底图几何。
    /// 管网 = 常用管道图层上的线(单线图路由天然是折线/弧)。
    /// 节点 = 编号文字及其附近的圆圈。
    /// </summary>
    public class Mains
    {
        /// <summary>
        /// Each entry is the point list World.CurvePoints returns for one accepted main-layer
        /// curve.
        /// </summary>
        public List<List<Point2d>> Lines = new List<List<Point2d>>();
        /// <summary>
        /// Label text paired with the centre of its extents, or its insertion point when extents
        /// fail.
        /// </summary>
        public List<(string Text, Point2d Pos)> Nodes = new List<(string, Point2d)>();
        public List<Point2d> Manholes = new List<Point2d>();  // 普查图层的井盖符号 = 真实井位

        /// <summary>
        /// Layer lists may be separated by ';', a full-width '；' or ','. Names are matched
        /// case-insensitively.
        /// </summary>
        private static HashSet<string> Set(string s)
            => new HashSet<string>((s ?? "").Split(';', '；', ',').Select(x => x.Trim()).Where(x => x.Length > 0),
                                   StringComparer.OrdinalIgnoreCase);

        public static Mains Collect(Database db, Transaction tr, JhSettings s)
        {
            var m = new Mains();
            var mains = Set(s.MainLayers);
            var nodes = Set(s.NodeLayers);
            Regex re;
            // An invalid user pattern falls back to a default that matches labels such as W12 or
            // W12-3.
            try { re = new Regex(s.NodeRegex, RegexOptions.IgnoreCase); } catch { re = new Regex(@"^W\d+(-\d+)?$"); }

            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                // Pieces of an exploded block are classified by the block reference's layer, not
                // their own.
                bool isMain = mains.Contains(e.Layer), isNode = nodes.Contains(e.Layer);
                if (!isMain && !isNode) continue;
                foreach (Entity ex in Flatten(e, 0))
                    m.Take(ex, isMain, isNode, re, tr);
            }
            // 把图里已有的线(原有干管)建进空间索引
            foreach (var L in m.Lines)
            {
                // The index is filled only after all lines are collected, so LinesIn returns
                // nothing until Collect has finished.
                var (lo, hi) = Geo.Bounds(L); m._idx.Add(L, lo, hi);
            }
            return m;
        }

        private static IEnumerable<Entity> Flatten(Entity e, int depth)
        {
            // Blocks and proxies are exploded at depths 0 to 2. Deeper ones are passed on whole.
            // An explode that throws yields nothing. Exploded objects are not in the database and
            // are disposed once taken.
            if ((e is ProxyEntity || e is BlockReference) && depth <= 2)
            {
                var c = new DBObjectCollection();
                try { e.Explode(c); } catch { }
                foreach (DBObject o in c)
                    using (o)
                        if (o is Entity ex) foreach (var z in Flatten(ex, depth + 1)) yield return z;
            }
            else yield return e;
        }

        private void Take(Entity e, bool isMain, bool isNode, Regex re, Transaction tr)
        {
            if (e is DBText t)
            {
                AddText(t.TextString, e, t.Position, re); return;
            }
            if (e is MText mt)
            {
                AddText(mt.Text, e, mt.Location, re); return;
            }
            if (e is Circle c)
            {
                // Only circles on node layers with a radius strictly between 0.2 and 3 count as
                // manholes.
                if (isNode && c.Radius > 0.2 && c.Radius < 3) Manholes.Add(new Point2d(c.Center.X, c.Center.Y));
                return;
            }
            if (!isMain) return;
            List<Point2d> pl = null;
            try
            {
                pl = World.CurvePoints(tr, e, out _);
            }
            catch { }
            // Curves that fail conversion, have fewer than two points or are no longer than 3
            // units are dropped.
            if (pl != null && pl.Count >= 2 && Geo.Length(pl) > 3) Lines.Add(pl);
        }

        private void AddText(string txt, Entity e, Point3d pos, Regex re)
        {
            txt = (txt ?? "").Trim();
            if (!re.IsMatch(txt)) return;
            var p = new Point2d(pos.X, pos.Y);
            try
            {
                // The centre of the text's extents replaces its insertion point. If the extents
                // can't be computed, the insertion point is kept.
                var ext = e.GeometricExtents;
                p = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
            }
            catch { }
            Nodes.Add((txt, p));
        }

        private Grid<List<Point2d>> _idx = new Grid<List<Point2d>>(20);
        public List<List<Point2d>> LinesIn(Point2d min, Point2d max) => _idx.Query(min, max);

        public string NodeFor(Hh h, out Point2d at)
        {
            // at starts at the household's node point. It is moved to the chosen hole even when no
            // label ends up close enough.
            at = h.N.P;
            if (Nodes.Count == 0) return "";
            // 井盖优先：普查把每个井都画了符号；没有井盖符号时用编号文字的位置。
            var holes = Manholes.Count > 0 ? Manholes : Nodes.Select(n => n.Pos).ToList();
            var holeIdx = new Grid<object>(10);
            var holeOf = new Dictionary<object, Point2d>();
            foreach (var p in holes) { var o = new object(); holeOf[o] = p; holeIdx.Add(o, p); }
            Point2d? HoleOn(PipeG p)
            {
                // A hole counts if it lies within 2 units of the pipe's polyline. The grid query
                // over the pipe's bounds, grown by 2, narrows the candidates first.
                foreach (var o in holeIdx.Query(p.Min - new Vector2d(2, 2), p.Max + new Vector2d(2, 2)))
                    if (Geo.DistPtLine(holeOf[o], p.P) <= 2) return holeOf[o];
                return null;
            }
            // The search starts from DN160 pipes and uses all of the household's pipes only when
            // it has none.
            var pool = h.Pipes.Where(p => p.Dn == 160).ToList();
            if (pool.Count == 0) pool = h.Pipes.ToList();

            // 沿管道的连接关系走，不穿过别的户的入户管。
            Point2d? f = null;
            if (pool.Count > 0)
            {
                // Dijkstra：从本户的管出发，按累计管长找第一段经过井位的管。
                var dist = new Dictionary<PipeG, double>();
                // SortedSet drops elements that compare equal, so the serial keeps entries with
                // equal distance apart.
                var pq = new SortedSet<(double d, int serial, PipeG p)>(Comparer<(double, int, PipeG)>.Create((x, y) =>
                    x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.CompareTo(y.Item2)));
                int sq = 0;
                foreach (var p in pool) { dist[p] = 0; pq.Add((0, sq++, p)); }
                while (pq.Count > 0 && f == null)
                {
                    var (d, _, p) = pq.Min;
                    pq.Remove(pq.Min);
                    // Stale queue entries, superseded by a shorter distance found later, are
                    // skipped.
                    if (d > dist[p]) continue;
                    var pp = HoleOn(p);
                    if (pp != null) { f = pp; at = pp.Value; break; }
                    // The search gives up beyond 150 units of cumulative pipe length.
                    if (d > 150) break;
                    foreach (var q in p.Adj)
                    {
                        // DN110 pipes tagged to another household are never entered.
                        if (q.Dn == 110 && q.Tag?.Hh != null && q.Tag.Hh != h.Id) continue;
                        // A neighbour's distance adds the length of the pipe being left. Starting
                        // pipes are 0, so neighbours of a 12-unit start pipe get 12.
                        double nd = d + p.Len;
                        if (!dist.TryGetValue(q, out var od) || nd < od) { dist[q] = nd; pq.Add((nd, sq++, q)); }
                    }
                }
            }
            // 沿管找不到井时，退化为取离原有干管最近的点，再找离它最近的井
            if (f == null)
            {
                // Fallback search: for each pipe point, only lines the index returns within 30
                // units are measured.
                var grow = pool.SelectMany(p => p.P).ToList();
                if (grow.Count == 0) grow.Add(h.N.P);
                double best = double.MaxValue; Point2d join = grow[0];
                foreach (var g in grow)
                    foreach (var L in _idx.Query(g, 30))
                    {
                        double d = Geo.DistPtLine(g, L);
                        if (d < best) { best = d; join = g; }
                    }
                // holes is non-empty here because Nodes is non-empty. A nearest hole farther than
                // 40 units from the join point gives no label.
                var nh = holes.OrderBy(q => q.GetDistanceTo(join)).First();
                if (nh.GetDistanceTo(join) > 40) return "";
                f = nh; at = nh;
            }
            var fp = f.Value;
            var near = Nodes.OrderBy(n => n.Pos.GetDistanceTo(fp)).First();
            // Only a label within 25 units of the chosen hole is returned.
            return near.Pos.GetDistanceTo(fp) <= 25 ? near.Text : "";
        }
    }
}
