/*
 * Provides planar geometry helpers over AutoCAD Point2d lists: distances, direction angles,
 * lengths, containment, midpoints, bend counts and bounds. The polygon routines accept open or
 * closed vertex lists, because Closed appends the first vertex only when it is not already
 * repeated and Inside and Area wrap from the last vertex to the first. Grid is a uniform-cell
 * spatial index whose queries return candidates, so exact tests such as DistPtLine still decide
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    public static class Geo
    {
        public static double Dist(Point2d a, Point2d b) => a.GetDistanceTo(b);

        /// <summary>
        /// Projects p onto the segment and clamps t to [0,1]. Example: a=(0,0), b=(10,0), p=(15,3)
        /// gives t=1.5, clamped to 1, for a distance of about 5.83 to b. A segment shorter than
        /// 1e-6 is treated as a point.
        /// </summary>
        public static double DistPtSeg(Point2d p, Point2d a, Point2d b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y, l2 = vx * vx + vy * vy;
            if (l2 < 1e-12) return p.GetDistanceTo(a);
            double t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2;
            t = Math.Max(0, Math.Min(1, t));
            return p.GetDistanceTo(new Point2d(a.X + t * vx, a.Y + t * vy));
        }
        /// <summary>
        /// segAngle comes from the nearest segment, and on ties the earlier segment is kept. With
        /// fewer than two points it returns double.MaxValue and an angle of 0.
        /// </summary>
        public static double DistPtLine(Point2d p, IList<Point2d> pts, out double segAngle)
        {
            double best = double.MaxValue; segAngle = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double d = DistPtSeg(p, pts[i], pts[i + 1]);
                if (d < best) { best = d; segAngle = Angle180(pts[i], pts[i + 1]); }
            }
            return best;
        }
        public static double DistPtLine(Point2d p, IList<Point2d> pts) => DistPtLine(p, pts, out _);
        /// <summary>直线方向角（0–180）</summary>
        public static double Angle180(Point2d a, Point2d b)
        {
            // Example: direction (-1,-1) gives -135, which % 180 leaves as -135, and adding 180
            // gives 45. Opposite directions therefore share one angle.
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
            ang %= 180; if (ang < 0) ang += 180;
            return ang;
        }
        public static double AngleDiff(double a, double b)
        {
            // Folds the difference into 0–90: 170 and 10 differ by 160, which folds to 20.
            double d = Math.Abs(a - b) % 180; return d > 90 ? 180 - d : d;
        }
        /// <summary>折线总长</summary>
        public static double Length(IList<Point2d> pts)
        {
            double s = 0;
            for (int i = 0; i + 1 < pts.Count; i++) s += pts[i].GetDistanceTo(pts[i + 1]);
            return s;
        }
        /// <summary>射线法：点是否在多边形内</summary>
        public static bool Inside(Point2d p, IList<Point2d> poly)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                // Counts the edges that cross a horizontal ray running right from p, toggling on
                // each crossing. An odd count means inside, and points exactly on an edge may fall
                // either way.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y + 1e-300) + a.X)
                    inside = !inside;
            }
            return inside;
        }
        public static double Area(IList<Point2d> poly)
        {
            double s = 0; int n = poly.Count;
            // Shoelace sum with an absolute value, so vertex order does not matter. A repeated
            // closing vertex adds a zero term.
            for (int i = 0, j = n - 1; i < n; j = i++) s += (poly[j].X + poly[i].X) * (poly[j].Y - poly[i].Y);
            return Math.Abs(s / 2);
        }
        /// <summary>点到多边形：在里头=0，否则=到边距离</summary>
        public static double DistPtPoly(Point2d p, IList<Point2d> poly)
        {
            if (Inside(p, poly)) return 0;
            return DistPtLine(p, Closed(poly));
        }
        /// <summary>折线到多边形</summary>
        public static double DistLinePoly(IList<Point2d> line, IList<Point2d> poly)
        {
            var closed = Closed(poly);
            double best = double.MaxValue;
            foreach (var pt in line)
            {
                // Any line vertex inside the polygon makes the distance 0 immediately.
                if (Inside(pt, poly)) return 0;
                best = Math.Min(best, DistPtLine(pt, closed));
            }
            // Measuring polygon vertices to the line also catches a polygon corner near the middle
            // of a line segment.
            foreach (var v in poly) best = Math.Min(best, DistPtLine(v, line));
            // A segment that passes through the polygon with both ends outside it also gives 0.
            for (int i = 0; i + 1 < line.Count; i++)
                for (int j = 0; j + 1 < closed.Count; j++)
                    if (Crosses(line[i], line[i + 1], closed[j], closed[j + 1])) return 0;
            return best;
        }
        static bool Crosses(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double Side(Point2d p, Point2d q, Point2d r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            // The strict sign tests mean touching or collinear segments do not count as crossing.
            return Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
        }
        public static List<Point2d> Closed(IList<Point2d> poly)
        {
            var l = poly.ToList();
            if (l.Count > 0 && l[0].GetDistanceTo(l[l.Count - 1]) > 1e-9) l.Add(l[0]);
            return l;
        }
        public static Point2d Centroid(IList<Point2d> pts)
        {
            double x = 0, y = 0;
            foreach (var p in pts) { x += p.X; y += p.Y; }
            // Math.Max guards against division by zero, so an empty list gives the origin.
            return new Point2d(x / Math.Max(1, pts.Count), y / Math.Max(1, pts.Count));
        }
        /// <summary>折线沿弧长的中点（标号贴这里）</summary>
        public static Point2d MidPoint(IList<Point2d> pts)
        {
            // Walks the segments until the accumulated length reaches half the total. Example:
            // (0,0),(2,0),(2,6) has total 8 and target 4, so t=(4-2)/6 on the second segment gives
            // (2,2). Zero-length segments are skipped.
            double target = Length(pts) / 2, acc = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double l = pts[i].GetDistanceTo(pts[i + 1]);
                if (acc + l >= target && l > 0)
                {
                    double t = (target - acc) / l;
                    return new Point2d(pts[i].X + t * (pts[i + 1].X - pts[i].X), pts[i].Y + t * (pts[i + 1].Y - pts[i].Y));
                }
                acc += l;
            }
            // An empty list gives the origin, and an all-zero-length line gives its first point.
            return pts.Count > 0 ? pts[0] : Point2d.Origin;
        }

        /// <summary>数折线拐角：转角 25–67.5° 记 45°，67.5–135° 记 90°</summary>
        public static (int b45, int b90) Bends(IList<Point2d> pts)
        {
            int b45 = 0, b90 = 0;
            for (int i = 1; i + 1 < pts.Count; i++)
            {
                var v1 = pts[i] - pts[i - 1]; var v2 = pts[i + 1] - pts[i];
                if (v1.Length < 1e-6 || v2.Length < 1e-6) continue;
                // The turn angle between consecutive segment directions lies in 0–180. A 30° turn
                // counts as 45°, while turns under 25° or over 135° are not counted.
                double turn = v1.GetAngleTo(v2) * 180 / Math.PI;
                if (turn >= 25 && turn < 67.5) b45++;
                else if (turn >= 67.5 && turn <= 135) b90++;
            }
            return (b45, b90);
        }

        public static (Point2d min, Point2d max) Bounds(IEnumerable<Point2d> pts)
        {
            // Empty input returns an inverted box with min at MaxValue and max at MinValue.
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            foreach (var p in pts)
            {
                minx = Math.Min(minx, p.X); miny = Math.Min(miny, p.Y);
                maxx = Math.Max(maxx, p.X); maxy = Math.Max(maxy, p.Y);
            }
            return (new Point2d(minx, miny), new Point2d(maxx, maxy));
        }
    }

    /// <summary>均匀网格：管线/多边形登记到它碰到的格；查询只翻范围碰到的格</summary>
    public class Grid<T> where T : class
    {
        /// <summary>
        /// The cell size is at least 0.001.
        /// </summary>
        private readonly double _cs;
        private readonly Dictionary<long, List<T>> _m = new Dictionary<long, List<T>>();
        public Grid(double cell) { _cs = Math.Max(cell, 0.001); }
        /// <summary>
        /// Puts i in the high 32 bits and j in the low 32 bits. The mask stops a negative j from
        /// sign-extending into i's bits.
        /// </summary>
        private static long K(long i, long j) => (i << 32) ^ (j & 0xffffffff);
        /// <summary>
        /// Floor maps negative coordinates correctly: -0.5 with a cell size of 1 gives index -1,
        /// not 0.
        /// </summary>
        private long I(double v) => (long)Math.Floor(v / _cs);
        public void Add(T item, Point2d min, Point2d max)
        {
            // An item is registered in every cell its box covers, so a large box fills many cells.
            for (long i = I(min.X); i <= I(max.X); i++)
                for (long j = I(min.Y); j <= I(max.Y); j++)
                {
                    if (!_m.TryGetValue(K(i, j), out var l)) _m[K(i, j)] = l = new List<T>();
                    l.Add(item);
                }
        }
        public void Add(T item, Point2d p) => Add(item, p, p);
        public List<T> Query(Point2d min, Point2d max)
        {
            // seen drops items registered in several cells, so each is returned once, in
            // first-encountered order.
            var r = new List<T>(); var seen = new HashSet<T>();
            for (long i = I(min.X); i <= I(max.X); i++)
                for (long j = I(min.Y); j <= I(max.Y); j++)
                    if (_m.TryGetValue(K(i, j), out var l))
                        foreach (var it in l) if (seen.Add(it)) r.Add(it);
            return r;
        }
        /// <summary>
        /// Queries the square of side 2r around c, so callers still need an exact distance test.
        /// </summary>
        public List<T> Query(Point2d c, double r) => Query(new Point2d(c.X - r, c.Y - r), new Point2d(c.X + r, c.Y + r));
    }
}
