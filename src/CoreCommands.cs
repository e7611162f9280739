/*
 * Registers the plugin's AutoCAD commands. Each one checks Guard.Ok, asks for input on the command
 * line (or through host-supplied dialogs), and hands the work to the Session of the active
 * document. The Session's model (S.M) holds households, labels and pipes. Commands that read it
 * first rebuild it with Refresh when it is missing. Scan, Brush, Confirm, UseExcel, SetPending and
 * DoSplits change that state. Later commands such as Summary, Next and Generate read the result.
 * Output, ExcelIO and Splitter turn the model into files or geometry edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace JieHu
{
    /// <summary>
    /// Holds no instance state of its own: everything lives in the static hooks below or in the
    /// per-document Session, so AutoCAD may create a new instance for each command.
    /// </summary>
    public class CoreCommands
    {
        // 文件对话框由启动程序提供（弹出后会把 CAD 窗口遮住）
        public static Func<string, string, bool, string, string> FileDialog;
        // 划线时预览「将在这些点打断」，返回用完即弃的预览对象
        public static Func<List<Point2d>, IDisposable> Preview;

        /// <summary>
        /// Read again on every access, so each command acts on whichever drawing is active when it
        /// runs, not the one active when the plugin loaded.
        /// </summary>
        static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }
        static Editor Ed { get { return Doc.Editor; } }
        /// <summary>
        /// Session.Of is called on every access. Code that needs the same session across prompts
        /// stores it in a local first.
        /// </summary>
        static Session S { get { return Session.Of(Doc); } }

        /// <summary>
        /// Returns the chosen path, or null when the prompt is cancelled. The host dialog is used
        /// only when a FileDialog hook is set and Plugin.HasUi is true. Otherwise the path is typed
        /// on the command line.
        /// </summary>
        static string AskPath(string title, string filter, bool save, string def)
        {
            // Arguments are passed in the order title, filter, save flag, default path. Whatever
            // the hook returns goes back unchanged, with no trimming.
            if (FileDialog != null && Plugin.HasUi) return FileDialog(title, filter, save, def);
            var po = new PromptStringOptions("\n" + title + (def != null ? " <" + def + ">" : "")) { AllowSpaces = true };
            var r = Ed.GetString(po);
            if (r.Status != PromptStatus.OK) return null;
            // Surrounding spaces and then double quotes are removed, so a pasted "a.xlsx" with
            // quotes becomes a.xlsx.
            var p = r.StringResult.Trim().Trim('"');
            // Empty input after trimming means the user pressed Enter to accept the default. If no
            // default was given, this returns null, which callers treat as cancel.
            return p == "" ? def : p;
        }

        /// <summary>
        /// Only prints the command list; it needs no Guard check and touches no session state.
        /// </summary>
        [CommandMethod("HGHELP")]
        public void Help()
        {
            Ed.WriteMessage(
@"
户管通 命令（都以 HG 开头，记住 HG 打开面板即可）：
  HG       打开面板（推荐从面板操作，鼠标停在按钮上有说明）
  HGS      识别 / 重新推算（全图或框选；已确认、人工改过的不动）
  HGI      导入 Excel 接户资料
  HGB      关联刷：单击归入/再点移出，Shift+单击移出，F 划线归入，E 划线移出，S 换户，C 确认
  HGN      下一个问题户
  HGK      确认当前户（以图为准）并跳下一户
  HGX      以表为准：把本户标注改成 Excel 数值（Excel→CAD）
  HGD      打断管线（A 全部跨户管线 / P 点选一条）
  HGT      标记待查
  HGE      导出统计 Excel（含“同步后原表”：CAD→Excel）
  HGV      着色开关 / 按户、按状态切换
  HGRULE   ① 定义识别规则：按样例拾取六类对象、看命中数、保存方案（HGSET 同）
  HGAUTO   按图纸内容自动判断图层（换新图纸时用）
  HGW      生成成果：工程汇总.xlsx + 每户签证单（附件为矢量简图）
  HGSTAT   命令行显示统计
  HGLOGIN  账号与授权：登录土木9527账号 / 查看到期日 / 退出登录（换电脑前先退出）");
        }

        [CommandMethod("HGS")]
        public void Scan()
        {
            if (!Guard.Ok()) return;
            // Enter (PromptStatus.None) is accepted along with a typed keyword. Only the result W
            // leads to a window selection; anything else scans the whole drawing.
            var o = new PromptKeywordOptions("\n识别范围 [全图(A)/框选(W)]", "A W") { AllowNone = true };
            o.Keywords.Default = "A";
            var r = Ed.GetKeywords(o);
            if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None) return;
            HashSet<ObjectId> subset = null;
            if (r.StringResult == "W")
            {
                var ss = Ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n框选要识别的范围：" });
                if (ss.Status != PromptStatus.OK) return;
                // A null subset means the whole drawing; a set limits the scan to the selected
                // objects.
                subset = new HashSet<ObjectId>(ss.Value.GetObjectIds());
            }
            // 图层一个都对不上时自动判断，而不是默默识别出 0 户
            var guessed = S.AutoLayersIfEmpty();
            if (guessed != null)
                Ed.WriteMessage("\n按当前图层设置在本图上找不到管线/标注/户名，已自动判断图层：\n" + guessed
                    + "\n（不对可点「识别规则…」按样例修正，或执行 HGAUTO 重新判断）");
            var res = S.Scan(subset);
            // ByExcel counts labels whose owner was fixed by the Excel totals, so it is only
            // non-zero after HGI has loaded a table.
            Ed.WriteMessage($"\n识别完成：户 {res.Households}，标注 {res.LabelsAssigned}/{res.Labels} 已归户（其中 Excel 合计约束确定 {res.ByExcel} 个），"
                + $"管线 {res.PipesAssigned}/{res.Pipes}，化粪池 {res.Septics}，井 {res.Wells}。");
            Summary();
        }

        /// <summary>
        /// Prints totals from the current model without refreshing it, so callers must run Scan or
        /// Refresh first.
        /// </summary>
        void Summary()
        {
            var m = S.M;
            int done = m.H.Values.Count(h => h.M.Status == HhStatus.Confirmed);
            // Confirmed households are left out of the problem count, so done and bad never count
            // the same household.
            int bad = m.H.Values.Count(h => h.Bad && h.M.Status != HhStatus.Confirmed);
            // Matches only when both DN110 and DN160 totals are within ExcelTol. For example, with
            // a tolerance of 0.5, drawing 12.3 against table 12.0 passes, but 12.6 fails.
            // Households without Excel data never count here.
            int ok = m.H.Values.Count(h => h.M.HasXl
                && Math.Abs(h.S110 - h.M.Xl110) <= S.S.ExcelTol && Math.Abs(h.S160 - h.M.Xl160) <= S.S.ExcelTol);
            Ed.WriteMessage($"\n共 {m.H.Count} 户：已确认 {done}，有问题 {bad}，与 Excel 完全一致 {ok}；"
                + $"未归户标注 {m.Unassigned.Count}，未配管线标注 {m.Orphans.Count}，格式不规范标注 {m.BadLabels.Count}，管线缺口 {m.Gaps.Count}。");
        }

        [CommandMethod("HGAUTO")]
        public void AutoLayers()
        {
            if (!Guard.Ok()) return;
            Ed.WriteMessage("\n自动判断图层：\n" + S.AutoLayers() + "\n已保存到设置。执行 HGS 重新识别。");
        }

        // 诊断：说明为什么这一户归成现在这样（HGWHY 输入户名或其中的数字）
        [CommandMethod("HGWHY")]
        public void Why()
        {
            // Pipes are identified by their entity handle; a missing pipe prints 无.
            string Pn(PipeG p) => p != null ? p.Id.Handle.ToString() : "无";
            if (!Guard.Ok()) return;
            var r = Ed.GetString(new PromptStringOptions("\n户名：") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK) return;
            // The model is built only if it is absent; an existing one is used as is.
            var s = S; if (s.M == null) s.Refresh();
            var key = r.StringResult.Trim();
            // An exact name match is tried first. If none matches, the key is compared with the
            // name after all non-digits are removed, so typing 12 finds A-12号. When several names
            // share those digits, the first one in dictionary order is used.
            var h = s.M.H.Values.FirstOrDefault(x => x.Name == key)
                 ?? s.M.H.Values.FirstOrDefault(x => System.Text.RegularExpressions.Regex.Replace(x.Name, @"\D", "") == key);
            if (h == null) { Ed.WriteMessage("\n没有这个户名。"); return; }
            var sb = new System.Text.StringBuilder();
            sb.Append("\n===== " + h.Name + "  图 " + h.F110 + " | " + h.F160 + "  表 "
                + (h.M.HasXl ? $"{h.M.Xl110}/{h.M.Xl160}" : "无") + "  问题：" + string.Join("；", h.Problems));
            foreach (var l in h.Labels)
            {
                // Scores every household name against the label's position and keeps the three
                // lowest, lowest first. This shows which names were nearest candidates when the
                // label was assigned.
                var top3 = s.W.Names.Select(n => (n, sc: World.Score(n, l.C))).OrderBy(x => x.sc).Take(3);
                sb.Append($"\n标注 {l.Text} 色{l.Ci} → 管线 {Pn(l.Pipe)}(色{l.Pipe?.Ci}) 拓扑户 {l.Pipe?.TopoHh?.Text ?? "无"}；距离分："
                    + string.Join("，", top3.Select(x => $"{x.n.Text} {x.sc:0.0}")));
            }
            // For each label on the pipe, HouseholdOf gives the owning household id. The model's
            // name is shown when it resolves; otherwise the raw id is shown.
            foreach (var p in h.Pipes)
                sb.Append($"\n管线 {Pn(p)} 色{p.Ci} DN{p.Dn} 长{p.Len:0.0} 顶点{p.P.Count} 标注[{string.Join("，", p.Labs.Select(l => l.Text + "→" + (s.HouseholdOf(l.Id) is var hh && hh != null ? s.M.Of(hh)?.Name ?? hh : "无")))}] 拓扑户 {p.TopoHh?.Text ?? "无"} 相连[{string.Join(",", p.Adj.Select(Pn))}]");
            foreach (var w in h.Wells)
                sb.Append($"\n井 {w.Id.Handle} ({w.P.X:0.0},{w.P.Y:0.0})");
            Ed.WriteMessage(sb.ToString());
        }

        [CommandMethod("HGSTAT")]
        public void Stat()
        {
            if (!Guard.Ok()) return;
            // Refreshes with notify so any panel showing the model is updated before the totals
            // are printed.
            S.Refresh(notify: true);
            Summary();
        }

        [CommandMethod("HGI")]
        public void ImportExcel()
        {
            if (!Guard.Ok()) return;
            // The previously loaded Excel path is offered as the default.
            var p = AskPath("选择接户资料 Excel", "Excel 文件|*.xls;*.xlsx", false, S.XlPath);
            if (string.IsNullOrEmpty(p)) return;
            try
            {
                var res = S.LoadExcel(p);
                Ed.WriteMessage($"\n已导入 {System.IO.Path.GetFileName(p)}：{res.Rows} 行，图上匹配 {res.Matched} 户。");
                if (res.Missing.Count > 0)
                    Ed.WriteMessage($"\n表中有、图上没找到的户名（{res.Missing.Count}）：{string.Join("、", res.Missing.Take(30))}");
                Ed.WriteMessage("\n提示：导入后执行 HGS 重新推算，会用 Excel 合计约束提高自动归属准确率。");
            }
            catch (Exception ex) { Ed.WriteMessage("\n导入失败：" + ex.Message); }
        }

        [CommandMethod("HGW")]
        public void Generate()
        {
            if (!Guard.Ok()) return;
            // Unlike HGS, this does not rescan an existing model, so output reflects the last scan
            // and any manual edits.
            var s = S; if (s.M == null) s.Refresh(notify: false);
            var ko = new PromptKeywordOptions("\n生成 [全部(A)/只出汇总表(Q)/只出签证单(W)]", "A Q W") { AllowNone = true };
            ko.Keywords.Default = "A";
            var kr = Ed.GetKeywords(ko);
            if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) return;
            // A null keyword result (Enter with no keyword) falls back to A, the full output.
            var mode = kr.StringResult ?? "A";
            int nConf = s.M.H.Values.Count(h => h.M.Status == HhStatus.Confirmed);
            var ao = new PromptKeywordOptions($"\n哪些户 [已确认({nConf}户)(C)/全部户({s.M.H.Count}户)(L)/当前户(D)]", "C L D") { AllowNone = true };
            // Defaults to confirmed households when there are any, else to all households, so
            // pressing Enter never picks an empty set when the drawing has households.
            ao.Keywords.Default = nConf > 0 ? "C" : "L";
            var ar = Ed.GetKeywords(ao);
            if (ar.Status != PromptStatus.OK && ar.Status != PromptStatus.None) return;
            var which = ar.StringResult ?? ao.Keywords.Default;
            IEnumerable<Hh> targets;
            // Targets follow the model's Ordered sequence, so output order matches that order,
            // whatever the filter.
            if (which == "C") targets = s.M.Ordered.Where(h => h.M.Status == HhStatus.Confirmed);
            else if (which == "D") targets = s.M.Ordered.Where(h => h.Id == s.Current);
            else targets = s.M.Ordered;
            // The message assumes the empty case is either "no current household" (D) or "no
            // confirmed households" (C). With L, it only appears when the model has no households
            // at all.
            if (!targets.Any()) { Ed.WriteMessage(which == "D" ? "\n没有当前户：先在面板列表中选中一户。" : "\n没有已确认的户：先逐户确认，或选「全部户」。"); return; }

            // For an unsaved drawing with no folder, GetDirectoryName gives null, so the default
            // falls back to a relative path.
            var def = System.IO.Path.GetDirectoryName(Doc.Name) ?? "";
            def = System.IO.Path.Combine(def, "户管通成果", Output.SummaryName);
            var path = AskPath("选择成果保存位置（工程汇总.xlsx 所在文件夹）", "Excel 文件|*.xlsx", true, def);
            if (string.IsNullOrEmpty(path)) return;
            var dir = System.IO.Path.GetDirectoryName(path);
            // Mode Q always writes a fresh summary and W never does. Only A can switch, at the
            // prompt below.
            var forceNew = mode != "W";
            var withDocs = mode != "Q";
            // 文件夹里已有工程汇总（很可能被人工改过）：让用户选择按哪边生成签证单
            if (mode == "A" && System.IO.File.Exists(System.IO.Path.Combine(dir, Output.SummaryName)))
            {
                var kk = new PromptKeywordOptions("\n该文件夹已有工程汇总.xlsx（可能有人工修改）[按图重新生成并覆盖(Y)/保留表格，按表生成签证单(N)]", "Y N") { AllowNone = true };
                kk.Keywords.Default = "N";
                var kr2 = Ed.GetKeywords(kk);
                if (kr2.Status != PromptStatus.OK && kr2.Status != PromptStatus.None) return;
                if ((kr2.StringResult ?? "N") == "N") forceNew = false;
            }
            try
            {
                // Progress lines from Output are written straight to the command line as they
                // arrive.
                var res = Output.Run(s, targets, dir, forceNew, withDocs, m => Ed.WriteMessage("\n" + m));
                if (res.Warnings.Count > 0)
                {
                    Ed.WriteMessage($"\n需要注意 {res.Warnings.Count} 条（详见工程汇总“备注”列）：");
                    // At most eight warnings are printed; the rest are only in the summary's notes
                    // column.
                    foreach (var w in res.Warnings.Take(8)) Ed.WriteMessage("\n  · " + w);
                    if (res.Warnings.Count > 8) Ed.WriteMessage("\n  ……");
                }
                // Opens the output folder only when a UI is present. Any failure to launch the
                // file explorer is ignored, because the files have already been written.
                if (Plugin.HasUi) try { System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
            }
            catch (System.IO.IOException ex) { Ed.WriteMessage("\n文件被占用或无法写入（请先关闭已打开的 Excel/Word）：" + ex.Message); }
            catch (Exception ex) { Ed.WriteMessage("\n生成失败：" + ex.Message); }
        }

        [CommandMethod("HGE")]
        public void Export()
        {
            if (!Guard.Ok()) return;
            // The default export file sits beside the drawing, named after it with the 接户统计
            // suffix.
            var def = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Doc.Name) ?? "",
                System.IO.Path.GetFileNameWithoutExtension(Doc.Name) + "_接户统计.xlsx");
            var p = AskPath("导出统计到", "Excel 文件|*.xlsx", true, def);
            if (string.IsNullOrEmpty(p)) return;
            // Refreshed after the path prompt, so a cancelled prompt leaves the model untouched.
            S.Refresh(notify: true);
            try { ExcelIO.Export(S.M, p, S.XlPath, S.S); Ed.WriteMessage("\n已导出：" + p); }
            catch (Exception ex) { Ed.WriteMessage("\n导出失败：" + ex.Message); }
        }

        // 选一个户：点户名、房屋或已归属的管线/标注；直接回车沿用当前户
        string PickHousehold(string msg)
        {
            var s = S;
            var cur = s.M?.Of(s.Current);
            var o = new PromptEntityOptions(msg + (cur != null ? " <当前：" + cur.Name + ">" : "") + "：") { AllowNone = true };
            var r = Ed.GetEntity(o);
            if (r.Status == PromptStatus.None) return cur?.Id;
            if (r.Status != PromptStatus.OK) return null;
            var hh = s.HouseholdOf(r.ObjectId);
            if (hh == null) Ed.WriteMessage("\n这个对象还不属于任何户。请点户名、房屋，或已归属的管线/标注。");
            return hh;
        }

        // ===================== 核心动作：关联刷 =====================

        [CommandMethod("HGB")]
        public void Brush()
        {
            if (!Guard.Ok()) return;
            var s = S;
            if (s.M == null) s.Refresh();
            var cur = PickHousehold("\n点选目标户（户名/房屋/已归属的管线或标注）");
            if (cur == null) return;
            // The second argument is false here and in every other brush step. HGN calls
            // SetCurrent with only the id.
            s.SetCurrent(cur, false);
            Ed.WriteMessage("\n" + Hints.BrushGuide);

            while (true)
            {
                // Looked up again on each pass, so totals in the prompt reflect the last
                // assignment. The loop ends if the household has gone from the model.
                var h = s.M.Of(cur);
                if (h == null) break;
                string mid = "图 " + World.Fmt(h.S110) + "/" + World.Fmt(h.S160) + (h.M.HasXl ? "  表 " + World.Fmt(h.M.Xl110) + "/" + World.Fmt(h.M.Xl160) : "");
                var o = new PromptEntityOptions("\n【" + h.Name + "】" + mid + "　单击归入/移出，Shift+单击移出" +
                    " [划线归入F/划线移出E/换户S/确认C] <回车结束>：") { AllowNone = true, AppendKeywordsToMessage = false };
                o.Keywords.Add("F"); o.Keywords.Add("E"); o.Keywords.Add("S"); o.Keywords.Add("C");
                var r = Ed.GetEntity(o);
                if (r.Status == PromptStatus.Keyword)
                {
                    if (r.StringResult == "S")
                    {
                        var nh = PickHousehold("\n点选新的目标户");
                        // If no new household is picked, brushing continues on the current one.
                        if (nh == null) continue;
                        cur = nh; s.SetCurrent(cur, false); continue;
                    }
                    // Confirming ends the brush session rather than moving on to another
                    // household.
                    if (r.StringResult == "C") { s.Confirm(cur); Ed.WriteMessage("\n已确认 " + h.Name + "。"); break; }
                    if (r.StringResult == "F" || r.StringResult == "E")
                    {
                        bool rem = r.StringResult == "E";
                        // A failed or cancelled point pick drops back to the main prompt instead
                        // of ending the brush.
                        var pr0 = Ed.GetPoint(rem ? "\n划线起点（线穿过的全部移出）：" : "\n划线起点（线穿过的全部归入）：");
                        if (pr0.Status != PromptStatus.OK) continue;
                        var po2 = new PromptPointOptions("\n划线终点：") { UseBasePoint = true, BasePoint = pr0.Value };
                        var pr = Ed.GetPoint(po2);
                        if (pr.Status != PromptStatus.OK) continue;
                        var fence = new Point3dCollection();
                        fence.Add(pr0.Value); fence.Add(pr.Value);
                        var sel = Ed.SelectFence(fence);
                        if (sel.Status != PromptStatus.OK) continue;
                        // The fence call passes toggle false, while a single click below passes
                        // toggle true when adding.
                        int n0 = s.Assign(sel.Value.GetObjectIds(), cur, toggle: false, removeOnly: rem);
                        // n0 is the number of objects Assign actually changed, not the number the
                        // fence crossed.
                        Ed.WriteMessage($"\n划线{(rem ? "移出" : "归入")} {n0} 个对象。");
                        continue;
                    }
                }
                if (r.Status != PromptStatus.OK) break;
                object found;
                // Clicking a household name switches the brush target to that household instead of
                // assigning the name.
                if (s.W.ById.TryGetValue(r.ObjectId, out found))
                {
                    var nm = found as NameG;
                    if (nm != null) { cur = nm.Hid; s.SetCurrent(cur, false); Ed.WriteMessage("\n切换到 " + nm.Text + "。"); continue; }
                }
                // The Shift key is read only when a UI is present; without one, every click
                // toggles.
                bool remove = Plugin.HasUi && (Control.ModifierKeys & Keys.Shift) != 0;
                // A plain click toggles, so clicking an object already in this household removes
                // it. Shift+click only removes.
                int n = s.Assign(new[] { r.ObjectId }, cur, toggle: !remove, removeOnly: remove);
                if (n == 0) Ed.WriteMessage(remove ? "\n这个对象不属于当前户，无需移出。" : "\n这个对象不符合识别规则（可在「识别规则…」里拾取它作为样例）。");
                else
                {
                    // Whether the toggle added or removed is found by checking the object's owner
                    // after Assign.
                    var now = s.HouseholdOf(r.ObjectId);
                    Ed.WriteMessage(now == cur ? $"\n已归入 {n} 个对象。" : $"\n已移出 {n} 个对象。");
                }
            }
        }

        [CommandMethod("HGN")]
        public void Next()
        {
            if (!Guard.Ok()) return;
            var s = S;
            if (s.M == null) s.Refresh();
            // Returns null when no household is left to visit, per the message below.
            var h = s.Next(true);
            if (h == null) { Ed.WriteMessage("\n没有未确认的户了。"); return; }
            s.SetCurrent(h.Id);
            Ed.WriteMessage("\n【" + h.Name + "】" + (h.Bad ? "问题：" + string.Join("；", h.Problems) : "无问题"));
            foreach (var hint in Hints.For(h)) Ed.WriteMessage("\n  → " + hint);
        }

        [CommandMethod("HGK")]
        public void Ok()
        {
            if (!Guard.Ok()) return;
            var s = S;
            if (s.M == null) s.Refresh();
            // With no current household, nothing is confirmed; the command only moves to the next
            // one.
            if (s.Current == null) { Next(); return; }
            var now = s.M.Of(s.Current);
            // The name is read before Confirm so the message still works if confirming changes the
            // model.
            var nm = now != null ? now.Name : null;
            s.Confirm(s.Current);
            Ed.WriteMessage("\n已确认 " + nm + "（以图为准）。");
            Next();
        }

        [CommandMethod("HGX")]
        public void UseXl()
        {
            if (!Guard.Ok()) return;
            var s = S;
            if (s.Current == null) { Ed.WriteMessage("\n请先选中一户。"); return; }
            // The callback runs for a DN size whose labels must be chosen among. It returns the
            // label to take the difference, or null when the pick is cancelled or hits an object
            // outside that list.
            var msgs = s.UseExcel(s.Current, (dn, labs) =>
            {
                Ed.WriteMessage($"\nDN{dn} 有 {labs.Count} 个标注：{string.Join("、", labs.Select(l => l.Text))}");
                var e = Ed.GetEntity($"\n点选要调整为表中数值的 DN{dn} 标注（差额加到它上面）：");
                if (e.Status != PromptStatus.OK) return null;
                return labs.FirstOrDefault(l => l.Id == e.ObjectId);
            });
            foreach (var x in msgs) Ed.WriteMessage("\n  " + x);
        }

        [CommandMethod("HGT")]
        public void Pending()
        {
            if (!Guard.Ok()) return;
            var s = S;
            if (s.Current == null) { Ed.WriteMessage("\n请先选中一户。"); return; }
            var r = Ed.GetString(new PromptStringOptions("\n待查说明：") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK) return;
            // The note is stored, then the command moves on to the next household just as HGK
            // does.
            s.SetPending(s.Current, r.StringResult);
            Next();
        }

        [CommandMethod("HGD")]
        public void Split()
        {
            if (!Guard.Ok()) return;
            // The model is refreshed, without notifying the panel, before split plans are made.
            var s = S; s.Refresh(notify: false);
            var ko = new PromptKeywordOptions("\n打断 [全部跨户管线(A)/点选一条(P)]", "A P") { AllowNone = true };
            ko.Keywords.Default = "A";
            var kr = Ed.GetKeywords(ko);
            if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) return;
            List<Splitter.Plan> plans;
            // Any result other than P plans splits for every pipe that crosses households.
            if (kr.StringResult == "P")
            {
                var sel = Ed.GetEntity("\n点选要打断的管线：");
                if (sel.Status != PromptStatus.OK) return;
                object found;
                PipeG only = null;
                if (s.W.ById.TryGetValue(sel.ObjectId, out found)) only = found as PipeG;
                // Only objects recognised as pipes in the last refresh can be split; other
                // entities are rejected here.
                if (only == null) { Ed.WriteMessage("\n这不是设置的管线图层上的线。"); return; }
                plans = s.PlanSplits(new[] { only });
                // 这条管线一户也没有（或首尾之间没有另一户的标注）时也要能打断
                if (plans.Count == 0)
                {
                    var pr = Ed.GetPoint("\n这条管线只属一户，点选打断位置：");
                    if (pr.Status != PromptStatus.OK) return;
                    // Builds a single cut at the picked point projected into plan (X and Y only).
                    // Null means the point is too close to an end of the pipe.
                    var pl = Splitter.ManualPlan(only, new Point2d(pr.Value.X, pr.Value.Y));
                    if (pl == null) { Ed.WriteMessage("\n打断点太靠近端点。"); return; }
                    plans = new List<Splitter.Plan> { pl };
                }
            }
            else plans = s.PlanSplits();
            if (plans.Count == 0) { Ed.WriteMessage("\n没有跨多户的管线，不需要打断。"); return; }
            foreach (var p in plans)
            {
                // Pieces that belong to no household are listed as 未归户.
                var names = p.PieceHh.Select(h => s.M.Of(h)?.Name ?? "未归户");
                Ed.WriteMessage($"\n  长 {p.Pipe.Len:0.0}m 的管线 → {string.Join(" | ", names)}（打断点：{string.Join("、", p.Why)}）");
            }
            // nCut is the total number of cut points across all plans; each cut adds a piece.
            int nCut = plans.Sum(p => p.Points.Count);
            bool go = true;
            if (Plugin.HasUi)
            {
                // A null hook or a null preview is allowed in a using statement. The preview is
                // disposed once the answer is in, before any geometry changes.
                using (Preview?.Invoke(plans.SelectMany(p => p.Points).ToList()))
                {
                    var ko2 = new PromptKeywordOptions($"\n共 {plans.Count} 条管线、{nCut} 个打断点（图上红圈）。执行打断？[是(Y)/否(N)]", "Y N") { AllowNone = true };
                    ko2.Keywords.Default = "Y";
                    var kr2 = Ed.GetKeywords(ko2);
                    // Enter or Y goes ahead. Without a UI, no question is asked and go stays true,
                    // so the splits run at once.
                    go = kr2.Status == PromptStatus.None || (kr2.Status == PromptStatus.OK && kr2.StringResult == "Y");
                }
            }
            if (!go) return;
            // Returns the number of new segments, which the message reports next to the pipe
            // count.
            int made = s.DoSplits(plans);
            Ed.WriteMessage($"\n已打断 {plans.Count} 条管线，新增 {made} 段，各段已归到对应户。可用 UNDO 撤销。");
        }
    }
}
