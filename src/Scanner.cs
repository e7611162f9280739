/*
 * Assigns household numbers to labels, pipes, septic tanks, houses and wells in a drawing, then
 * writes each result back as a tag on its entity. Run first keeps locked entities, then searches
 * exact subsets of nearby labels per diameter for households with spreadsheet totals, gives
 * remaining free labels to the best-scoring household, derives pipe households from their labels
 * and spreads them over adjacent unlabeled segments, and finally places septic tanks, houses and
 * wells. NewHh and NewDn on the World objects carry results between stages, so the stage order
 * matters: pipes read label results, and septics and wells read pipe results. All writes go
 * through the given transaction at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using static JieHu.Geo;

namespace JieHu {
#pragma warning disable CS8602
public static class Scanner {
    /// <summary>
    /// Households counts every name, including confirmed ones; Septics and Wells count only
    /// entities that ended up assigned, while Pipes is the total.
    /// </summary>
    public class Result {
        public int Households, Labels, LabelsAssigned, ByExcel;
        public int Pipes, PipesAssigned, Septics, Wells;
        //! 表格匹配统计
        public int XlSolved, XlAmbiguous, XlUnreachable;
    }

    //! scope：可选传一批 ObjectId 限定只扫这些实体（命令窗口栏选）。
    //!   用于用户在工程已扫的基础上画了新标签/线后，只重扫新增段而不动其他已扫段落。
    //!   scope = null 时为全图扫描。
    public static Result Run(Database db, Transaction tr, World w,
        Dictionary<string, HhMeta> meta, JhSettings s, HashSet<ObjectId>? scope) {
        // A null scope puts every entity in scope.
        bool inScope(ObjectId id) => scope == null || scope.Contains(id);
        var r = new Result { Households = w.Names.Count };
        //! 户元数据补齐，并同步门牌文字
        foreach (var n in w.Names) {
            // Creating missing entries here keeps the later meta[n.Hid] lookups in stage 1a from
            // throwing.
            if (!meta.TryGetValue(n.Hid, out var m)) meta[n.Hid] = m = new HhMeta { Id = n.Hid };
            m.Name = n.Text;
        }
        //! ===== 锁定规则：用户手动确认过的实体 =====
        //! 锁定 = Tag.Hh 对得上现存户号 且 (Tag.Locked 或 实体在 scope 外 或 户号已 Confirmed)
        bool isLocked(Tag? t, ObjectId id) =>
            t != null && hhExists(t.Hh) && (t.Locked || !inScope(id) || hhConfirmed(t.Hh));
        bool hhExists(string? hh) => hh != null && w.NameByHid.ContainsKey(hh);
        bool hhConfirmed(string? hh) => hh != null && meta.TryGetValue(hh, out var m)
            && m.Status == HhStatus.Confirmed;
        //! 户-标签评分：距离评分，标签所在管线拓扑归属该户时减去 TopoBonus
        double score(NameG n, LabelG l) =>
            World.Score(n, l.C) - (s.TopoBonus > 0 && ReferenceEquals(l.Pipe?.TopoHh, n) ? s.TopoBonus : 0);
        // Lower scores are better throughout; an empty combination scores 0 and is only produced
        // when the total is already met.
        double scoreOf(NameG n, List<LabelG> c) => c.Count == 0 ? 0 : c.Average(l => score(n, l));

        //! 已 Confirmed 的户不参与匹配
        var names = w.Names.Where(n => !hhConfirmed(n.Hid)).ToList();

        //! ===== 0. 门牌标签结果初始化 =====
        foreach (var l in w.Labels)
            l.NewHh = isLocked(l.Tag, l.Id) ? l.Tag!.Hh : null;
        //! free = 未锁定 + 在 scope 内（dirty 段）
        var free = w.Labels.Where(lb => !isLocked(lb.Tag, lb.Id) && inScope(lb.Id)).ToList();
        // Set copy of free for the fast membership test in the 1a query filter.
        var freeSet = new HashSet<LabelG>(free);
        //! scope 外未锁定的标签：户号在 CAD 里存在才保留
        foreach (var l in w.Labels.Where(l => !inScope(l.Id) && !isLocked(l.Tag, l.Id)))
            l.NewHh = hhExists(l.Tag?.Hh) ? l.Tag!.Hh : null;
        // Search half-width, e.g. AssignRadius 20 and TopoBonus 5 give R = 28, so labels that fall
        // within AssignRadius only through the topology bonus are not cut off by the spatial
        // query.
        double R = s.AssignRadius + s.TopoBonus + 3;

        // Confirmed households are excluded, so stage 2 and the septic fallback never give them
        // new entities.
        var freeNames = new HashSet<NameG>(names);
        // (household, diameter) pairs solved from the spreadsheet; stage 2 will not hand that
        // household more labels of that diameter.
        var lockedPairs = new HashSet<(string hh, int dn)>();
        var used = new HashSet<LabelG>();   //! 已用于表格匹配的标签(不再参与一般匹配)

        //! ===== 1. 表格户号：每户按管径分组精确子集匹配 =====
        //! 表格中每户每个管径的长度 = 该户该管径标签之和 — 必须在一般匹配之前做
        //! 每个 (hh, dn) 独立求解

        //! ===== 1a. 预计算每户每个管径的所有恰好凑齐的子集 =====
        var parsedCombos = new Dictionary<(string hh, int dn), List<List<LabelG>>>();
        foreach (var n in names) {
            // Households without spreadsheet data or flagged XlDup never get a key, so they appear
            // in none of the Xl counters.
            if (!meta[n.Hid].HasXl || meta[n.Hid].XlDup) continue;
            foreach (int dn in new[] { 110, 160 }) {
                // Remaining length = spreadsheet total minus labels already fixed to this
                // household, e.g. Xl110 = 50 with locked 110 labels summing 20 gives need = 30.
                double need = (dn == 110 ? meta[n.Hid].Xl110 : meta[n.Hid].Xl160) -
                    w.Labels.Where(l => l.NewHh == n.Hid && l.Dn == dn).Sum(l => l.L);
                // Candidates come from the house bounds (or the name point) widened by R, limited
                // to free labels of this diameter within AssignRadius, and capped at the 12 best
                // so the subset search of size up to 5 stays bounded.
                var cand = w.LabelIdx.Query(n.House != null ? Bounds(n.House.P).Item1 - new Vector2d(R, R) : n.P - new Vector2d(R, R),
                     n.House != null ? Bounds(n.House.P).Item2 + new Vector2d(R, R) : n.P + new Vector2d(R, R))
                     .Where(l => freeSet.Contains(l) && l.Dn == dn && score(n, l) <= s.AssignRadius)
                     .OrderBy(l => score(n, l)).Take(12).ToList();
                var combos = new List<List<LabelG>>();
                // A need below -ExcelTol adds nothing, so the key is later counted unreachable.
                if (Math.Abs(need) <= s.ExcelTol) combos.Add(new()); //! 已凑齐：只需空组合
                else if (need > 0)
                    foreach (var combo in Combos(cand, 5, need + s.ExcelTol))
                        if (Math.Abs(combo.Sum(l => l.L) - need) <= s.ExcelTol) combos.Add(combo);
                // Sorted by average score so index 0 is the preferred combination in stage 1b.
                parsedCombos[(n.Hid, dn)] = combos.OrderBy(c => scoreOf(n, c)).ToList();
            }
        }

        //! ===== 1b. 多轮赋值 =====
        //! 每轮：只考虑不含已用标签的组合
        //! 1 个 → locked；多个且最优明显领先 → locked；否则等前面的户锁定后再试
        //! 重复到没有任何户能锁定为止
        bool progress = true;
        // This always terminates, because each round that makes progress adds a key to
        // lockedPairs, and the keys are finite.
        while (progress) {
            progress = false;
            foreach (var n in names) {
                foreach (int dn in new[] { 110, 160 }) {
                    if (lockedPairs.Contains((n.Hid, dn))) continue;
                    if (!parsedCombos.ContainsKey((n.Hid, dn))) continue;
                    // used only grows, so valid only shrinks; an ambiguous pair can become unique
                    // after other households take the competing labels.
                    var valid = parsedCombos[(n.Hid, dn)].Where(c => !c.Any(used.Contains)).ToList();
                    List<LabelG>? chosen = null;
                    if (valid.Count == 1) chosen = valid[0]; //! 1个 → 唯一确定
                    else if (valid.Count > 1 && scoreOf(n, valid[1]) - scoreOf(n, valid[0]) > 8) chosen = valid[0];
                    //! 2+ 个但 score 差不大 → 歧义，留 free 等更强约束，避免错绑
                    if (chosen != null) { lockedPairs.Add((n.Hid, dn)); progress = true; foreach (var l in chosen) { used.Add(l); l.NewHh = n.Hid; r.ByExcel++; } }
                }
            }
        }

        //! 表格有约束但多轮没解出来的 → 找不到解 / 遇到歧义
        foreach (var kv in parsedCombos)
            if (lockedPairs.Contains(kv.Key)) r.XlSolved++;
            else if (kv.Value.Count == 0) r.XlUnreachable++;
            else r.XlAmbiguous++;

        //! ===== 2. 其余 free 标签按评分最近户分配 =====
        foreach (var lt in free.Where(l => !used.Contains(l))) {
            // Ties keep the first household found, since only a strictly smaller score replaces
            // best.
            NameG? best = null; double bd = double.MaxValue;
            // Skips confirmed households and households whose spreadsheet pair for this label's
            // diameter is already locked.
            foreach (var n in w.NamesNear(lt.C, R))
                if (freeNames.Contains(n) && !lockedPairs.Contains((n.Hid, lt.Dn))) {
                    double d = score(n, lt);
                    if (d < bd) { bd = d; best = n; }
                }
            lt.NewHh = best != null && bd <= s.AssignRadius ? best.Hid : null;
        }

        r.Labels = w.Labels.Count;
        // Includes locked and out-of-scope labels that kept their household.
        r.LabelsAssigned = w.Labels.Count(l => l.NewHh != null);

        //! ===== 3. 管线 =====
        foreach (var p in w.Pipes) {
            if (isLocked(p.Tag, p.Id)) { p.NewHh = p.Tag!.Hh; p.NewDn = p.Tag!.Dn; }
            else if (!inScope(p.Id))
                { p.NewHh = hhExists(p.Tag?.Hh) ? p.Tag!.Hh : null; p.NewDn = p.Tag?.Dn ?? 0; }
            else {
                //! 取落在它上面标签按长度合计最多的户号
                var g = p.Labs.Where(l => l.NewHh != null).GroupBy(l => l.NewHh!).OrderByDescending(g => g.Sum(l => l.L)).FirstOrDefault();
                p.NewHh = g?.Key;
                // Diameter comes from the first label, else from the pipe colour.
                p.NewDn = p.Labs.Count > 0 ? p.Labs[0].Dn : p.ColorDn;
            }
        }
        //! 管线碎段广播：从已定户号的段出发，沿相邻关系传播到无标签、未锁定、scope 内的段；
        //! 同一段收到多个户号则不分配
        var extendOf = new Dictionary<PipeG, HashSet<(string h, int d)>>();
        // Seeds are assigned pipes that have labels or are locked, excluding those where MultiHh
        // over label households is true.
        var seeds = w.Pipes.Where(p => p.NewHh != null && !p.MultiHh(l => l.NewHh) && (p.Labs.Count > 0 || isLocked(p.Tag, p.Id)));
        foreach (var seed in seeds) {
            // Breadth-first walk that only enters unlabeled, unlocked, in-scope pipes, so labeled
            // or locked segments stop the spread.
            var q = new Queue<PipeG>(); var vis = new HashSet<PipeG> { seed }; q.Enqueue(seed);
            while (q.Count > 0)
                foreach (var a in q.Dequeue().Adj)
                    if (!vis.Contains(a) && a.Labs.Count == 0 && !isLocked(a.Tag, a.Id) && inScope(a.Id)) {
                        vis.Add(a); q.Enqueue(a);
                        if (!extendOf.TryGetValue(a, out var ss)) extendOf[a] = ss = new();
                        ss.Add((seed.NewHh!, seed.NewDn));
                    }
        }
        foreach (var kv in extendOf) {
            var distinct = kv.Value.Select(x=>x.h).Distinct().ToList();
            // A segment reached from seeds of different households is left unassigned.
            kv.Key.NewHh = distinct.Count == 1 ? distinct[0] : null;
            // Colour diameter wins; otherwise the diameter of the first recorded seed is used when
            // the household is unique.
            kv.Key.NewDn = kv.Key.ColorDn > 0 ? kv.Key.ColorDn : (distinct.Count == 1 ? kv.Value.First().d : 0);
        }
        r.Pipes = w.Pipes.Count; r.PipesAssigned = w.Pipes.Count(p => p.NewHh != null);
        foreach (var sp in w.Septics) {
            if (isLocked(sp.Tag, sp.Id)) { sp.NewHh = sp.Tag!.Hh; continue; }
            if (!inScope(sp.Id)) { sp.NewHh = hhExists(sp.Tag?.Hh) ? sp.Tag!.Hh : null; continue; }
            //! 化粪池：优先用线，其次最近户
            PipeG? pipe = null; double pd = double.MaxValue;
            // Only already assigned pipes within 10 of the tank centre are candidates, nearest by
            // DistLinePoly.
            foreach (var p in w.PipesNear(sp.C, 10)) if (p.NewHh != null) {
                double d = DistLinePoly(p.P, sp.P); if (d < pd) { pd = d; pipe = p; }
            }
            // The pipe is used only within SepticPipeDist and when its household is not confirmed;
            // otherwise the nearest unconfirmed household within SepticDist is tried.
            if (pipe != null && pd <= s.SepticPipeDist && !hhConfirmed(pipe.NewHh))
                sp.NewHh = pipe.NewHh;
            else {
                //! 最近户
                NameG? bn = null; double bd = double.MaxValue;
                foreach (var n in w.NamesNear(sp.C, s.SepticDist)) if (freeNames.Contains(n)) {
                    double d2 = World.HouseDist(n, sp.C); if (d2 < bd) { bd = d2; bn = n; }
                }
                sp.NewHh = bn != null && bd <= s.SepticDist ? bn.Hid : null;
            }
        }
        r.Septics = w.Septics.Count(x => x.NewHh != null);
        // Unlocked houses are reset and then refilled from the names standing in them.
        foreach (var h in w.Houses) h.NewHh = isLocked(h.Tag, h.Id) ? h.Tag!.Hh : null;
        //! ===== 门牌反查 =====
        //! 门牌所在建筑物尚未分配户号 → 回写 House.NewHh
        foreach (var n in w.Names)
            if (n.House != null && n.House.NewHh == null && inScope(n.House.Id))
                n.House.NewHh = n.Hid;
        foreach (var wl in w.Wells) {
            if (isLocked(wl.Tag, wl.Id)) { wl.NewHh = wl.Tag!.Hh; continue; }
            if (!inScope(wl.Id)) { wl.NewHh = hhExists(wl.Tag?.Hh) ? wl.Tag!.Hh : null; continue; }
            PipeG? p = null; double pd = double.MaxValue;
            // The nearest pipe within WellDist decides, and its NewHh is taken even when that is
            // null.
            foreach (var q in w.PipesNear(wl.P, s.WellDist)) {
                double d = DistPtLine(wl.P, q.P); if (d < pd) { pd = d; p = q; }
            }
            wl.NewHh = p != null && pd <= s.WellDist ? p.NewHh : null;
        }
        r.Wells = w.Wells.Count(x => x.NewHh != null);

        //! ===== 4. 写回实体标签 =====
        XD.EnsureApp(db, tr);
        void wr(ObjectId id, Tag? old, string? hh, Role role, int dn) {
            // Locked entities keep their tag, and out-of-scope ones are left for a later scan.
            if (isLocked(old, id) || !inScope(id)) return; //! scope 外的实体留给下轮扫
            var ent = XD.OpenW(tr, id);
            if (hh == null) { XD.Clear(ent); return; }
            // Written unlocked, so a later scan may reassign it unless the household becomes
            // confirmed.
            XD.Set(ent, new Tag { Hh = hh, Role = role, Locked = false, Dn = dn });
        }
        // Name tags are rewritten locked whenever they disagree, regardless of scope.
        foreach (var n in w.Names)
            if (n.Tag == null || n.Tag.Hh != n.Hid || n.Tag.Role != Role.Name)
                XD.Set(XD.OpenW(tr, n.Id), new Tag { Hh = n.Hid, Role = Role.Name, Locked = true });
        foreach (var l in w.Labels) wr(l.Id, l.Tag, l.NewHh, Role.Label, l.Dn);
        foreach (var p in w.Pipes) wr(p.Id, p.Tag, p.NewHh, Role.Pipe, p.NewDn);
        foreach (var sp in w.Septics) wr(sp.Id, sp.Tag, sp.NewHh, Role.Septic, 0);
        foreach (var h in w.Houses) wr(h.Id, h.Tag, h.NewHh, Role.House, 0);
        foreach (var wl in w.Wells) wr(wl.Id, wl.Tag, wl.NewHh, Role.Well, 0);
        //! HhMeta 只给真实存在的户写（户不存在就别落档、免得脏数据累积）
        foreach (var m in meta.Values.Where(m => w.NameByHid.ContainsKey(m.Id))) Nod.SaveMeta(tr, db, m);
        return r;
    }

    /// <summary>
    /// Depth-first enumeration of non-empty subsets in index order, up to maxK items, skipping any
    /// item that would push the running sum past maxSum; continue rather than break because lengths
    /// are unsorted. Example: lengths 10, 20, 30 with maxSum 35 yield {10}, {10,20}, {20}, {30}.
    /// </summary>
    static IEnumerable<List<LabelG>> Combos(List<LabelG> items, int maxK, double maxSum) {
        var cur = new List<LabelG>();
        var res = new List<List<LabelG>>();
        void Go(int start, double sum) {
            if (cur.Count > 0) res.Add(new List<LabelG>(cur));
            if (cur.Count == maxK) return;
            for (int i = start; i < items.Count; i++) {
                double s = sum + items[i].L;
                if (s > maxSum) continue;
                cur.Add(items[i]); Go(i + 1, s); cur.RemoveAt(cur.Count - 1);
            }
        }
        Go(0, 0);
        return res;
    }
}
}
