/*
 * Holds the form's widget fields and the actions behind its secondary buttons: a layout check,
 * highlighting, automatic layer guessing, saving and loading scheme files, and finishing. Every
 * action works on the form's working copies `_rs` (rules) and `_s` (settings). After changing a
 * rule, an action calls `Select(_cur)` so the right-hand pane and the hit counts are rebuilt.
 * `Finish` writes the rules and each kind's layer lists back into `_s` and hands it out as
 * `Result`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace JieHu
{
    public partial class RulesForm
    {
        readonly ListView _fields = new ListView();
        readonly Label _title = new Label();
        readonly Label _help = new Label();
        readonly Label _total = new Label();
        readonly ListBox _samples = new ListBox();
        readonly TableLayoutPanel _feat = new TableLayoutPanel();
        readonly ToolTip _tip = new ToolTip { AutoPopDelay = 15000 };
        FieldKind _cur;
        /// <summary>
        /// Set while code changes check states itself, so the `ItemChecked` and feature
        /// `CheckedChanged` handlers return early instead of writing back into rules and
        /// recounting.
        /// </summary>
        bool _loading;
        /// <summary>
        /// One entry per feature row built by `BuildFeatures`; `RefreshCounts` writes each row's
        /// on/off hit comparison into its label.
        /// </summary>
        readonly List<(string name, Label hit)> _hitLabels = new List<(string, Label)>();

        static IEnumerable<Control> Walk(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (var d in Walk(x)) yield return d;
            }
        }

        /// <summary>
        /// Lists the text of visible buttons and checkboxes whose measured text plus padding is
        /// wider than the control (18 px for a checkbox, 8 px for a button), or that stick out of
        /// the parent's client area by more than 1 px. Example: a checkbox 110 px wide with text
        /// measuring 100 px gives 118 &gt; 110, so it is listed.
        /// </summary>
        public List<string> Clipped()
        {
            return Walk(this)
                .Where(c => (c is Button || c is CheckBox) && c.Visible && c.Parent != null && c.Parent.Visible)
                .Where(c => TextRenderer.MeasureText(c.Text, c.Font).Width + (c is CheckBox ? 18 : 8) > c.Width
                         || c.Right > c.Parent.ClientSize.Width + 1
                         || c.Bottom > c.Parent.ClientSize.Height + 1)
                .Select(c => c.Text).ToList();
        }

        public string FieldCountText(FieldKind k)
        {
            // `First` throws if no row carries kind `k` as its `Tag`.
            return _fields.Items.Cast<ListViewItem>().First(i => (FieldKind)i.Tag == k).SubItems[1].Text;
        }

        void Highlight()
        {
            var r = _rs[_cur];
            var ids = _feats.Where(r.Match).Select(f => f.Id).ToList();
            _highlight?.Invoke(this, ids, FieldRule.Title(_cur));
        }

        /// <summary>
        /// The guess is applied to a throwaway clone of `_s`, so the settings stay unchanged. Only
        /// the current kind's rule is taken from the rebuilt set, and it keeps the existing
        /// `Enabled` flag so the user's checkbox survives.
        /// </summary>
        void AutoGuess()
        {
            if (_guess == null) return;
            var g = _guess();
            var dst = _s.Clone();
            LayerGuess.Apply(g, dst);
            var r = RuleSet.FromLayers(dst)[_cur];
            int idx = _rs.Rules.FindIndex(x => x.Kind == _cur);
            r.Enabled = _rs.Rules[idx].Enabled;
            _rs.Rules[idx] = r;
            Select(_cur);
        }

        /// <summary>
        /// Same as `AutoGuess`, but replaces every rule. Each old `Enabled` flag is copied onto the
        /// fresh rule before the swap.
        /// </summary>
        void AutoAll()
        {
            if (_guess == null) return;
            var g = _guess();
            var dst = _s.Clone();
            LayerGuess.Apply(g, dst);
            var fresh = RuleSet.FromLayers(dst);
            for (int i = 0; i < _rs.Rules.Count; i++)
            {
                fresh[_rs.Rules[i].Kind].Enabled = _rs.Rules[i].Enabled;
                _rs.Rules[i] = fresh[_rs.Rules[i].Kind];
            }
            Select(_cur);
            MessageBox.Show(this, g.Report + "\n\n已按判断结果填好，请逐类看命中数，必要时点「高亮命中」核对。", "全部自动");
        }

        // ---- 方案保存与载入 ----
        static string SchemeDir
        {
            // Scheme files live under the user's roaming application-data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HuGuanTong", "方案"); }
        }

        void SaveScheme()
        {
            // Created first so the dialog's `InitialDirectory` exists; this does nothing if the
            // folder is already there.
            Directory.CreateDirectory(SchemeDir);
            using (var d = new SaveFileDialog { Title = "保存识别方案", Filter = "户管通方案 (*.hgrule)|*.hgrule",
                InitialDirectory = SchemeDir, FileName = "我的方案.hgrule" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                File.WriteAllText(d.FileName, ToXml(_rs.Rules), Encoding.UTF8);
            }
        }

        void LoadScheme()
        {
            Directory.CreateDirectory(SchemeDir);
            using (var d = new OpenFileDialog { Title = "载入识别方案", Filter = "户管通方案 (*.hgrule)|*.hgrule", InitialDirectory = SchemeDir })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var rules = FromXml(File.ReadAllText(d.FileName, Encoding.UTF8));
                    // A file with a different rule count throws before `_rs` is touched, so the
                    // catch below reports it and the current rules stay.
                    if (rules.Count != Kinds.Length) throw new Exception("方案文件不完整");
                    _rs.Rules.Clear();
                    _rs.Rules.AddRange(rules);
                    // Keeps the `ItemChecked` handler from writing back and recounting once per
                    // row while the checkboxes are synced to the loaded rules.
                    _loading = true;
                    foreach (ListViewItem it in _fields.Items)
                        it.Checked = _rs[(FieldKind)it.Tag].Enabled;
                    _loading = false;
                    Select(_cur);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "载入失败：" + ex.Message, "载入方案");
                }
            }
        }

        public static string ToXml(List<FieldRule> r) { return RuleSet.ToXml(r); }
        public static List<FieldRule> FromXml(string xml) { return RuleSet.FromXml(xml); }

        public void Finish(Next next)
        {
            // Collects enabled rules that match nothing. Well is exempt from this warning.
            var empty = _rs.Rules.Where(r => r.Enabled && r.Kind != FieldKind.Well && r.Count(_feats) == 0)
                .Select(r => r.Name).ToList();
            // Asks for confirmation only while the form is visible; on a hidden form it saves
            // without asking.
            if (empty.Count > 0 && Visible &&
                MessageBox.Show(this, string.Join("、", empty) + " 一个都没命中，确定保存吗？", "识别规则",
                    MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The rule list is assigned as is, and the per-kind layer lists are copied out of the
            // matching rules.
            _s.CustomRules = _rs.Rules;
            _s.PipeLayers = _rs[FieldKind.Pipe].Layers.ToList();
            _s.LabelLayers = _rs[FieldKind.Label].Layers.ToList();
            _s.NameLayers = _rs[FieldKind.Name].Layers.ToList();
            _s.HouseLayers = _rs[FieldKind.House].Layers.ToList();
            _s.SepticLayers = _rs[FieldKind.Septic].Layers.ToList();
            _s.WellLayers = _rs[FieldKind.Well].Layers.ToList();
            Result = _s;
            After = next;
            DialogResult = DialogResult.OK;
            // `DialogResult` is set either way; `Close` is called only when shown.
            if (Visible) Close();
        }
    }
}
