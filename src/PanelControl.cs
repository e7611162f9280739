/*
 * Builds the docked panel that drives a five-step workflow (①–⑤) by sending command strings to the
 * active drawing, and shows a hint card for the current household and a filterable household list.
 * The constructor builds the step rows, hint card, filter bar and list. Sizes are scaled by k,
 * which is computed once from the screen DPI. UpdateFrom rebuilds the list, summary and hint from
 * a Session and then calls StepStatus to refresh each step's text and dot. Clicking a row goes
 * back through Session.SetCurrent. Show/hide choices are kept in Prefs, which is backed by a text
 * file, and ApplyView applies them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JieHu
{
    /// <summary>
    /// 户列表面板：①～⑤ 工作流步骤、当前户提示卡片、户列表。
    ///
    /// 按 DPI 缩放（在 design-DPI=96 下写好，等比变大）。
    /// </summary>
    public class PanelControl : UserControl
    {
        /// <summary>
        /// Each item's Tag holds the household Id, which OnSelect reads back to make that household
        /// current.
        /// </summary>
        private readonly ListView lv = new ListView();
        private readonly Label sum = new Label();
        private readonly Label hintTitle = new Label();
        private readonly Label hint = new Label();
        private readonly ComboBox filter = new ComboBox();
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300, ReshowDelay = 100 };
        /// <summary>
        /// Step fills _status and _dots in call order, so index i is step i+1. StepStatus builds
        /// exactly five entries and indexes them by these positions, so the Step calls and those
        /// entries must stay aligned.
        /// </summary>
        private readonly List<Label> _status = new List<Label>();
        private readonly List<StepDot> _dots = new List<StepDot>();
        /// <summary>
        /// Holds only items created by MenuBtn. Toggle items are not added, so TooltipCount does
        /// not see them.
        /// </summary>
        private readonly List<ToolStripMenuItem> _menuItems = new List<ToolStripMenuItem>();
        private readonly Panel hintCard = new Panel();
        /// <summary>
        /// Set while UpdateFrom rebuilds the list, so that selecting the current row in code does
        /// not trigger OnSelect and call SetCurrent again.
        /// </summary>
        private bool _upd;
        /// <summary>
        /// Screen DPI divided by 96, never below 1. At 144 DPI, k = 1.5, so a 96 px design column
        /// becomes 144 px.
        /// </summary>
        private float k = 1f; // DPI 缩放

        private static readonly Color Bg = Color.FromArgb(246, 247, 250);
        private static readonly Color Card = Color.White;
        private static readonly Color Line = Color.FromArgb(225, 228, 235);
        private static readonly Color Ink = Color.FromArgb(40, 44, 52);
        private static readonly Color Sub = Color.FromArgb(120, 126, 138);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);
        private static readonly Color Done = Color.FromArgb(22, 163, 74);
        private static readonly Color Warn = Color.FromArgb(180, 83, 9);

        // 可收起的区域：步骤 / 户列表的列
        private readonly int[] _colW = new int[5];
        private TableLayoutPanel _steps;
        /// <summary>
        /// The index matches the ListView column index. ApplyView starts at 1 and no toggle uses
        /// "c0", so the first key is unused.
        /// </summary>
        private static readonly string[] ColKeys = { "c0", "c1", "c2", "c3", "c4" };

        public ListView List => lv;
        public string HintText => hintTitle.Text + "\r\n" + hint.Text;
        /// <summary>
        /// Index i is zero-based: StepText(0) is step ①.
        /// </summary>
        public string StepText(int i) => _status[i].Text;
        public bool StepDone(int i) => _dots[i].Done;
        /// <summary>
        /// Walk is a recursive pre-order traversal, so buttons inside nested layout panels and flow
        /// panels are found too.
        /// </summary>
        IEnumerable<Button> AllButtons() => Walk(this).OfType<Button>();
        static IEnumerable<Control> Walk(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (var d in Walk(x)) yield return d; }
        }
        /// <summary>按钮文字被挤掉的数量</summary>
        public int ClippedButtons => AllButtons().Count(b =>
            TextRenderer.MeasureText(b.Text, b.Font).Width + 6 > b.Width
            || b.Right > b.Parent.ClientSize.Width + 1);   // 落到容器外也算挤掉
        /// <summary>有悬停说明的控件数</summary>
        public int TooltipCount => AllButtons().Count(b => !string.IsNullOrEmpty(tip.GetToolTip(b)))
                                 + _menuItems.Count(m => !string.IsNullOrEmpty(m.ToolTipText));
        /// <summary>
        /// Keeps a set of string keys that is loaded lazily on first access and rewritten in full
        /// after every change.
        /// </summary>
        public static class Prefs   // 界面布局记忆
        {
            static HashSet<string> _set;
            static string P => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HuGuanTong", "panel.txt");
            public static HashSet<string> Set
            {
                get
                {
                    if (_set == null)
                    {
                        _set = new HashSet<string>();
                        // Lines are trimmed and blank lines skipped, and duplicates collapse in
                        // the set. Any read error leaves the set empty, so everything shows by
                        // default.
                        try { if (File.Exists(P)) foreach (var s in File.ReadAllLines(P)) if (s.Trim() != "") _set.Add(s.Trim()); } catch { }
                    }
                    return _set;
                }
            }
            public static bool Has(string k) => Set.Contains(k);
            public static void Put(string k, bool on)
            {
                if (on) Set.Add(k); else Set.Remove(k);
                // A failed write is ignored. The change still holds in memory for the rest of the
                // session but is lost on restart.
                try { Directory.CreateDirectory(Path.GetDirectoryName(P)); File.WriteAllLines(P, Set); } catch { }
            }
        }

        /// <summary>菜单里一个可勾选的显示开关</summary>
        private void Toggle(ContextMenuStrip menu, string text, string key, string help)
        {
            // A checked item means shown. The preference is stored inverted as "hide:key", so a
            // key that was never saved counts as shown.
            var mi = new ToolStripMenuItem(text) { ToolTipText = help, Checked = !Prefs.Has("hide:" + key) };
            // Checked is not flipped automatically before Click, so it still holds the old state
            // and its negation is the requested one.
            mi.Click += (_, __) => SetShown(key, !mi.Checked);
            // Re-reads the preference each time the menu opens, because SetShown is public and may
            // have changed it elsewhere.
            menu.Opening += (_, __) => mi.Checked = !Prefs.Has("hide:" + key);
            menu.Items.Add(mi);
        }

        /// <summary>显示/隐藏某块，并记住（下次打开还是这样）</summary>
        public void SetShown(string key, bool on)
        {
            Prefs.Put("hide:" + key, !on);
            ApplyView();
        }
        public bool Shown(string key) => !Prefs.Has("hide:" + key);
        /// <summary>
        /// Applies the saved choices: the step block and hint card by Visible, and list columns 1–4
        /// by setting their width to 0.
        /// </summary>
        void ApplyView()
        {
            SuspendLayout();
            _steps.Visible = Shown("steps");
            hintCard.Visible = Shown("hint");
            for (int i = 1; i < 5; i++)
            {
                bool on = Shown(ColKeys[i]);
                // The width is saved only while it is non-zero, so hiding twice never overwrites
                // the remembered width with 0.
                if (!on && lv.Columns[i].Width > 0) { _colW[i] = lv.Columns[i].Width; lv.Columns[i].Width = 0; }
                else if (on && lv.Columns[i].Width == 0) lv.Columns[i].Width = _colW[i];
            }
            ResumeLayout(true);
            // Runs after ResumeLayout because LayoutHint measures against the hint card's current
            // client width.
            if (hintCard.Visible) LayoutHint();
        }

        public PanelControl()
        {
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Bg;
            // Measured once here. Everything built afterwards multiplies by k, so later DPI
            // changes are not picked up.
            using (var g = CreateGraphics()) k = Math.Max(1f, g.DpiX / 96f);
            var steps = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, BackColor = Card, Padding = new Padding(0, 4, 0, 6)
            };
            _steps = steps;
            steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Command strings end with a space, which the command line takes as Enter. Text after
            // the command name (such as "A" or "W" for step ③) is passed on as an option.
            Step(steps, 1, "识别规则", Btn("设置…", "HGRULE ", false,
                "① 按样例定义六类对象：接户管、管线标注、户名、房屋、化粪池、检查井。\n"
                + "到图上拾取样例 → 自动提取特征并默认勾选 → 看命中数、高亮核对。\n"
                + "「全部自动」可一键判断；同类图纸可保存/载入方案。"));
            Step(steps, 2, "导入 Excel", Btn("导入", "HGI ", false,
                "② 读取接户资料表（可选），用于比对；导入后再提取，会用表中合计约束推算，更准。"));
            Step(steps, 3, "提取识别", Btn("全图", "HGS A ", false,
                "③ 按识别规则提取全图，自动推算每户的管线、标注、化粪池、井。\n"
                + "已确认和人工改过的不会被覆盖，可以反复点。", primary: true),
                 Btn("框选", "HGS W ", true,
                "③ 只重新提取、推算框选范围内的对象。"));
            // Separate from the step-④ button list. Its Tag holds its context menu, and a "-"
            // entry becomes a separator.
            var more = MenuBtn("更多 ▾", "以表为准、待查、打断等其他修正操作",
                ("以表为准  X", "HGX ", true, "把当前户的图上标注改成 Excel 的数值（Excel→CAD）。单个标注直接改，多个时点选，没有则新建。"),
                ("待查（先跳过）", "HGT ", true, "先跳过，写一句说明，以后再处理。"),
                ("点选打断  P", "HGD P ", true, "点一条线打断；只属一户的线可以自己点打断位置。"),
                ("打断全部跨户管线", "HGD A ", true, "一条线上有几户的标注时，自动在接入点/拐点切开。图上红圈预览，确认后执行，可 UNDO。"),
                ("-", null, false, null),
                ("查归户依据（HGWHY）", "HGWHY ", true, "输入户名或号数，命令行列出这户每个标注、管线为什么归到这户。"));
            Step(steps, 4, "检查编辑", Btn("下一问题 N", "HGN ", false,
                "④ 跳到下一个有问题、未确认的户，并自动缩放到它。", primary: true),
                 Btn("确认 ↵", "HGK ", false,
                "④ 确认当前户（以图为准），然后跳到下一个问题户。"),
                 Btn("关联刷 B", "HGB ", true,
                "④ 修正归属：先点目标户，再单击管线/标注/化粪池/井归入（再点一次移出）。\n"
                + "Shift+单击=移出；F=划线归入；E=划线移出；S=换户；C=确认；回车结束。"),
                 more);
            Step(steps, 5, "生成成果", Btn("导出Excel", "HGE ", false,
                "⑤ 导出统计表、问题清单；已确认的户回写到“同步后原表”（改动处标黄）。"),
                 Btn("签证单", "HGW ", true,
                "⑤ 生成工程汇总.xlsx（可在 Excel 里改）+ 每户签证单 Word（附件为矢量简图）。\n"
                + "已有汇总表时，按表中数值生成签证单。"));

            // 当前户的提示卡片
            hintCard.Dock = DockStyle.Top;
            hintCard.BackColor = Color.FromArgb(255, 251, 235);
            hintCard.Padding = new Padding((int)(10 * k), (int)(6 * k), (int)(8 * k), (int)(6 * k));
            // Paints a 4·k wide stripe down the left edge. The 10·k left padding keeps the text
            // clear of it.
            hintCard.Paint += (_, e) =>
            {
                using (var b = new SolidBrush(Color.FromArgb(245, 158, 11)))
                    e.Graphics.FillRectangle(b, 0, 0, (int)(4 * k), hintCard.Height);
            };
            hintTitle.Dock = DockStyle.Top;
            hintTitle.AutoSize = false;
            hintTitle.Font = new Font(Font, FontStyle.Bold);
            hintTitle.ForeColor = Color.FromArgb(120, 53, 15);
            hint.Dock = DockStyle.Fill;
            hint.AutoSize = false;
            hint.ForeColor = Color.FromArgb(120, 53, 15);
            // Docking runs from the last-added control to the first, so hintTitle takes the top
            // strip and hint fills what is left.
            hintCard.Controls.Add(hint);
            hintCard.Controls.Add(hintTitle);
            hintTitle.Text = "按 ①→⑤ 的顺序操作";
            hint.Text = "鼠标停在按钮上可看说明，F1 看完整帮助。";
            // Wrapped text height depends on width, so the card height is recalculated whenever it
            // is resized.
            hintCard.Resize += (_, __) => LayoutHint();

            // 筛选
            var filterBar = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4, Padding = new Padding(6, 6, 4, 2), BackColor = Bg
            };
            filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterBar.Controls.Add(new Label { Text = "户列表", AutoSize = true,
                Font = new Font(Font, FontStyle.Bold), ForeColor = Ink, Margin = new Padding(0, 6, 8, 0) }, 0, 0);
            filter.DropDownStyle = ComboBoxStyle.DropDownList;
            filter.FlatStyle = FlatStyle.Flat;
            filter.Items.AddRange(new object[] { "全部", "有问题", "未确认", "已确认", "待查" });
            filter.SelectedIndex = 0;
            filter.Width = (int)(80 * k);
            filter.Margin = new Padding(0, 2, 0, 0);
            // Rebuilds the list only when the active session already has a model. Otherwise
            // UpdateFrom would return anyway.
            filter.SelectedIndexChanged += (_, __) => { if (Session.Active?.M != null) UpdateFrom(Session.Active); };
            tip.SetToolTip(filter, "筛选列表");
            filterBar.Controls.Add(filter, 1, 0);
            var view = MenuBtn("显示 ▾", "着色开关；收起步骤/提示卡片、选择列表的列，让列表显示更多内容",
                ("着色 开 / 关", "HGV T ", false, "打开/关闭按户着色（不改动图纸本身的颜色）。管线实线、房屋虚线、归属线点线。"),
                ("按户 / 按状态 着色", "HGV M ", false, "按户：每户一种颜色。按状态：绿=已确认，黄=建议，红=有问题，紫=待查。"));
            // The view button's Tag is the menu that MenuBtn built. The toggles and the account
            // item are appended after its two command items.
            var menu = (ContextMenuStrip)view.Tag;
            menu.Items.Add(new ToolStripSeparator());
            Toggle(menu, "工作流步骤 ①～⑤", "steps", "收起后户列表能多显示十几行；N / 回车 / B 等快捷键照常可用。");
            Toggle(menu, "当前户提示卡片", "hint", "收起后户列表能多显示几行。");
            menu.Items.Add(new ToolStripSeparator());
            Toggle(menu, "列：状态", "c1", null);
            Toggle(menu, "列：DN110 图/表", "c2", null);
            Toggle(menu, "列：DN160 图/表", "c3", null);
            Toggle(menu, "列：问题", "c4", null);
            menu.Items.Add(new ToolStripSeparator());
            var acc = new ToolStripMenuItem("账号与授权…")
            {
                ToolTipText = "土木9527账号：查看到期日、退出登录（换电脑前先退出）"
            };
            acc.Click += (_, __) => Send("HGLOGIN ");
            menu.Items.Add(acc);
            filterBar.Controls.Add(view, 2, 0);
            var help = Btn("?", null, false, "完整使用说明（F1）");
            help.Click += (_, __) => ShowHelp();
            // Scales a design-pixel width by k. Used here only for the column widths.
            int W(int px) => (int)(px * k);
            filterBar.Controls.Add(help, 3, 0);

            // 户列表
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            // 焦点不在列表上时仍显示选中户
            lv.HideSelection = false;
            lv.MultiSelect = false;
            lv.BorderStyle = BorderStyle.None;
            lv.GridLines = false;
            // 行高 24  ImageSize 高 24
            lv.SmallImageList = new ImageList { ImageSize = new Size(1, (int)(24 * k)) };
            lv.Columns.Add("户名", W(96));
            lv.Columns.Add("状态", W(52));
            lv.Columns.Add("DN110 图/表", W(92));
            lv.Columns.Add("DN160 图/表", W(92));
            lv.Columns.Add("问题", W(260));
            // Seeds _colW so ApplyView can restore a column that was hidden at startup.
            for (int i = 0; i < 5; i++) _colW[i] = lv.Columns[i].Width;
            lv.SelectedIndexChanged += OnSelect;
            lv.KeyDown += OnKey;
            tip.SetToolTip(lv, "单击一户 = 定位到图上。\n" + Hints.PanelKeys);

            // listHost's 1 px padding over the Line colour draws a thin border around the
            // borderless list.
            var cardWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 0, 6, 0), BackColor = Bg };
            var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Line };
            listHost.Controls.Add(lv);
            cardWrap.Controls.Add(listHost);

            sum.Dock = DockStyle.Bottom;
            sum.AutoSize = false;
            sum.Height = (int)(26 * k);
            sum.Padding = new Padding(8, 5, 6, 0);
            sum.ForeColor = Sub;
            sum.AutoEllipsis = true;
            sum.Text = Hints.PanelKeys;

            var spacer = new Panel { Dock = DockStyle.Top, Height = (int)(6 * k), BackColor = Bg };

            // Docking runs in reverse order of addition, so from top to bottom the panel shows
            // steps, hint card, spacer and filter bar. The summary is at the bottom and cardWrap,
            // added first, fills the rest.
            Controls.Add(cardWrap);
            Controls.Add(sum);
            Controls.Add(filterBar);
            Controls.Add(spacer);
            Controls.Add(hintCard);
            Controls.Add(steps);

            // Without a session every step shows its initial text. ApplyView then applies the
            // saved show/hide choices.
            StepStatus(null);
            LayoutHint();
            ApplyView();
        }

        /// <summary>
        /// With a null cmd no click handler is attached, which the help and menu buttons rely on.
        /// The activate flag is passed through to Send. A primary button gets the accent fill and
        /// white text.
        /// </summary>
        Button Btn(string text, string cmd, bool activate, string help, bool primary = false)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat, Margin = new Padding(1), Padding = new Padding(2, 0, 2, 0),
                MinimumSize = new Size(0, (int)(26 * k)),
                BackColor = primary ? Accent : Card,
                ForeColor = primary ? Color.White : Ink,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(203, 208, 218);
            b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(29, 78, 216) : Color.FromArgb(238, 242, 255);
            if (cmd != null) b.Click += (_, __) => Send(cmd, activate);
            tip.SetToolTip(b, help);
            return b;
        }

        /// <summary>
        /// Each item becomes a menu entry that sends its own command. The button only opens the
        /// menu just below itself, and stores it in Tag so callers can add more entries.
        /// </summary>
        Button MenuBtn(string text, string help, params (string text, string cmd, bool activate, string help)[] items)
        {
            var b = Btn(text, null, false, help);
            var menu = new ContextMenuStrip { Font = Font, ShowItemToolTips = true };
            foreach (var it in items)
            {
                if (it.text == "-") { menu.Items.Add(new ToolStripSeparator()); continue; }
                var mi = new ToolStripMenuItem(it.text) { ToolTipText = it.help };
                var cmd = it.cmd; var act = it.activate;
                mi.Click += (_, __) => Send(cmd, act);
                menu.Items.Add(mi);
                _menuItems.Add(mi);
            }
            b.Click += (_, __) => menu.Show(b, new Point(0, b.Height));
            b.Tag = menu;
            return b;
        }

        /// <summary>一行：步骤角标 + 标题 + 右侧状态；按钮多于两个时另起一行</summary>
        void Step(TableLayoutPanel host, int n, string title, params Button[] buttons)
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4, Margin = new Padding(0), Padding = new Padding(6, 3, 4, 3), BackColor = Card
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var num = new StepDot
            {
                N = n, Size = new Size((int)(20 * k), (int)(20 * k)),
                Margin = new Padding(0, 4, 6, 0)
            };
            var lb = new Label
            {
                Text = title, AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = Ink,
                Margin = new Padding(0, 6, 6, 0)
            };
            var state = new Label
            {
                AutoSize = false, Dock = DockStyle.Fill, ForeColor = Sub, AutoEllipsis = true,
                Margin = new Padding(0, 6, 4, 0), MinimumSize = new Size((int)(30 * k), 0)
            };
            var btns = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = new Padding(0), BackColor = Card
            };
            foreach (var b in buttons) btns.Controls.Add(b);
            row.Controls.Add(num, 0, 0);
            row.Controls.Add(lb, 1, 0);
            row.Controls.Add(state, 2, 0);
            if (buttons.Length > 2)
            {
                row.RowCount = 2;
                row.Controls.Add(btns, 0, 1);
                row.SetColumnSpan(btns, 4);
                btns.Margin = new Padding(0, 2, 0, 0);
            }
            else row.Controls.Add(btns, 3, 0);
            // host has one column, so each added row or divider goes into the next table row.
            host.Controls.Add(row);
            // Adds a 1 px divider under every step except the last.
            if (n < 5)
            {
                // 细分隔线
                var div = new Panel
                {
                    Height = 1, Dock = DockStyle.Top,
                    BackColor = Line, Margin = new Padding((int)(32 * k), 0, (int)(8 * k), 0)
                };
                host.Controls.Add(div);
            }
            _status.Add(state);
            _dots.Add(num);
        }

        /// <summary>
        /// Fits the card's height to its text: the title at full height, the body capped at four
        /// lines. For example, with a line height of 17 px, a body measuring 120 px is cut to 68
        /// px.
        /// </summary>
        void LayoutHint()
        {
            // Width is kept at 100 or more, so measuring while the card is very narrow or not yet
            // sized does not yield huge heights.
            int w = Math.Max(100, hintCard.ClientSize.Width - hintCard.Padding.Horizontal);
            int hTitle = TextRenderer.MeasureText(hintTitle.Text, hintTitle.Font, new Size(w, 0), TextFormatFlags.WordBreak).Height;
            int hBody = TextRenderer.MeasureText(hint.Text, hint.Font, new Size(w, 0), TextFormatFlags.WordBreak).Height;
            int lineH = TextRenderer.MeasureText("测", hint.Font).Height;
            hBody = Math.Min(hBody, lineH * 4);
            hintTitle.Height = hTitle + 2;
            hintCard.Height = hTitle + hBody + hintCard.Padding.Vertical + 4;
        }

        /// <summary>
        /// With a null session or model every count is 0. Each tuple is the status text and whether
        /// the step's dot shows as done.
        /// </summary>
        void StepStatus(Session s)
        {
            var m = s?.M; bool tuned = s?.S.HasCustomRules ?? false;
            int hh = m?.H.Values.Count(h => h.M.HasXl) ?? 0;
            int assigned = m?.H.Values.Sum(h => h.Labels.Count) ?? 0;   // 已归户的标注
            int labels = assigned + (m?.Unassigned.Count ?? 0);         // 含未归户的
            int done = m?.H.Values.Count(h => h.M.Status == HhStatus.Confirmed) ?? 0;
            int all = m?.H.Count ?? 0;
            int bads = m?.H.Values.Count(h => h.Bad && h.M.Status != HhStatus.Confirmed) ?? 0;
            // Step ① is done if rules were customised or any label is assigned. Step ④ is done
            // when there are households and none is bad and unconfirmed. Step ⑤ is never marked
            // done. Example: 12 households, 9 confirmed, 2 bad and unconfirmed gives "确认 9/12 · 问题
            // 2", which is not done and shown in Warn colour.
            var st = new[]
            {
                (tuned ? "已按样例定义" : "按图层设置", tuned || assigned > 0),
                (hh > 0 ? $"已匹配 {hh} 户" : "可跳过", hh > 0),
                (assigned > 0 ? $"{all} 户 · 标注 {assigned}/{labels}" : "未提取", assigned > 0),
                (all > 0 ? $"确认 {done}/{all} · 问题 {bads}" : "", all > 0 && bads == 0),
                (done > 0 ? "可以导出" : "先确认各户", false),
            };
            for (int i = 0; i < _status.Count; i++)
            {
                _status[i].Text = st[i].Item1;
                tip.SetToolTip(_status[i], st[i].Item1);
                _dots[i].Done = st[i].Item2;
                _status[i].ForeColor = i == 3 && bads > 0 ? Warn : Sub;
            }
        }

        /// <summary>
        /// Works only while the list has focus. Any other key returns early, so its default
        /// handling is kept.
        /// </summary>
        void OnKey(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.N: Send("HGN "); break;          // 与 ④ 下一问题一致
                case Keys.Enter: Send("HGK "); break;      // 以图为准
                case Keys.B: Send("HGB ", true); break;
                case Keys.P: Send("HGD P ", true); break;  // 点选打断
                case Keys.X: Send("HGX ", true); break;    // 以表为准
                case Keys.F1: ShowHelp(); break;
                default: return;
            }
            // Marking the key handled stops the ListView from also using it, for example N jumping
            // to a row starting with that letter.
            e.Handled = true; e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Catches F1 wherever focus is inside the panel, before a child control sees it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1) { ShowHelp(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Opens a modal window showing Hints.Help.
        /// </summary>
        public static void ShowHelp()
        {
            using (var f = new Form
            {
                Text = "户管通 - 使用说明", Width = 640, Height = 640,
                StartPosition = FormStartPosition.CenterScreen,
                Font = new Font("Microsoft YaHei UI", 9.5f),
                AutoScaleDimensions = new SizeF(96, 96), AutoScaleMode = AutoScaleMode.Dpi
            })
            using (var t = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                Text = Hints.Help.Replace("\n", "\r\n").Replace("\r\r", "\r"),
                BackColor = Color.White
            })
            {
                // Selecting (0, 0) opens the text with the caret at the start instead of all text
                // selected.
                f.Controls.Add(t); t.Select(0, 0);
                f.ShowDialog();
            }
        }

        static void Send(string cmd, bool activate = false)
        {
            // Two Ctrl+C characters cancel any running command first. With no active document
            // nothing is sent. The last argument echoes the command on the command line.
            App.DocumentManager.MdiActiveDocument?.SendStringToExecute("\x03\x03" + cmd, activate, false, true);
        }

        /// <summary>
        /// Makes the clicked household current in the session.
        /// </summary>
        void OnSelect(object sender, EventArgs e)
        {
            if (_upd || lv.SelectedItems.Count == 0) return;
            var id = lv.SelectedItems[0].Tag as string;
            var s = Session.Active;
            // Re-selecting the current household does nothing, so a rebuild that reselects it
            // causes no extra work.
            if (s == null || id == s.Current) return;
            // The panel is outside any command context, so the drawing is locked while SetCurrent
            // runs.
            using (s.Doc.LockDocument()) s.SetCurrent(id, true);
            // Focus returns to the list so the OnKey shortcuts keep working after a click.
            lv.Focus();
        }

        /// <summary>
        /// Rebuilds the list under the current filter, then the summary line, hint card and step
        /// status. Returns without touching anything if there is no model.
        /// </summary>
        public void UpdateFrom(Session s)
        {
            if (s?.M == null) return;
            _upd = true;
            lv.BeginUpdate();
            try
            {
                lv.Items.Clear();
                bool anyXl = s.M.H.Values.Any(h => h.M.HasXl);
                foreach (var h in s.M.Ordered)
                {
                    switch (filter.SelectedIndex)
                    {
                        // Filter 1 keeps bad unconfirmed households, the same rule used for the
                        // bads count. Filters 2–4 are unconfirmed, confirmed and Pending.
                        case 1: if (!h.Bad || h.M.Status == HhStatus.Confirmed) continue; break;
                        case 2: if (h.M.Status == HhStatus.Confirmed) continue; break;
                        case 3: if (h.M.Status != HhStatus.Confirmed) continue; break;
                        case 4: if (h.M.Status != HhStatus.Pending) continue; break;
                    }
                    // UseItemStyleForSubItems is false so each column can take its own colour. The
                    // row text colour is then replaced by the household colour.
                    var item = new ListViewItem("● " + h.Name) { Tag = h.Id, UseItemStyleForSubItems = false, ForeColor = Ink };
                    item.ForeColor = h.Color;
                    string status = h.M.Status == HhStatus.Confirmed ? "✔ 确认"
                        : h.M.Status == HhStatus.Pending ? "？ 待查" : (h.Bad ? "✖ 问题" : "· 建议");
                    item.SubItems.Add(status).ForeColor = Display.StatusColor(h);
                    // 本户未匹配 Excel 而其他户有匹配时，表值一栏显示 -
                    var f110 = !h.M.HasXl && anyXl ? World.Fmt(h.S110) + " / -" : (h.M.HasXl ? World.Fmt(h.S110) + " / " + World.Fmt(h.M.Xl110) : World.Fmt(h.S110));
                    var f160 = !h.M.HasXl && anyXl ? World.Fmt(h.S160) + " / -" : (h.M.HasXl ? World.Fmt(h.S160) + " / " + World.Fmt(h.M.Xl160) : World.Fmt(h.S160));
                    var c110 = item.SubItems.Add(f110); c110.ForeColor = Ink;
                    var c160 = item.SubItems.Add(f160); c160.ForeColor = Ink;
                    // Red when drawing and table differ by more than the tolerance, e.g. 12.5
                    // against 12.0 with tolerance 0.3 gives 0.5 > 0.3.
                    if (h.M.HasXl && Math.Abs(h.S110 - h.M.Xl110) > s.S.ExcelTol) c110.ForeColor = Display.Red;
                    if (h.M.HasXl && Math.Abs(h.S160 - h.M.Xl160) > s.S.ExcelTol) c160.ForeColor = Display.Red;
                    item.SubItems.Add(string.Join("；", h.Problems)).ForeColor = Sub;
                    item.ToolTipText = h.Name + "\n" + string.Join("\n", Hints.For(h));
                    if (h.Id == s.Current) item.Selected = true;
                    lv.Items.Add(item);
                }
                lv.ShowItemToolTips = true;
                // Scrolls the reselected current household into view after the rebuild.
                lv.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.EnsureVisible();
                int done = s.M.H.Values.Count(h => h.M.Status == HhStatus.Confirmed);
                int bads = s.M.H.Values.Count(h => h.Bad && h.M.Status != HhStatus.Confirmed);
                sum.Text = $"{s.M.H.Count} 户 · 已确认 {done} · 问题 {bads} · 未归户标注 {s.M.Unassigned.Count} · 缺口 {s.M.Gaps.Count}";
                tip.SetToolTip(sum, $"共 {s.M.H.Count} 户，已确认 {done}，有问题 {bads}\n"
                    + $"未归户标注 {s.M.Unassigned.Count}，未配管线标注 {s.M.Orphans.Count}，格式不规范标注 {s.M.BadLabels.Count}，管线缺口 {s.M.Gaps.Count}\n\n"
                    + Hints.PanelKeys);

                // If no household is current, a starting prompt is shown. Otherwise the title
                // lists its problems and the body lists its hints one per line.
                var cur = s.M.Of(s.Current);
                if (cur == null) { hintTitle.Text = "选择一户开始检查"; hint.Text = "在列表中点一户，或按 N 跳到下一个问题户。鼠标停在按钮上可看说明，F1 看完整帮助。"; }
                else { hintTitle.Text = cur.Name + (cur.Bad ? "：" + string.Join("；", cur.Problems) : "：无问题"); hint.Text = "→ " + string.Join("\r\n→ ", Hints.For(cur)); }
                tip.SetToolTip(hint, hintTitle.Text + "\n" + hint.Text);
                LayoutHint();
            }
            finally { lv.EndUpdate(); _upd = false; }
            // Runs after the finally block, once _upd is cleared and the list update has ended.
            StepStatus(s);
        }
        /// <summary>
        /// 圆圈步骤号，完成后变为绿底对勾。用 GDI+ 自绘。
        /// </summary>
        class StepDot : Control
        {
            public int N;
            bool _done;
            public bool Done
            {
                get => _done;
                set { if (_done != value) { _done = value; Invalidate(); } }
            }
            public StepDot()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The ellipse is inset by 1 px and shrunk by 3 so the anti-aliased edge and pen
                // are not clipped. A 20 px dot draws 17×17 at (1, 1).
                var r = new Rectangle(1, 1, Width - 3, Height - 3);
                // When done, it fills with the Done green and draws a white check. Otherwise it
                // draws an accent outline with the step number.
                if (_done)
                {
                    using (var b = new SolidBrush(PanelControl.Done)) g.FillEllipse(b, r);
                    using (var f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                        TextRenderer.DrawText(g, "✓", f, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    using (var p = new Pen(Accent, 1.6f)) g.DrawEllipse(p, r);
                    using (var f = new Font("Segoe UI", 8f, FontStyle.Bold))
                        TextRenderer.DrawText(g, N.ToString(), f, r, Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }
    }
}
