/*
 * Builds the rule-definition dialog. A left list shows the six object kinds, where the checkbox
 * enables a kind and a column shows its hit count. A right pane shows the selected kind's guide
 * text, its samples and one row per feature. A second tab edits the settings copy in a property
 * grid. Work on the drawing goes through the delegates passed in: pick returns the object ids the
 * user clicks, highlight shows ids, guess proposes layers. `Select` sets `_cur` and rebuilds the
 * pane under `_loading`, and every edit ends in `RefreshCounts`, which recomputes all counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace JieHu
{
    public partial class RulesForm : Form
    {
        /// <summary>
        /// Tells the caller what to run after the dialog closes; set by `Finish`.
        /// </summary>
        public enum Next { None, ExtractAll, ExtractWindow }
        public Next After = Next.None;
        public JhSettings Result;
        readonly JhSettings _s;
        readonly RuleSet _rs;
        readonly List<Feat> _feats;
        /// <summary>
        /// Maps picked `ObjectId`s back to extracted features. `ToDictionary` throws if two
        /// features share an Id.
        /// </summary>
        readonly Dictionary<ObjectId, Feat> _byId;
        /// <summary>
        /// Called with this form and the current kind; returns the ids picked in the drawing, or
        /// null.
        /// </summary>
        readonly Func<Form, FieldKind, List<ObjectId>> _pick;
        readonly Action<Form, List<ObjectId>, string> _highlight;
        readonly Func<LayerGuess.Guess> _guess;

        /// <summary>
        /// Sets the row order of the list, so row 0 is Pipe. LoadScheme checks a scheme's rule
        /// count against the length of this array.
        /// </summary>
        static readonly FieldKind[] Kinds =
        {
            FieldKind.Pipe, FieldKind.Label, FieldKind.Name, FieldKind.House, FieldKind.Septic, FieldKind.Well
        };

        /// <summary>
        /// Instruction text shown in the yellow help strip for the selected kind; any kind not
        /// listed gets the well text.
        /// </summary>
        static string Guide(FieldKind k)
        {
            switch (k)
            {
                case FieldKind.Pipe:   return "点「拾取样例」，在图上点一两根接户管。DN110、DN160 颜色不同时，各点一根。";
                case FieldKind.Label:  return "点一个管线标注（如 DN110-34.5）。程序会把数字换成通配，同格式的标注都能找到。";
                case FieldKind.Name:   return "点一个户名（如 楼下47号）。同图层反复出现的字（粪、X、新化粪池…）会自动排除。";
                case FieldKind.House:  return "点一个房屋轮廓（闭合线）。面积范围按样例自动放宽，可以再改。";
                case FieldKind.Septic: return "点一个化粪池（闭合线或图块）。新建、旧、拟建化粪池画在不同图层时，每种各点一个。";
                default:               return "点一个检查井（圆或图块，如 315井）。签证单的井数用它统计。";
            }
        }

        public RulesForm(JhSettings s, List<Feat> feats,
            Func<Form, FieldKind, List<ObjectId>> pick,
            Action<Form, List<ObjectId>, string> highlight,
            Func<LayerGuess.Guess> guess)
        {
            // Edits go to these copies; only `Finish` publishes `_s` as `Result`.
            _s = s.Clone();
            _rs = RuleSet.Effective(_s).Clone();
            _feats = feats;
            _byId = feats.ToDictionary(f => f.Id);
            _pick = pick;
            _highlight = highlight;
            _guess = guess;

            // Layout is suspended while about a hundred controls are added, then resumed once at
            // the end.
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "户管通 - ① 定义识别规则";
            Width = 1000; Height = 700;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(860, 560);
            Font = new Font("Microsoft YaHei UI", 9F);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var tPage = new TabPage("识别规则（按样例）");
            var tPar = new TabPage("识别参数");
            // The grid edits `_s` directly, so parameter changes land in the same object `Finish`
            // returns.
            tPar.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = _s, ToolbarVisible = false, HelpVisible = true });
            tPar.Controls.Add(new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(6, 6, 0, 0), ForeColor = Color.DimGray, Text = "一般不用改。选中一项，下方有说明。" });
            tabs.TabPages.Add(tPage);
            tabs.TabPages.Add(tPar);

            _fields.View = View.Details;
            _fields.FullRowSelect = true; _fields.HideSelection = false; _fields.MultiSelect = false;
            _fields.Dock = DockStyle.Left; _fields.Width = 230;
            _fields.CheckBoxes = true;
            _fields.Columns.Add("对象", 110);
            _fields.Columns.Add("命中", 90);
            // One row per `Kinds` entry in that order. `Tag` holds the kind and sub-item 1 holds
            // the hit text filled by `RefreshCounts`.
            foreach (var k in Kinds)
                _fields.Items.Add(new ListViewItem(FieldRule.Title(k)) { Tag = k, Checked = _rs[k].Enabled }).SubItems.Add("");
            // The event also fires when the selection is cleared, hence the count check.
            _fields.SelectedIndexChanged += (o, e) => { if (_fields.SelectedItems.Count > 0) Select((FieldKind)_fields.SelectedItems[0].Tag); };
            _fields.ItemChecked += (o, e) =>
            {
                if (_loading) return;
                _rs[(FieldKind)e.Item.Tag].Enabled = e.Item.Checked;
                RefreshCounts();
            };
            _tip.SetToolTip(_fields, "勾选 = 识别这一类。点一行在右边设置它的规则。");

            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 8, 6) };
            _title.Dock = DockStyle.Top; _title.Height = 30;
            _title.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
            _help.Dock = DockStyle.Top; _help.Height = 40;
            _help.ForeColor = Color.FromArgb(90, 60, 0);
            _help.BackColor = Color.FromArgb(255, 248, 220);
            _help.Padding = new Padding(6, 4, 6, 0);

            var btns = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 4, 0, 4) };
            // Makes an auto-sized button in the top strip with its click handler and tooltip.
            Func<string, string, EventHandler, Button> mk = (t, tip, h) =>
            {
                var b = new Button { Text = t, AutoSize = true, Height = 28 };
                b.Click += h; _tip.SetToolTip(b, tip); btns.Controls.Add(b); return b;
            };
            mk("拾取样例…", "到图上点选这一类的样例对象（可以点多个，回车结束）。特征会自动提取并默认勾选。", (o, e) => PickSamples());
            mk("自动判断", "不拾取，按图纸内容自动判断这一类的图层。", (o, e) => AutoGuess());
            mk("清空样例", "清掉这一类的样例和特征，重新拾取。", (o, e) => { _rs[_cur].Clear(); Select(_cur); });
            mk("高亮命中", "回到图上，用洋红色显示这一类命中的全部对象，核对有没有漏、有没有多。", (o, e) => Highlight());

            var lblS = new Label { Text = "样例：", Dock = DockStyle.Top, Height = 20, Padding = new Padding(0, 4, 0, 0) };
            _samples.Dock = DockStyle.Top; _samples.Height = 64; _samples.HorizontalScrollbar = true;
            var lblF = new Label { Text = "特征（勾选 = 用这个特征筛选；右侧是勾与不勾各命中多少）：", Dock = DockStyle.Top, Height = 24, Padding = new Padding(0, 6, 0, 0) };
            _feat.Dock = DockStyle.Fill; _feat.ColumnCount = 3; _feat.AutoScroll = true;
            _feat.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _feat.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _feat.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));

            _total.Dock = DockStyle.Bottom; _total.Height = 44;
            _total.Font = new Font(Font, FontStyle.Bold);
            _total.ForeColor = Color.FromArgb(20, 90, 40);

            // Docked controls are laid out in reverse order of adding. `_total` is added last, so
            // it takes the bottom edge first. `_title` sits above `_help` at the top, and the
            // `Fill` grid, added first, gets the space that is left.
            right.Controls.Add(_feat);
            right.Controls.Add(lblF);
            right.Controls.Add(_samples);
            right.Controls.Add(lblS);
            right.Controls.Add(btns);
            right.Controls.Add(_help);
            right.Controls.Add(_title);
            right.Controls.Add(_total);
            tPage.Controls.Add(right);
            // Added after the right panel, so the list takes the left edge first and the panel
            // fills the rest.
            tPage.Controls.Add(_fields);

            // 底部按钮
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(4, 6, 4, 0) };
            Func<string, string, Action, Button> fin = (t, tip, a) =>
            {
                var b = new Button { Text = t, AutoSize = true, Height = 30 };
                b.Click += (o, e) => a(); _tip.SetToolTip(b, tip);
                bottom.Controls.Add(b); return b;
            };
            fin("取消", "不保存，关闭。", () => { DialogResult = DialogResult.Cancel; Close(); });
            fin("保存并框选提取", "保存规则，然后在图上框选范围提取。", () => Finish(Next.ExtractWindow));
            fin("保存并全图提取 ▶", "保存规则，然后全图提取并自动归户。", () => Finish(Next.ExtractAll)).Font = new Font(Font, FontStyle.Bold);
            fin("仅保存", "保存规则，暂不提取。", () => Finish(Next.None));
            // Added to `bottom` last, so this group sits at the left end of the right-to-left row.
            var left = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4, 0, 40, 0), WrapContents = false, Margin = new Padding(0) };
            Func<string, string, Action, Button> leftButton = (t, tip, a) =>
            {
                var b = new Button { Text = t, AutoSize = true, Height = 30 };
                b.Click += (o, e) => a(); _tip.SetToolTip(b, tip);
                left.Controls.Add(b); return b;
            };
            leftButton("载入方案…", "载入以前保存的规则方案（同一设计院的图纸可以直接套用）。", LoadScheme);
            leftButton("保存方案…", "把当前六类规则存成方案文件，下次换同类图纸时载入。", SaveScheme);
            leftButton("全部自动", "六类都按图纸内容自动判断（不用拾取）。", AutoAll);
            bottom.Controls.Add(left);

            Controls.Add(tabs);
            Controls.Add(bottom);
            _fields.Items[0].Selected = true;
            ResumeLayout(true);
            // Fills the hit column for every row once the layout is complete.
            RefreshCounts();
        }

        /// <summary>
        /// The pane is rebuilt with `_loading` set inside try/finally, so the flag is cleared even
        /// if building throws. Counts are refreshed only after the new rows exist.
        /// </summary>
        public void Select(FieldKind k)
        {
            _cur = k;
            _loading = true;
            try
            {
                var r = _rs[k];
                _title.Text = FieldRule.Title(k);
                _help.Text = Guide(k);
                _samples.Items.Clear();
                // A placeholder row tells the user the current features came from layer settings
                // or a guess, not from samples.
                if (r.Samples.Count == 0) _samples.Items.Add("（还没有样例：现在的特征来自图层设置或自动判断）");
                foreach (var sm in r.Samples) _samples.Items.Add(sm);
                BuildFeatures();
            }
            finally { _loading = false; }
            RefreshCounts();
        }

        /// <summary>
        /// Clears tooltips and disposes the old row controls before clearing, so nothing stays
        /// registered with `_tip`. It then adds one row per name from `Applicable()`: a checkbox, a
        /// value editor and a hit label. Text features get a text box, area and text height get a
        /// min–max pair, and the rest show read-only text.
        /// </summary>
        void BuildFeatures()
        {
            var r = _rs[_cur];
            _feat.SuspendLayout();
            foreach (var c in _feat.Controls.Cast<Control>().ToList()) { _tip.SetToolTip(c, null); c.Dispose(); }
            _feat.Controls.Clear(); _feat.RowStyles.Clear();
            _hitLabels.Clear();
            int row = 0;
            foreach (var name in r.Applicable())
            {
                var cb = new CheckBox { Text = name, Checked = r.Get(name), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
                string feat = name;
                // Only this handler checks `_loading`. The text and number handlers below are
                // attached after their initial values are set, so building the row does not
                // trigger them.
                cb.CheckedChanged += (o, e) => { if (_loading) return; r.Set(feat, cb.Checked); RefreshCounts(); };
                Control val;
                if (name == "文字格式" || name == "排除文字")
                {
                    var tb = new TextBox { Text = name == "文字格式" ? r.TextPattern : r.Exclude, Dock = DockStyle.Fill };
                    tb.TextChanged += (o, e) => { if (name == "文字格式") r.TextPattern = tb.Text; else r.Exclude = tb.Text; RefreshCounts(); };
                    _tip.SetToolTip(tb, name == "文字格式" ? "正则表达式。拾取标注时自动生成，一般不用改。" : "整段等于这些文字的不算户名，用分号分隔。");
                    val = tb;
                }
                else if (name == "面积" || name == "字高")
                {
                    var p = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 28, Margin = new Padding(0) };
                    // `NumericUpDown` throws when `Value` is set outside `Minimum`..`Maximum`
                    // (0..100000 here), so rule bounds outside that range stop the pane from being
                    // built.
                    var n1 = new NumericUpDown { DecimalPlaces = 2, Maximum = 100000, Width = 80, Value = (decimal)(name == "面积" ? r.AreaMin : r.HeightMin) };
                    var n2 = new NumericUpDown { DecimalPlaces = 2, Maximum = 100000, Width = 80, Value = (decimal)(name == "面积" ? r.AreaMax : r.HeightMax) };
                    n1.ValueChanged += (o, e) => { if (name == "面积") r.AreaMin = (double)n1.Value; else r.HeightMin = (double)n1.Value; RefreshCounts(); };
                    n2.ValueChanged += (o, e) => { if (name == "面积") r.AreaMax = (double)n2.Value; else r.HeightMax = (double)n2.Value; RefreshCounts(); };
                    p.Controls.Add(n1);
                    p.Controls.Add(new Label { Text = "～", AutoSize = true, Margin = new Padding(2, 6, 2, 0) });
                    p.Controls.Add(n2);
                    p.Controls.Add(new Label { Text = name == "面积" ? "㎡（上限 0 = 不限）" : "", AutoSize = true, Margin = new Padding(4, 6, 0, 0) });
                    val = p;
                }
                else
                {
                    val = new Label { Text = r.ValueText(name), AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(3, 6, 3, 3), AutoEllipsis = true };
                }
                _tip.SetToolTip(val, r.ValueText(name));
                var hit = new Label { AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(3, 6, 3, 3), ForeColor = Color.DimGray };
                // Every feature row is 32 px high; the trailing auto-size row absorbs the leftover
                // height.
                _feat.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                _feat.Controls.Add(cb, 0, row);
                _feat.Controls.Add(val, 1, row);
                _feat.Controls.Add(hit, 2, row);
                _hitLabels.Add((name, hit));
                row++;
            }
            _feat.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _feat.ResumeLayout();
        }

        public void RefreshCounts()
        {
            // `counts` is per kind after priority classification, so an object claimed by a
            // higher-priority kind is not counted again.
            var counts = _rs.Counts(_feats);
            foreach (ListViewItem it in _fields.Items)
            {
                var k = (FieldKind)it.Tag;
                var r = _rs[k];
                it.SubItems[1].Text = !r.Enabled ? "不识别" : counts[k] == 0 ? "0 ⚠" : counts[k].ToString();
                it.SubItems[1].ForeColor = counts[k] == 0 && r.Enabled ? Color.Red : Color.Black;
                // Without this, sub-item 1 would ignore its own `ForeColor` and take the item's.
                it.UseItemStyleForSubItems = false;
            }
            var r2 = _rs[_cur];
            // This is the current rule's own match count, before any priority between kinds.
            int onCount = r2.Count(_feats);
            // Each feature's flag is flipped, counted and restored, so a row shows what the
            // opposite setting would give. Example: a checked feature with 12 hits that gives 20
            // when unchecked shows "勾 12｜不勾 20", and its tooltip says unchecking adds 8. This
            // costs one extra `Count` pass per row.
            foreach (var (name, lab) in _hitLabels)
            {
                bool was = r2.Get(name);
                // Calls `Set` on the rule directly; the checkbox is not touched, so no handler
                // fires.
                r2.Set(name, !was);
                int offCount = r2.Count(_feats);
                r2.Set(name, was);
                if (was) { lab.Text = $"勾 {onCount}｜不勾 {offCount}"; lab.ForeColor = offCount == onCount ? Color.DimGray : Color.FromArgb(160, 80, 0); }
                else { lab.Text = $"不勾 {onCount}｜勾 {offCount}"; lab.ForeColor = offCount == onCount ? Color.DimGray : Color.FromArgb(160, 80, 0); }
                _tip.SetToolTip(lab, offCount == onCount ? "勾不勾结果一样" : was ? $"取消勾选会多出 {offCount - onCount} 个对象" : $"勾选会排除 {onCount - offCount} 个对象");
            }
            _total.Text = $"{FieldRule.Title(_cur)}：本类规则命中 {onCount} 个；按优先级分类后计 {counts[_cur]} 个（标注优先于户名，化粪池/房屋优先于管线）";
        }

        /// <summary>
        /// Returns quietly when there is no pick delegate or nothing was picked. `used` counts
        /// picks found among the extracted features; if none were, the user is told why.
        /// </summary>
        void PickSamples()
        {
            var ids = _pick?.Invoke(this, _cur);
            if (ids == null || ids.Count == 0) return;
            var r = _rs[_cur];
            int used = 0;
            foreach (var id in ids)
            {
                Feat f;
                if (!_byId.TryGetValue(id, out f)) continue;
                // The rule is cleared only before its first sample, so features from layer
                // settings or a guess are replaced and later picks add to the new sample.
                if (r.Samples.Count == 0) r.Clear();
                r.AddSample(f, _feats); used++;
            }
            if (used == 0) MessageBox.Show(this, "选中的对象不是文字、线、块或圆，没法作为样例。", "拾取样例");
            Select(_cur);
        }

        /// <summary>
        /// Same as `PickSamples` for any kind, but without the message, and it switches the pane to
        /// that kind.
        /// </summary>
        public void AddSamples(FieldKind k, IEnumerable<ObjectId> ids)
        {
            var r = _rs[k];
            foreach (var id in ids)
            {
                Feat f;
                if (!_byId.TryGetValue(id, out f)) continue;
                if (r.Samples.Count == 0) r.Clear();
                r.AddSample(f, _feats);
            }
            Select(k);
        }

        /// <summary>
        /// The live working rule set, not a copy.
        /// </summary>
        public RuleSet Rules { get { return _rs; } }
    }
}
