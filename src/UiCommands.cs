/*
 * Defines the HG, HGV and HGRULE commands, with HGSET as an alias for HGRULE. Init runs once per
 * AutoCAD session. It hooks Session.Changed and DocumentActivated so the panel and coloring follow
 * the active drawing. It also plugs a Windows Forms file dialog and Display.ShowMarks into
 * CoreCommands. The palette and panel are static and created on the first HG, so every open
 * drawing shares the same palette instance.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text;
using Autodesk.AutoCAD.Runtime; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface; using Autodesk.AutoCAD.Colors; using Autodesk.AutoCAD.Windows; using Autodesk.AutoCAD.Internal;
namespace JieHu
{
    /// <summary>
    /// 户管通主命令：HG 打开面板，HGV 着色开关，HGRULE 识别规则。
    /// </summary>
    public class UiCommands
    {
        /// <summary>
        /// Both stay null until the first HG. PaletteVisible and the `?.` calls in the event
        /// handlers rely on that.
        /// </summary>
        static PaletteSet _ps; static PanelControl _panel;

        /// <summary>当前的面板实例。</summary>
        public static PanelControl PanelInstance { get { return _panel; } }

        /// <summary>户管通面板所在的 PaletteSet。</summary>
        public static PaletteSet Palette { get { return _ps; } }

        /// <summary>面板当前是否可见。</summary>
        public static bool PaletteVisible { get { return _ps != null && _ps.Visible; } }

        static bool _init;
        public static void Init()
        {
            // Every command calls Init. Without this flag the handlers would be subscribed again
            // on each call and would fire several times for one change.
            if (_init) return; _init = true;
            // Changes from sessions of inactive documents are ignored. Exceptions are logged
            // instead of escaping from inside an AutoCAD event.
            Session.Changed += s => { try { if (s.Doc != Application.DocumentManager.MdiActiveDocument) return; _panel?.UpdateFrom(s); Display.Update(s); } catch (Exception ex) { Log.W("界面刷新出错：" + ex.Message); } };
            CoreCommands.FileDialog = (title, filter, save, def) =>
            {
                System.Windows.Forms.FileDialog d = save ? new System.Windows.Forms.SaveFileDialog() : new System.Windows.Forms.OpenFileDialog();
                d.Title = title; d.Filter = filter;
                // The default path is split into a file name and a starting folder. If the path is
                // malformed, the exception is swallowed and the dialog opens with its own
                // defaults.
                if (!string.IsNullOrEmpty(def)) { try { d.FileName = Path.GetFileName(def); d.InitialDirectory = Path.GetDirectoryName(def); } catch { } }
                // Returns null when the user cancels.
                return d.ShowDialog() == System.Windows.Forms.DialogResult.OK ? d.FileName : null;
            };
            CoreCommands.Preview = pts => Display.ShowMarks(pts);
            // 切换图纸时按该图刷新面板和着色
            Application.DocumentManager.DocumentActivated += (o, e) =>
            {
                if (e.Document == null) return;
                var s = Session.Of(e.Document);
                // An open panel shows the drawing's own tags even before its first scan.
                if (s.M == null && _panel != null) s.Refresh(false);
                // If there is still no model after the refresh, the coloring is cleared so the
                // previous drawing's coloring does not stay on screen.
                if (s.M == null) { Display.Clear(); return; }
                _panel?.UpdateFrom(s); Display.Update(s);
            };
        }

        [CommandMethod("HG", CommandFlags.Modal)]
        public void Panel()
        {
            if (!Guard.Ok()) return; Init();
            // Captured before creation so the placement block below runs only on the first HG of
            // the AutoCAD session.
            bool firstShow = _ps == null;
            if (_ps == null)
            {
                // The fixed Guid identifies this palette set to AutoCAD so its dock and size
                // settings can be persisted.
                _ps = new PaletteSet("户管通", new Guid("6F3C2B9E-4A51-4C7E-9B9D-1D2A6E1F5A10"));
                _panel = new PanelControl();
                _ps.Add("户列表", _panel);
                _ps.Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.Snappable | PaletteSetStyles.UsePaletteNameAsTitleForSingle;
                _ps.DockEnabled = DockSides.Right | DockSides.Left;
                _ps.MinimumSize = new System.Drawing.Size(300, 240);
            }
            _ps.Visible = true;

            // 首次出现：浮动在 AutoCAD 窗口左上角附近，尺寸约为 1/4 宽、0.8 倍高
            if (firstShow && !PanelControl.Prefs.Has("placed:2"))
            {
                try
                {
                    var scr = System.Windows.Forms.Screen.FromHandle(Application.MainWindow.Handle).WorkingArea;
                    // 用 AutoCAD 主窗口所在区域计算（MainWindow 取不到/太窄时回退工作区）
                    var rect = Win.GetWindowRect(Application.MainWindow.Handle, out var wr) && wr.Right - wr.Left > 600 ? new System.Drawing.Rectangle(wr.Left, wr.Top, wr.Right - wr.Left, wr.Bottom - wr.Top) : scr;
                    // The rectangle is clipped to the working area. If the result is shorter than
                    // 500, the whole working area is used instead.
                    rect.Intersect(scr); if (rect.Height < 500) rect = scr;
                    // The width is a quarter of the area, clamped to 420–560. A 1920-wide area
                    // gives 480, and a 1280-wide area gives 420.
                    int w = Math.Max(420, Math.Min(560, rect.Width / 4));
                    // The height is 80% of the area, at least 480, and the size line below caps it
                    // at the area height minus 120. A 1040-high area gives 832, which stays under
                    // 920.
                    int h = Math.Max(480, (int)(rect.Height * 0.8));
                    _ps.Dock = DockSides.None;
                    _ps.Size = new System.Drawing.Size(w, Math.Min(h, rect.Height - 120));
                    _ps.Location = new System.Drawing.Point(rect.Left + 60, rect.Top + 100);
                    // This pref is set only after placement succeeds, so the placement happens
                    // once. If an exception hits the empty catch, the pref stays unset and
                    // placement is tried again on a later first show.
                    PanelControl.Prefs.Put("placed:2", true);
                }
                catch { }
            }
            Display.On = true;
            var s0 = Session.Active; if (s0 != null) Display.EnsureLinetypes(s0.Db);
            if (s0 != null)
            {
                // 打开时刷新一次，确保列表和着色与图纸一致
                s0.Refresh(notify: true);
                // 若尚未识别过：先按当前图自动判断图层，再自动识别一次全图
                if ((s0.W != null && s0.W.Labels.Count == 0)
                    || (s0.M != null && s0.M.H.Count > 0 && s0.M.H.Values.All(h => h.Labels.Count == 0 && h.Pipes.Count == 0)))
                {
                    // Auto-recognition runs when the world has no labels, or when the model has
                    // households but none of them has labels or pipes. AutoLayersIfEmpty returns a
                    // note only when it had to pick layers itself.
                    string note = s0.AutoLayersIfEmpty();
                    if (note != null) Log.W("按当前图层设置找不到管线/标注/户名，已自动判断图层：\n" + note);
                    // The result's counts go into the log message below, which tells the user the
                    // whole drawing was recognised.
                    var r = s0.Scan(null);
                    Log.W($"本图尚未识别，已自动识别全图：户 {r.Households}，标注 {r.LabelsAssigned}/{r.Labels} 已归户，管线 {r.PipesAssigned}/{r.Pipes}。导入 Excel 后再点「全图提取」可用表中合计提高准确率。");
                }
            }
            Log.W("面板已打开。鼠标停在按钮上看说明；列表中 N=下一问题，回车=确认，B=关联刷，F1=帮助。");
        }

        [CommandMethod("HGV", CommandFlags.Modal)] // 着色开关
        public void View()
        {
            if (!Guard.Ok()) return; Init();
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // AllowNone lets a bare Enter through, and that is handled the same as T.
            var opts = new PromptKeywordOptions("\n着色 [开关(T)/切换按户与按状态(M)] <当前：" + (Display.On ? "开" : "关") + "，" + (Display.Md == Display.Mode.ByHousehold ? "按户" : "按状态") + ">", "T M") { AllowNone = true };
            var r = ed.GetKeywords(opts);
            // Enter or T toggles coloring. M switches the mode and forces coloring on. Anything
            // else, such as Esc, returns without redrawing.
            if (r.Status == PromptStatus.None || r.StringResult == "T") Display.On = !Display.On;
            else if (r.StringResult == "M")
            {
                Display.Md = Display.Md == Display.Mode.ByHousehold ? Display.Mode.ByStatus : Display.Mode.ByHousehold;
                Display.On = true;
            }
            else return;
            var s = Session.Active; Display.EnsureLinetypes(s.Db);
            // If there is no model yet, a notifying refresh is run instead of a direct redraw.
            if (s.M == null) s.Refresh(notify: true); else Display.Update(s);
        }

        [CommandMethod("HGSET", CommandFlags.Modal)] // 兼容旧按钮/菜单，新入口是 HGRULE
        public void Settings() { Rules(); }

        /// <summary>识别规则编辑器。</summary>
        [CommandMethod("HGRULE", CommandFlags.Modal)]
        public void Rules()
        {
            if (!Guard.Ok()) return; Init();
            var s = Session.Active; var ed = s.Ed;
            List<Feat> drafts;
            // The candidate features are read in their own transaction, which is committed before
            // the modal form opens.
            using (var tr = s.Db.TransactionManager.StartTransaction()) { drafts = RuleSet.Scan(s.Db, tr); tr.Commit(); }
            RulesForm.Next after;
            // The form gets three callbacks: one to pick sample entities, one to preview the
            // entities a rule hits, and one to guess layers from the drawing.
            using (var form = new RulesForm(s.S, drafts, (f, k) =>
                {
                    // Each field kind restricts picking to its DXF entity types. Any kind not
                    // listed, such as wells, accepts polylines, circles and block references.
                    string types, what; switch (k) { case FieldKind.Pipe: types = "LINE,LWPOLYLINE,POLYLINE,ARC"; what = "线/多段线"; break; case FieldKind.Label: case FieldKind.Name: types = "TEXT,MTEXT"; what = "文字"; break; case FieldKind.House: types = "LWPOLYLINE,POLYLINE"; what = "多段线"; break; default: types = "LWPOLYLINE,POLYLINE,CIRCLE,INSERT"; what = "多段线/圆/块"; break; }
                    // StartUserInteraction hides the modal form while the user works in the editor
                    // and restores it when disposed.
                    using (EditorExtension.StartUserInteraction(ed, f))
                    {
                        var pso = new PromptSelectionOptions { MessageForAdding = "\n点选" + FieldRule.Title(k) + "样例（只会选中" + what + "，可以点多个），回车结束：" };
                        var pr = ed.GetSelection(pso, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, types) }));
                        // Returns null when the selection is cancelled or empty, which is how the
                        // form is told there are no samples.
                        return pr.Status == PromptStatus.OK ? pr.Value.GetObjectIds().ToList() : null;
                    }
                }, (f, ids, what) =>
                {
                    using (EditorExtension.StartUserInteraction(ed, f))
                    {
                        Display.Highlight(ids);
                        ed.GetString(new PromptStringOptions($"\n{what}：命中 {ids.Count} 个，已用洋红色显示。看完按回车返回规则窗口") { AllowSpaces = true });
                        // After the preview, normal coloring is restored if it is on and a model
                        // exists. Otherwise the overrule map is cleared and the drawing
                        // regenerated to remove the magenta highlight.
                        if (Display.On && s.M != null) Display.Update(s); else { ColorOverrule.Map.Clear(); ed.Regen(); }
                    }
                }, () => { using (var tr = s.Db.TransactionManager.StartTransaction()) { var g = LayerGuess.Run(s.Db, tr, s.S); tr.Commit(); return g; } }))
            {
                // On Cancel or a null Result nothing is saved and nothing is run.
                if (Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK || form.Result == null) return;
                s.SaveSettings(form.Result);
                // After is read inside the using block, before the form is disposed.
                after = form.After;
            }
            Log.W("识别规则已保存（存在本图纸中，并作为本机默认）。");
            if (after == RulesForm.Next.ExtractAll)
            { s.Doc.SendStringToExecute("\x03\x03HGS A ", true, false, true); return; }
            if (after == RulesForm.Next.ExtractWindow)
            { s.Doc.SendStringToExecute("\x03\x03HGS W ", true, false, true); return; }
            s.Refresh(notify: true);
        }
    }
}
