using System;
using System.Collections.Generic;
using System.Linq;

namespace JieHu
{
    /// <summary>工程汇总表的一行：一户的管长、管件、井数和签证单字段。</summary>
    public class Qty
    {
        public int Seq;
        public string HhId, Name = "", WellNo = "", Node = "";
        public string F110 = "", F160 = "";
        public double L110, L160;
        public int E45_110, E90_110, Tee110, Cpl110;
        public int E45_160, E90_160, Tee160, Cpl160;
        public string Saddle = "", WellBreak = "", WellElbow = "";
        public int Wells;
        public string Status = "", Note = "";

        /// <summary>
        /// 管长和管长式取本户标注；直接 = 向上取整(管长 ÷ 每根管长) + 附加；弯头按各段拐角，
        /// 每个 DN110 起点另加出户弯头；三通按管段接点；接户井由干管检查井推得。
        /// </summary>
        public static Qty From(Hh h, Mains mains, JhSettings s)
        {
            var q = new Qty { HhId = h.Id, Name = h.Name, F110 = h.F110, F160 = h.F160, L110 = h.S110, L160 = h.S160 };
            q.Node = mains.NodeFor(h, out _);
            q.WellNo = q.Node == "" ? "" : s.WellPrefix + q.Node;
            foreach (var p in h.Segs)
            {
                var b = Geo.Bends(p.P);
                if (p.Dn == 110) { q.E45_110 += b.b45; q.E90_110 += b.b90; }
                else if (p.Dn == 160) { q.E45_160 += b.b45; q.E90_160 += b.b90; }
            }
            // 接点：一段的端点落在另一段中间是三通；三个以上端点聚在一处也是三通（记在最粗的管上）。
            double tol = s.JoinTol;
            var ends = h.Segs.SelectMany(p => new[] { (p, e: p.P[0]), (p, e: p.P[p.P.Count - 1]) }).ToList();
            void Tee(int dn) { if (dn == 110) q.Tee110++; else if (dn == 160) q.Tee160++; }
            foreach (var (a, e) in ends)
                foreach (var b in h.Segs)
                    if (b != a && Geo.DistPtLine(e, b.P) <= tol && e.GetDistanceTo(b.P[0]) > tol && e.GetDistanceTo(b.P[b.P.Count - 1]) > tol) Tee(b.Dn);
            var used = new HashSet<int>();
            for (int i = 0; i < ends.Count; i++)
            {
                if (used.Contains(i)) continue;
                var near = Enumerable.Range(0, ends.Count).Where(j => ends[j].e.GetDistanceTo(ends[i].e) <= tol).ToList();
                used.UnionWith(near);
                if (near.Count >= 3) Tee(near.Max(j => ends[j].p.Dn));
            }
            // DN110 起点：不接别的管段、也不在化粪池边上的 DN110 端点（厕所/厨房出口）。
            int starts = ends.Count(x => x.p.Dn == 110
                && !h.Segs.Any(o => o != x.p && Geo.DistPtLine(x.e, o.P) <= tol)
                && !h.Septics.Any(sp => Geo.DistPtPoly(x.e, sp.P) <= Math.Max(tol, s.SepticPipeDist)));
            q.E90_110 += starts * s.OutletElbow;
            q.Cpl110 = q.L110 > 0 ? (int)Math.Ceiling(q.L110 / s.PipeLen110) + s.CoupleExtra110 : 0;
            q.Cpl160 = q.L160 > 0 ? (int)Math.Ceiling(q.L160 / s.PipeLen160) + s.CoupleExtra160 : 0;
            q.Saddle = s.Saddle; q.WellBreak = s.WellBreak; q.WellElbow = s.WellElbow;
            q.Wells = h.Wells.Count;
            q.Status = h.M.Status == HhStatus.Confirmed ? "已确认" : h.M.Status == HhStatus.Pending ? "待查" : "建议";
            var notes = new List<string>();
            if (q.Node == "") notes.Add("缺干管检查井号");
            if (h.Septics.Count == 0) notes.Add("缺化粪池");
            if (h.Problems.Contains("户名不完整")) notes.Add("户名不完整");
            q.Note = string.Join("；", notes);
            return q;
        }

        /// <summary>签证单模板 {{…}} 占位符的取值。</summary>
        public Dictionary<string, string> Fields(JhSettings s)
        {
            string F(double v) => World.Fmt(v);
            return new Dictionary<string, string>
            {
                ["序号"] = Seq.ToString(), ["户名"] = Name, ["行政村"] = s.Village, ["地址"] = s.Address,
                ["井号"] = WellNo, ["接户井"] = Node,
                ["Φ110管长式"] = F110, ["Φ110管长"] = F(L110), ["Φ110破路"] = F(Math.Round(s.Break110 * L110, 2)),
                ["Φ110弯头45"] = E45_110.ToString(), ["Φ110弯头90"] = E90_110.ToString(), ["Φ110三通"] = Tee110.ToString(), ["Φ110直接"] = Cpl110.ToString(),
                ["Φ160管长式"] = F160, ["Φ160管长"] = F(L160), ["Φ160破路"] = F(Math.Round(s.Break160 * L160, 2)),
                ["Φ160弯头45"] = E45_160.ToString(), ["Φ160弯头90"] = E90_160.ToString(), ["Φ160三通"] = Tee160.ToString(), ["Φ160直接"] = Cpl160.ToString(),
                ["马鞍头"] = Saddle, ["井破路"] = WellBreak, ["接头弯头"] = WellElbow,
                ["检查井"] = Wells.ToString(), ["井盖"] = Wells.ToString(), ["备注"] = Note,
            };
        }
    }
}
