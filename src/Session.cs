/*
 * Keeps one Session per open drawing database, cached in a static map, and ties together settings,
 * drawing data, per-household metadata and the analysis result. W comes from World.Collect, Meta
 * from Nod.LoadMeta and M from Analyzer.Run. Almost every public operation opens a transaction,
 * writes tags or metadata into the drawing, commits, and then calls Refresh, which rebuilds W,
 * Meta and M in that order and raises Changed. Several members call Refresh(false) first when W is
 * still null, so they can be used before any explicit refresh. Settings, the Excel path and
 * household metadata are all stored in the drawing, so they travel with the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace JieHu
{
    /// <summary>文档级会话：图纸读取 → 分组 → 校正过程；结果作为 TAG/META/SETTINGS 存回图纸。</summary>
    public class Session
    {
        public Document Doc;
        public Database Db;
        public JhSettings S;
        public World W;
        public Model M;
        public string Current;           // 当前聚焦户号
        /// <summary>
        /// Keyed by household id; Refresh, Scan and LoadExcel replace the whole dictionary, so a
        /// reference held from an earlier call can go stale.
        /// </summary>
        public Dictionary<string, HhMeta> Meta = new Dictionary<string, HhMeta>();

        /// <summary>
        /// Static, so one handler list serves every open document; Refresh (when notify is true)
        /// and SetCurrent raise it with the session that changed.
        /// </summary>
        public static event Action<Session> Changed;

        /// <summary>
        /// One entry per Database; Of fills it lazily the first time a document is seen.
        /// </summary>
        static readonly Dictionary<Database, Session> All = new Dictionary<Database, Session>();

        public static Session Of(Document doc)
        {
            // Settings are loaded before the session is stored, so any caller that gets a session
            // from here always has S set.
            if (!All.TryGetValue(doc.Database, out var s))
            {
                s = new Session { Doc = doc, Db = doc.Database };
                s.LoadSettings();
                All[doc.Database] = s;
                doc.Database.BeginSave += (o, e) => { };
            }
            return s;
        }

        public static Session Active
        {
            get
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Returns null when no document is active, so callers of Active must check for
                // null.
                return doc == null ? null : Of(doc);
            }
        }

        public Editor Ed { get { return Doc.Editor; } }

        // ---------- settings ----------

        void LoadSettings()
        {
            // The drawing's own SETTINGS XML wins; if it is missing or FromXml throws (the
            // exception is swallowed), the locally saved defaults are used instead.
            using var tr = Db.TransactionManager.StartTransaction();
            var xml = Nod.GetString(tr, Db, "SETTINGS");
            // Reset first so that a failed parse falls through to the local defaults.
            S = null;
            if (!string.IsNullOrEmpty(xml))
            {
                try { S = JhSettings.FromXml(xml); } catch { }
            }
            if (S == null)
            {
                S = JhSettings.LoadLocal();    // 首次：继承上次使用时的参数
            }
            tr.Commit();
        }

        /// <summary>
        /// Writes the same settings in two places: the local default that new drawings inherit, and
        /// the copy stored in this drawing.
        /// </summary>
        public void SaveSettings(JhSettings s)
        {
            S = s;
            s.SaveLocal();                     // 本机默认，下次新图继承
            using var tr = Db.TransactionManager.StartTransaction();
            Nod.SetString(tr, Db, "SETTINGS", s.ToXml());   // 本图专属规则写进图
            tr.Commit();
        }

        /// <summary>图中记录的 Excel 路径。</summary>
        public string XlPath
        {
            get
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    string p = Nod.GetString(tr, Db, "XLPATH");
                    tr.Commit();
                    return p;
                }
            }
            set
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // A null path is stored as an empty string.
                    Nod.SetString(tr, Db, "XLPATH", value ?? "");
                    tr.Commit();
                }
            }
        }

        // ---------- read / process ----------

        public void Refresh(bool notify = true)
        {
            // Order matters: Analyzer.Run needs both the freshly collected W and the Meta loaded
            // in the same transaction.
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                W = World.Collect(Db, tr, S);
                Meta = Nod.LoadMeta(tr, Db);
                M = Analyzer.Run(W, Meta, S);
                tr.Commit();
            }
            // Drops the focus if the rebuilt model no longer contains that household.
            if (Current != null && M.Of(Current) == null) Current = null;
            if (notify && Changed != null) Changed(this);
        }

        /// <summary>
        /// Works on a clone of S, so S is only replaced through SaveSettings, which also persists
        /// it; the return value is the guess report.
        /// </summary>
        public string AutoLayers()
        {
            LayerGuess.Guess g;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                g = LayerGuess.Run(Db, tr, S);
                tr.Commit();
            }
            var s = S.Clone();
            LayerGuess.Apply(g, s);
            s.CustomRules = null;          // 老格式，不再写
            SaveSettings(s);
            return g.Report;
        }

        /// <summary>打开图时：标注、编号、管都已识别到 → 不猜；
        /// 有自定义规则且已识别到任一类 → 不覆盖；否则自动猜一次图层。</summary>
        public string AutoLayersIfEmpty()
        {
            // Uses the current rules to test whether anything is recognised, without storing the
            // result in W. For example, with 5 labels, 3 names and 0 pipes, guessing is skipped if
            // custom rules exist and runs otherwise.
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var w = World.Collect(Db, tr, S);
                tr.Commit();
                if (w.Labels.Count > 0 && w.Names.Count > 0 && w.Pipes.Count > 0) return null;
                if (S.HasCustomRules && (w.Labels.Count > 0 || w.Names.Count > 0 || w.Pipes.Count > 0)) return null;
            }
            return AutoLayers();
        }

        /// <summary>
        /// The scanner runs on freshly collected data inside one transaction; Refresh runs after
        /// the commit so the model reflects what the scanner wrote.
        /// </summary>
        public Scanner.Result Scan(HashSet<ObjectId> scope)
        {
            Scanner.Result res;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                W = World.Collect(Db, tr, S);
                Meta = Nod.LoadMeta(tr, Db);
                res = Scanner.Run(Db, tr, W, Meta, S, scope);
                tr.Commit();
            }
            Refresh(true);
            return res;
        }

        /// <summary>
        /// The sheet is read before the transaction opens; Rows in the result is the total row
        /// count of the sheet, not the number of matched rows.
        /// </summary>
        public (int Matched, List<string> Missing, int Rows) LoadExcel(string path)
        {
            var sheet = ExcelIO.Load(path);
            (int, List<string>) r;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                W = World.Collect(Db, tr, S);
                Meta = Nod.LoadMeta(tr, Db);
                r = ExcelIO.Match(sheet, W.Names, Meta);
                // Metadata is written back for every name found in the drawing, so matched Excel
                // values end up in the drawing.
                foreach (var n in W.Names) Nod.SaveMeta(tr, Db, Meta[n.Hid]);
                // Same key that XlPath reads.
                Nod.SetString(tr, Db, "XLPATH", path);
                tr.Commit();
            }
            Refresh(true);
            return (r.Item1, r.Item2, sheet.Rows.Count);
        }

        /// <summary>某图元命中的户号（编号、户界限、化粪池、井、管、标注都算）。</summary>
        public string HouseholdOf(ObjectId id)
        {
            // A name returns its own id; tagged objects return their tag's household. An untagged
            // polygon falls back to the name whose House is that polygon. Ids not found in W.ById
            // give null.
            if (W == null) Refresh(false);
            object o;
            if (!W.ById.TryGetValue(id, out o)) return null;
            switch (o)
            {
                case NameG n: return n.Hid;
                case LabelG lab: return lab.Tag?.Hh;
                case PipeG p: return p.Tag?.Hh;
                case WellG w: return w.Tag?.Hh;
                case PolyG pg:
                    if (pg.Tag?.Hh != null) return pg.Tag.Hh;
                    var nm = W.Names.FirstOrDefault(n => n.House == pg);
                    return nm?.Hid;
            }
            return null;
        }

        /// <summary>把选中对象登记到户。同时维护层次一致性：
        /// 一段管加到户 X → 与它相连的无标注的管也加入 X；
        /// 一根标注带动自己的管；化粪池/井各管各的。返回登记的图元数。</summary>
        public int Assign(IEnumerable<ObjectId> ids, string hh, bool toggle, bool removeOnly = false)
        {
            // changed is seeded with hh so the target household also loses Confirmed status, not
            // only the households that give up members.
            if (W == null) Refresh(false);
            int n = 0; var changed = new HashSet<string> { hh };
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // Records each previous owner in changed, then clears the tag or writes a locked
                // one. n counts every SetTag call, so one pipe with two labels counts 3, plus
                // every connected pipe reached.
                void SetTag(ObjectId id, Role role, int dn, string to)
                {
                    var ent = XD.OpenW(tr, id);
                    var was = XD.Get(ent)?.Hh; if (!string.IsNullOrEmpty(was)) changed.Add(was);
                    if (to == null) XD.Clear(ent);
                    else XD.Set(ent, new Tag { Hh = to, Role = role, Locked = true, Dn = dn });
                    n++;
                }
                // The pipe and its own labels move together. When adding, a breadth-first walk
                // over Adj also claims neighbours. A neighbour with labels is neither claimed nor
                // walked through, and a pipe locked to another household that still has a name
                // stops the spread. Each claimed pipe gets the starting pipe's Dn.
                void AddPipe(PipeG p, string to)
                {
                    int dn = p.Dn;
                    SetTag(p.Id, Role.Pipe, dn, to);
                    foreach (var lb in p.Labs) SetTag(lb.Id, Role.Label, lb.Dn, to);  // 该管的标注一起进户
                    // Removal clears only this pipe and its labels; connected pipes keep their
                    // tags.
                    if (to == null) return;
                    var q = new Queue<PipeG>(); var seen = new HashSet<PipeG> { p };
                    q.Enqueue(p);
                    while (q.Count > 0)
                        foreach (var a in q.Dequeue().Adj)
                        {
                            if (seen.Contains(a) || a.Labs.Count > 0) continue;
                            if (a.Tag != null && a.Tag.Locked && a.Tag.Hh != null && a.Tag.Hh != to && W.NameByHid.ContainsKey(a.Tag.Hh)) continue;
                            seen.Add(a); q.Enqueue(a); SetTag(a.Id, Role.Pipe, dn, to);
                        }
                }
                XD.EnsureApp(Db, tr);
                foreach (var id in ids)
                {
                    // Ids that were not collected are skipped silently.
                    if (!W.ById.TryGetValue(id, out var o)) continue;
                    var cur = (o as LabelG)?.Tag?.Hh ?? (o as PipeG)?.Tag?.Hh ?? (o as WellG)?.Tag?.Hh ?? (o as PolyG)?.Tag?.Hh;
                    string to;
                    // removeOnly clears only objects currently in hh. Otherwise toggle flips
                    // membership: with hh "A", an object in "A" is cleared, and an object in "B"
                    // moves to "A".
                    if (removeOnly)
                    {
                        if (cur != hh) continue;
                        to = null;
                    }
                    else to = toggle && cur == hh ? null : hh;
                    switch (o)
                    {
                        case LabelG lab:
                            // A label attached to a pipe brings its whole pipe into the household,
                            // not just the label.
                            if (lab.Pipe != null) AddPipe(lab.Pipe, to);
                            else SetTag(lab.Id, Role.Label, lab.Dn, to);
                            break;
                        case PipeG p: AddPipe(p, to); break;
                        case WellG w: SetTag(w.Id, Role.Well, 0, to); break;
                        // The polygon's role depends on whether it is in W.Septics.
                        case PolyG s: SetTag(s.Id, W.Septics.Contains(s) ? Role.Septic : Role.House, 0, to); break;
                    }
                }
                // 改动一户的构件 → 该户及失去构件的户回到“推断”（状态冲掉，已确认不算数）
                foreach (var c in changed)
                    if (Meta.TryGetValue(c, out var hm) && hm.Status == HhStatus.Confirmed)
                    { hm.Status = HhStatus.Suggested; Nod.SaveMeta(tr, Db, hm); }
                // Status resets and tag writes commit together, before Refresh rebuilds the model.
                tr.Commit();
            }
            Refresh(true);
            return n;
        }

        /// <summary>
        /// Sets Locked on existing, unlocked tags of all members; untagged entities stay untagged.
        /// </summary>
        void LockMembers(Transaction tr, Hh h)
        {
            foreach (var id in h.Labels.Select(x => x.Id).Concat(h.Pipes.Select(x => x.Id)).Concat(h.Septics.Select(x => x.Id)).Concat(h.Houses.Select(x => x.Id)).Concat(h.Wells.Select(x => x.Id)))
            {
                var ent = XD.OpenW(tr, id);
                var t = XD.Get(ent);
                if (t != null && !t.Locked) { t.Locked = true; XD.Set(ent, t); }
            }
        }

        /// <summary>
        /// An explicit decision wins. Otherwise, when Excel data exists and either total differs by
        /// more than ExcelTol, the decision becomes "图" unless it is already "表". Example: S110
        /// 52.3, Xl110 50, tolerance 0.5 gives a difference of 2.3, so "图". Unknown households are
        /// ignored.
        /// </summary>
        public void Confirm(string hh, string decision = null)
        {
            var h = M.Of(hh);
            if (h == null) return;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                LockMembers(tr, h);
                var m = h.M;
                m.Status = HhStatus.Confirmed;
                if (decision != null) m.Decision = decision;
                else if (m.Decision != "表" && m.HasXl &&
                         (Math.Abs(h.S110 - m.Xl110) > S.ExcelTol || Math.Abs(h.S160 - m.Xl160) > S.ExcelTol))
                    m.Decision = "图";
                Nod.SaveMeta(tr, Db, m);
                tr.Commit();
            }
            Refresh(true);
        }

        public void SetPending(string hh, string note)
        {
            var h = M.Of(hh);
            if (h == null) return;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                h.M.Status = HhStatus.Pending;
                // A null note is stored as an empty string.
                h.M.Note = note ?? "";
                Nod.SaveMeta(tr, Db, h.M);
                tr.Commit();
            }
            Refresh(true);
        }

        /// <summary>按 Excel 数据校正一户的 DN110/DN160 管长。
        /// <paramref name="pickLabel"/>：同一管径有多个标注时由调用方选（返回 null 跳过）。
        /// 全部改完 → 判表、已确认；还有跳过项 → 保持未确认。</summary>
        public List<string> UseExcel(string hh, Func<int, List<LabelG>, LabelG> pickLabel)
        {
            var msgs = new List<string>();
            var h = M.Of(hh);
            if (h == null || !h.M.HasXl) { msgs.Add("本户没有对应的 Excel 数据"); return msgs; }
            Hh c;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                XD.EnsureApp(Db, tr);
                foreach (int dn in new[] { 110, 160 })
                {
                    // bias is the Excel length minus the drawn sum; when it is within tolerance,
                    // that diameter is left alone.
                    double xl = dn == 110 ? h.M.Xl110 : h.M.Xl160, sc = dn == 110 ? h.S110 : h.S160;
                    double bias = xl - sc;
                    if (Math.Abs(bias) <= S.ExcelTol) continue;
                    var opt = h.Labels.Where(l => l.Dn == dn).ToList();
                    if (opt.Count == 0)
                    {
                        if (xl <= 0) continue;    // 无标注且 Excel 无长度：不补建
                        // The height is taken from the sorted heights of all labels at index
                        // Count/2, or 1.5 when the drawing has no labels.
                        double ht = W.Labels.Count > 0 ? W.Labels.Select(l => l.Height).OrderBy(x => x).ElementAt(W.Labels.Count / 2) : 1.5;
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
                        // Placed 2 units right of the household's name point, 2.5 below for DN110
                        // and 5 below for DN160, so the two new labels don't overlap.
                        var dt = new DBText { Position = new Point3d(h.N.P.X + 2, h.N.P.Y - (dn == 110 ? 2.5 : 5), 0), Height = ht, TextString = $"DN{dn}-{World.Fmt(xl)}" };
                        // Uses the first layer from the effective label rule, or "0" when it has
                        // none.
                        dt.Layer = RuleSet.Effective(S)[FieldKind.Label].Layers.FirstOrDefault() ?? "0";
                        ms.AppendEntity(dt); tr.AddNewlyCreatedDBObject(dt, true);
                        XD.Set(dt, new Tag { Hh = hh, Role = Role.Label, Locked = true, Dn = dn });
                        msgs.Add($"新建标注 DN{dn}-{World.Fmt(xl)}（请移到对应管线旁）");
                        continue;
                    }
                    // A single label is picked automatically; otherwise the callback chooses, and
                    // a null callback or a null answer means skip.
                    var pick = opt.Count == 1 ? opt[0] : pickLabel?.Invoke(dn, opt);
                    if (pick == null) { msgs.Add($"DN{dn} 有 {opt.Count} 个标注，未选择要调整的标注，跳过"); continue; }
                    // Shifts only the chosen label by the whole bias. Example: Xl110 48.0, S110
                    // 45.5 gives bias 2.5, so a label with L 20 becomes 22.5.
                    double len = Math.Round(pick.L + bias, 2);
                    if (len <= 0) { msgs.Add($"DN{dn} 调整后长度 ≤0，跳过"); continue; }
                    var ent = XD.OpenW(tr, pick.Id);
                    string old = pick.Text, txt = $"DN{dn}-{World.Fmt(len)}";
                    if (ent is DBText t) t.TextString = txt;
                    else if (ent is MText mt) mt.Contents = txt;
                    msgs.Add(old + " → " + txt);
                }
                // Skips are detected by the "跳过" text that every skip message contains; the
                // message for a newly created label does not contain it.
                bool skipped = msgs.Any(l => l.Contains("跳过"));
                h.M.Decision = skipped ? "" : "表";
                h.M.Status = skipped ? HhStatus.Suggested : HhStatus.Confirmed;
                if (skipped) msgs.Add("未全部改完，本户保持未确认");
                // The full message list is kept as the household's note.
                h.M.Note = string.Join("；", msgs);
                Nod.SaveMeta(tr, Db, h.M);
                tr.Commit();
            }
            // Refresh first so the rebuilt household includes any new labels; its members are
            // locked only if it ended up Confirmed, then the model is refreshed again.
            Refresh(true);
            c = M.Of(hh);
            if (c != null && c.M.Status == HhStatus.Confirmed)
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    LockMembers(tr, c);
                    tr.Commit();
                }
            }
            Refresh(true);
            return msgs;
        }

        // ---------- split marks ----------

        public List<Splitter.Plan> PlanSplits(ICollection<PipeG> only = null)
        {
            // Splitter.MakePlans runs on the current W, M and S; when only is given, it is passed
            // through to limit the plans to those pipes.
            if (W == null || M == null) Refresh(false);
            return Splitter.MakePlans(W, M, S, only);
        }

        public int DoSplits(List<Splitter.Plan> plans)
        {
            int n;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // Returns the count reported by Splitter.Execute, committed before the refresh.
                n = Splitter.Execute(Db, tr, plans);
                tr.Commit();
            }
            Refresh(true);
            return n;
        }

        // ---------- navigation ----------

        public Hh Next(bool problemsOnly = true)
        {
            var list = M.Ordered;
            if (list.Count == 0) return null;
            // When Current is null or not found, start is -1, so the search begins at index 0.
            int start = Current == null ? -1 : list.FindIndex(h => h.Id == Current);
            for (int pass = 0; pass < 2; pass++)   // 先找有问题的，没有再找任一未确认的
            {
                // Walks the list cyclically starting after the current household and ends on the
                // current one. With 5 households and the current one at index 3, the order is 4,
                // 0, 1, 2, 3.
                for (int k = 1; k <= list.Count; k++)
                {
                    var h = list[(start + k + list.Count) % list.Count];
                    if (h.M.Status == HhStatus.Confirmed) continue;   // 跳过已确认的
                    // In the first pass, with problemsOnly set, only Bad households are returned;
                    // the second pass accepts any unconfirmed one. When all households are
                    // confirmed, the result is null.
                    if (pass != 0 || !problemsOnly || h.Bad) return h;
                }
            }
            return null;
        }

        /// <summary>
        /// Raises Changed without a Refresh; only the focus and the view change.
        /// </summary>
        public void SetCurrent(string hh, bool zoom = true)
        {
            Current = hh;
            if (zoom) ZoomTo(hh);
            Changed?.Invoke(this);
        }

        /// <summary>把窗口缩放到该户的范围。只改窗口，不改图面。</summary>
        public void ZoomTo(string hh)
        {
            var h = M?.Of(hh);
            if (h == null) return;
            // Bounds cover the name point, segment, house and septic vertices, and label centres.
            var pts = new List<Point2d> { h.N.P };
            foreach (var s in h.Segs) pts.AddRange(s.P);
            foreach (var o in h.Houses) pts.AddRange(o.P);
            foreach (var o in h.Septics) pts.AddRange(o.P);
            foreach (var lb in h.Labels) pts.Add(lb.C);
            var (min, max) = Geo.Bounds(pts);
            // Each side is at least 20 units and enlarged by 1.6 for margin. Example: a 10 by 40
            // extent gives 32 by 64.
            double w = Math.Max(max.X - min.X, 20) * 1.6, ht = Math.Max(max.Y - min.Y, 20) * 1.6;
            var center = new Point3d((min.X + max.X) / 2, (min.Y + max.Y) / 2, 0);
            try
            {
                using var view = Ed.GetCurrentView();
                // This matrix maps view (display) coordinates to world coordinates; its inverse
                // turns the world centre into the view centre point.
                var m = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                      * Matrix3d.Displacement(view.Target - Point3d.Origin)
                      * Matrix3d.PlaneToWorld(view.ViewDirection);
                var c = center.TransformBy(m.Inverse());
                view.CenterPoint = new Point2d(c.X, c.Y);
                // Keeps the window's aspect ratio: the side that is relatively larger sets the
                // size, and the other side is derived from the ratio.
                double wd = view.Width / view.Height;
                if (w / ht > wd) { view.Width = w; view.Height = w / wd; }
                else { view.Height = ht; view.Width = ht * wd; }
                Ed.SetCurrentView(view);
            }
            catch { }
        }
    }
}
