/*
 * Splits pipe curves where the construction number changes along them, measuring every position as
 * arc length from the first vertex. MakePlans sorts numbered labels along each pipe, merges runs
 * of the same number, and picks one break between neighbouring runs. ManualPlan gives a single
 * break at a picked point. Pieces builds in-memory pieces from a plan for preview, and Execute
 * cuts the real curve and tags each part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    /// <summary>管段打断：按管线上各标注的施工编号分段，在相邻编号交界处打断。</summary>
    public static class Splitter
    {
        /// <summary>
        /// Dists, Points and Why hold one entry per break, in increasing distance. PieceHh and
        /// PieceDn hold one entry per piece, so they have one more entry than Dists.
        /// </summary>
        public class Plan
        {
            public PipeG Pipe;
            public List<double> Dists = new List<double>();
            public List<Point2d> Points = new List<Point2d>();
            public List<string> PieceHh = new List<string>();   // 每段施工编号（null=清除）
            public List<int> PieceDn = new List<int>();         // 每段管径
            public List<string> Why = new List<string>();
        }

        /// <summary>
        /// Projects q onto each segment with t clamped to 0..1 and returns the arc length to the
        /// nearest foot. On a tie, the earlier segment wins. For the path (0,0)-(10,0)-(10,10) and
        /// q at (12,5), the feet are 5.39 and 2 away, so the result is 10 + 5 = 15.
        /// </summary>
        public static double DistAlong(IList<Point2d> P, Point2d q)
        {
            double best = double.MaxValue, d = 0, acc = 0;
            for (int i = 0; i + 1 < P.Count; i++)
            {
                var a = P[i]; var b = P[i + 1];
                double L = a.GetDistanceTo(b);
                double t = L < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((q.X - a.X) * (b.X - a.X)
                                                                  + (q.Y - a.Y) * (b.Y - a.Y)) / (L * L)));
                var foot = new Point2d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));
                double dd = foot.GetDistanceTo(q);
                if (dd < best) { best = dd; d = acc + t * L; }
                acc += L;
            }
            return d;
        }

        /// <summary>
        /// Returns the point at d0, each vertex lying inside the range by more than 1e-6, and the
        /// point at d1. For example, on the path above, 5..15 gives (5,0), (10,0) and (10,5).
        /// </summary>
        public static List<Point2d> Sub(IList<Point2d> P, double d0, double d1)
        {
            var o = new List<Point2d> { PointAt(P, d0) };
            double acc = 0;
            for (int i = 0; i + 1 < P.Count; i++)
            {
                acc += P[i].GetDistanceTo(P[i + 1]);
                if (acc > d0 + 1e-6 && acc < d1 - 1e-6) o.Add(P[i + 1]);
            }
            o.Add(PointAt(P, d1));
            return o;
        }

        public static IEnumerable<(string hh, PipeG p)> Pieces(Plan plan)
        {
            var p = plan.Pipe;
            // The cut list brackets the breaks with 0 and the pipe length, so n breaks give n + 1
            // pieces.
            var cuts = new List<double> { 0 }; cuts.AddRange(plan.Dists); cuts.Add(p.Len);
            for (int i = 0; i + 1 < cuts.Count && i < plan.PieceHh.Count; i++)
            {
                var seg = Sub(p.P, cuts[i], cuts[i + 1]);
                var (mn, mx) = Geo.Bounds(seg);
                string hh = plan.PieceHh[i];
                var piece = new PipeG
                {
                    Id = p.Id, P = seg, Len = cuts[i + 1] - cuts[i], Layer = p.Layer, Min = mn, Max = mx,
                    Tag = p.Tag, Ci = p.Ci,
                    ColorDn = plan.PieceDn[i] > 0 ? plan.PieceDn[i] : p.ColorDn,
                    Adj = p.Adj, TopoHh = p.TopoHh, Parent = p,
                };
                // Only labels with this piece's number go with it. For a null number, these are
                // labels whose tag or number is null.
                piece.Labs.AddRange(p.Labs.Where(l => l.Tag?.Hh == hh));
                yield return (hh, piece);
            }
        }

        public static Point2d PointAt(IList<Point2d> P, double dist)
        {
            double acc = 0;
            for (int i = 0; i + 1 < P.Count; i++)
            {
                double L = P[i].GetDistanceTo(P[i + 1]);
                // Zero-length segments are skipped. A distance beyond the end returns the last
                // vertex.
                if (acc + L >= dist && L > 0)
                {
                    double t = (dist - acc) / L;
                    return new Point2d(P[i].X + t * (P[i + 1].X - P[i].X),
                                        P[i].Y + t * (P[i + 1].Y - P[i].Y));
                }
                acc += L;
            }
            return P[P.Count - 1];
        }

        /// <summary>分析：沿管线按标注的施工编号分段，相邻两段之间取断点——
        /// 优先接入点，其次拐点，否则取两标注中点。</summary>
        public static List<Plan> MakePlans(World w, Model md, JhSettings s, ICollection<PipeG> only = null)
        {
            var plans = new List<Plan>();
            foreach (var p in only ?? w.Pipes)
            {
                // (按管线方向的距离, 施工编号, 该段管径)；管径跟着管径标注走
                var rows = p.Labs.Where(l => md.Of(l.Tag?.Hh) != null)
                    .Select(l => (d: DistAlong(p.P, l.C), hh: l.Tag.Hh, dn: l.Dn))
                    .OrderBy(x => x.d).ToList();
                if (rows.Select(x => x.hh).Distinct().Count() < 2) continue;   // 止—HH-1—止（只有一条）不算干管跨越

                // 段合并：相邻同编号的标注压成一段，管径取该段第一条标注的
                var segs = new List<(string hh, int dn, double a, double b)>();
                // Labels HH-1 at 2, HH-1 at 5 and HH-2 at 12 give the runs (HH-1, 2..5) and (HH-2,
                // 12..12).
                foreach (var x in rows)
                    if (segs.Count > 0 && segs[segs.Count - 1].hh == x.hh)
                    { var t = segs[segs.Count - 1]; segs[segs.Count - 1] = (t.hh, t.dn, t.a, x.d); }
                    else segs.Add((x.hh, x.dn, x.d, x.d));

                // 候选断距：相邻管线端点落在本管线上 / 化粪池 / 检查井
                var hits = new List<double>();
                foreach (var q in p.Adj)
                    foreach (var e in new[] { q.P[0], q.P[q.P.Count - 1] })
                        if (Geo.DistPtLine(e, p.P) <= s.JoinTol) hits.Add(DistAlong(p.P, e));
                foreach (var f in w.Septics)
                    if (Geo.DistLinePoly(p.P, f.P) <= s.SepticPipeDist) hits.Add(DistAlong(p.P, f.C));
                foreach (var k in w.Wells)
                    if (Geo.DistPtLine(k.P, p.P) <= s.WellDist) hits.Add(DistAlong(p.P, k.P));
                var turns = new List<double>();
                double vt = 0;
                for (int i = 1; i + 1 < p.P.Count; i++) { vt += p.P[i - 1].GetDistanceTo(p.P[i]); turns.Add(vt); }

                var plan = new Plan { Pipe = p };
                plan.PieceHh.Add(segs[0].hh); plan.PieceDn.Add(segs[0].dn);
                double len = p.Len;
                for (int i = 0; i + 1 < segs.Count; i++)
                {
                    // The window runs from one run's last label to the next run's first label.
                    // Candidates within 0.3 of either pipe end are dropped, and the one nearest
                    // the middle wins. Connection points win over turns, and the clamped midpoint
                    // is the fallback. Continuing the example on a pipe 20 long with a vertex at
                    // 9: the window is 5..12 with mid 8.5, and the turn at 9 gives pieces 0..9
                    // HH-1 and 9..20 HH-2.
                    double a = Math.Min(segs[i].b, segs[i + 1].a), b = Math.Max(segs[i].b, segs[i + 1].a);
                    double mid = (a + b) / 2;
                    var hit = hits.Where(d => d > a - 1e-6 && d < b + 1e-6 && d > .3 && d < len - .3)
                                  .OrderBy(d => Math.Abs(d - mid)).ToList();
                    var tur = turns.Where(d => d > a - 1e-6 && d < b + 1e-6 && d > .3 && d < len - .3)
                                   .OrderBy(d => Math.Abs(d - mid)).ToList();
                    double t; string why;
                    if (hit.Count > 0) { t = hit[0]; why = "接入点"; }
                    else if (tur.Count > 0) { t = tur[0]; why = "拐点"; }
                    else { t = Math.Max(.3, Math.Min(len - .3, mid)); why = "两标注中点"; }
                    // A break not more than 0.05 past the previous one is dropped together with
                    // the next run's entry. That keeps the Plan lists matched.
                    if (plan.Dists.Count > 0 && t <= plan.Dists[plan.Dists.Count - 1] + .05) continue;
                    plan.Dists.Add(t); plan.Points.Add(PointAt(p.P, t)); plan.Why.Add(why);
                    plan.PieceHh.Add(segs[i + 1].hh); plan.PieceDn.Add(segs[i + 1].dn);
                }
                if (plan.Dists.Count > 0) plans.Add(plan);
            }
            return plans;
        }

        /// <summary>手动方案：在管线上距 at 最近的一点打断，两段沿用原编号和管径。
        /// 断点太靠端头就 null。</summary>
        public static Plan ManualPlan(PipeG p, Point2d at)
        {
            double d = DistAlong(p.P, at);                                    // 管线上的断点
            if (d < .05 || d > p.Len - .05) return null;                      // 太靠端头
            // Both pieces keep the pipe's number and diameter. An untagged pipe gives null, so
            // Execute clears the parts' tags.
            string hh = p.Tag?.Hh; int dn = p.Dn;
            return new Plan { Pipe = p, Dists = { d }, Points = { PointAt(p.P, d) }, Why = { "手动" },
                              PieceHh = { hh, hh }, PieceDn = { dn, dn } };
        }

        public static int Execute(Database db, Transaction tr, IEnumerable<Plan> plans)
        {
            // The application name must be registered before XD.Set can attach data to the new
            // parts.
            XD.EnsureApp(db, tr);
            int made = 0;
            foreach (var plan in plans)
            {
                var ent = tr.GetObject(plan.Pipe.Id, OpenMode.ForWrite, false, true) as Curve;
                if (ent == null || ent.IsErased) continue;
                var old = XD.Get(ent);
                var ds = new List<double>();
                foreach (var p in plan.Points)
                {
                    // Plan points are projected back onto the real curve at its start Z and turned
                    // into parameters. Points landing at either end are ignored.
                    var cp = ent.GetClosestPointTo(new Point3d(p.X, p.Y, ent.StartPoint.Z), false);
                    double par = ent.GetParameterAtPoint(cp);
                    if (par > ent.StartParam + 1e-6 && par < ent.EndParam - 1e-6) ds.Add(par);
                }
                ds.Sort();
                if (ds.Count == 0) continue;
                DBObjectCollection parts;
                try { parts = ent.GetSplitCurves(new DoubleCollection(ds.ToArray())); }
                catch { continue; }
                // Parts that are not added to the database are disposed, and the original curve is
                // left untouched.
                if (parts.Count < 2) { foreach (DBObject o in parts) o.Dispose(); continue; }
                var btr = (BlockTableRecord)tr.GetObject(ent.OwnerId, OpenMode.ForWrite);
                int idx = 0;
                foreach (DBObject o in parts)
                {
                    var e = (Entity)o;
                    btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
                    // Parts map to pieces by order, and any extra parts reuse the last planned
                    // number.
                    int k = Math.Min(idx, plan.PieceHh.Count - 1);
                    string hh = plan.PieceHh[k];
                    // The lock state is inherited from the original. A null number strips the tag.
                    // A piece without a planned diameter keeps the pipe's colour diameter, as the
                    // preview does.
                    if (hh != null) XD.Set(e, new Tag { Hh = hh, Role = Role.Pipe, Locked = old != null && old.Locked, Dn = plan.PieceDn[k] > 0 ? plan.PieceDn[k] : plan.Pipe.ColorDn });
                    else XD.Clear(e);
                    idx++; made++;
                }
                // The return value counts net new entities: two breaks give three parts and add 2.
                ent.Erase(); made--;
            }
            return made;
        }
    }
}
