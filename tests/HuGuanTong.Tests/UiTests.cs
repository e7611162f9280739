/*
 * Drives the WinForms parts under Xvfb. It covers the household panel's list, filter, selection
 * and hints, and colour overrides by household, by status and when switched off. It also covers
 * the rules dialog's counts and learning, whose saved rules then drive a scan, and the login form
 * and licence refusals. Display, ColorOverrule.Map and Session.Changed are static, so tests reset
 * or unsubscribe them at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace JieHu.Tests
{
    /// <summary>Windows run under Xvfb.</summary>
    public class UiTests
    {
        /// <summary>
        /// Yields every descendant control depth-first, so tests can find text boxes, combo boxes
        /// and buttons without knowing the layout.
        /// </summary>
        static IEnumerable<Control> Walk(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (var y in Walk(x)) yield return y; } }

        [Fact]
        public void PanelListsFiltersSelectsAndHints()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            // With b's septic erased, 2号 is the household that shows a problem.
            d.Erase(b.Septic);
            var s = d.Session;
            s.Refresh(true);
            // HG's first open: nothing recognised yet, so the layers are checked and the drawing scanned.
            Assert.True(s.W.Labels.Count == 0 || s.M.H.Values.All(h => h.Labels.Count == 0 && h.Pipes.Count == 0));
            // The default layers already exist, so no layer guess is made.
            Assert.Null(s.AutoLayersIfEmpty());
            s.Scan(null);
            using (var f = new Form())
            {
                var p = new PanelControl { Dock = DockStyle.Fill };
                f.Controls.Add(p); f.Show();
                p.UpdateFrom(s);
                Session.Changed += p.UpdateFrom;     // as UiCommands.Init joins the panel
                Assert.Equal(new[] { "● 1号", "● 2号" }, p.List.Items.Cast<ListViewItem>().Select(i => i.Text));
                // The sub-items hold the status, then the DN110 and DN160 lengths, 10 and 18, for
                // 1号.
                Assert.Equal(("· 建议", "10", "18"), (p.List.Items[0].SubItems[1].Text, p.List.Items[0].SubItems[2].Text, p.List.Items[0].SubItems[3].Text));
                // Sub-item 4 holds the problem text.
                Assert.Equal(("✖ 问题", "无化粪池"), (p.List.Items[1].SubItems[1].Text, p.List.Items[1].SubItems[4].Text));
                Assert.Equal("2 户 · 标注 4/4", p.StepText(2));
                Walk(p).OfType<ComboBox>().Single().SelectedIndex = 1;   // 有问题
                Assert.Equal(new[] { "● 2号" }, p.List.Items.Cast<ListViewItem>().Select(i => i.Text));
                // Selecting a row sets the session's current household, which here is b.
                p.List.Items[0].Selected = true;
                Assert.Equal(Drawing.Hid(b.Name), s.Current);
                // The hint names the household and problem, then gives advice on the next line.
                Assert.StartsWith("2号：无化粪池\r\n→ 没配上化粪池", p.HintText);
                Assert.Equal("确认 0/2 · 问题 1", p.StepText(3));
                // Changed is static, so the disposed panel must be unsubscribed or later tests
                // would call into it.
                Session.Changed -= p.UpdateFrom;
            }
        }

        [Fact]
        public void ColouringByHouseholdAndByStatusAndOff()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            // A pipe and a malformed label far from both houses, belonging to no household.
            var loose = d.Pline(d.PipeL, false, 4, 60, 0, 70, 0);
            var bad = d.Text(d.PipeL, "DN110-x", 65, 1);
            var s = d.Session; s.Scan(null);
            s.Confirm(Drawing.Hid(b.Name));
            Display.On = true; Display.Md = Display.Mode.ByHousehold;
            Display.Update(s);
            // The override map is keyed by entity, and the first item of each entry is the colour
            // applied.
            EntityColor C(ObjectId id) => ColorOverrule.Map[id].Item1;
            (int, int, int) Rgb(EntityColor c) => (c.Red, c.Green, c.Blue);
            var ha = s.M.Of(Drawing.Hid(a.Name));
            foreach (var id in new[] { a.Pipe110, a.Pipe160, a.Label110, a.Label160, a.Septic, a.Well, a.Name })
                Assert.Equal((ha.Color.R, ha.Color.G, ha.Color.B), Rgb(C(id)));
            // Unassigned items are grey and bad labels are red.
            Assert.Equal((150, 150, 150), Rgb(C(loose)));
            Assert.Equal((225, 35, 35), Rgb(C(bad)));
            Display.Md = Display.Mode.ByStatus;
            Display.Update(s);
            // In status mode, b (confirmed) is green and a (only suggested) is yellow.
            Assert.Equal((40, 170, 70), Rgb(C(b.Pipe110)));   // confirmed: green
            Assert.Equal((235, 175, 0), Rgb(C(a.Pipe110)));   // suggested: yellow
            Display.On = false;
            Display.Update(s);
            // Switching the display off removes every override.
            Assert.Empty(ColorOverrule.Map);
        }

        [Fact]
        public void RulesDialogCountsLearnsFromSamplesAndItsRulesDriveTheNextScan()
        {
            var d = new Drawing();
            var a = d.House("1号", 0); var b = d.House("2号", 20);
            // Two extra labels on the 标注 layer, which is not a pipe layer, so the default count
            // stays at 4.
            var la = d.Text("标注", "DN110-6", 15, 2.8); d.Text("标注", "DN110-7.5", 15, 22.8);
            var s = d.Session;
            List<Feat> feats;
            using (var tr = d.Db.TransactionManager.StartTransaction()) { feats = RuleSet.Scan(d.Db, tr); tr.Commit(); }
            using (var f = new RulesForm(s.S, feats, null, null, null))
            {
                Assert.Equal(("4", "4", "2", "2"), (f.FieldCountText(FieldKind.Pipe), f.FieldCountText(FieldKind.Label), f.FieldCountText(FieldKind.Name), f.FieldCountText(FieldKind.Well)));
                // A sample from 标注 narrows the label rule to that layer alone, which leaves 2.
                f.AddSamples(FieldKind.Label, new[] { la });
                Assert.Equal("2", f.FieldCountText(FieldKind.Label));          // only the 标注 layer now
                f.Rules[FieldKind.Label].Layers.Add(d.PipeL);
                f.RefreshCounts();
                // With the pipe layer added back, all 6 labels match.
                Assert.Equal("6", f.FieldCountText(FieldKind.Label));
                var tb = Walk(f).OfType<TextBox>().Single(x => x.Text == f.Rules[FieldKind.Label].TextPattern);
                var pat = tb.Text;
                // A half-typed pattern is not a valid regex, and it shows "0 ⚠" instead of
                // throwing.
                tb.Text = @"^DN(";                                             // a group half typed matches nothing
                Assert.Equal("0 ⚠", f.FieldCountText(FieldKind.Label));
                tb.Text = @"^DN(\d+)-";
                Assert.Equal("6", f.FieldCountText(FieldKind.Label));
                // The learned pattern is restored before finishing, so that pattern is what gets
                // saved.
                tb.Text = pat;
                f.Finish(RulesForm.Next.None);
                s.SaveSettings(f.Result);
            }
            Assert.True(JhSettings.LoadLocal().HasCustomRules);
            var r = s.Scan(null);
            // All 6 labels are found and assigned, and a's DN110 total becomes 10 + 6 = 16.
            Assert.Equal((6, 6), (r.Labels, r.LabelsAssigned));
            Assert.Equal(16.0, s.M.Of(Drawing.Hid(a.Name)).S110);
            var back = RulesForm.FromXml(RulesForm.ToXml(s.S.CustomRules)).Single(x => x.Kind == FieldKind.Label);
            // The rules round-trip through XML with the learned pattern, text matching and both
            // layers intact.
            Assert.Equal((@"^DN\d+(?:\.\d+)?-\d+(?:\.\d+)?$", true), (back.TextPattern, back.UseText));
            Assert.Equal(new[] { "标注", d.PipeL }, back.Layers);
        }

        [Fact]
        public void LoginRefusesEmptyFieldsAndEndsRefusedWithTheServerOutOfReach()
        {
            using (var f = new LoginForm(new Lic.State { Reason = "未登录" }))
            {
                f.Show();
                var boxes = Walk(f).OfType<TextBox>().ToList();
                var login = Walk(f).OfType<Button>().Single(x => x.Text == "登录");
                // With both fields empty, clicking login only shows the prompt.
                boxes[0].Text = ""; boxes[1].Text = "";
                login.PerformClick();
                Assert.Equal("请输入账号和密码。", f.Message);
                boxes[0].Text = "13800000000"; boxes[1].Text = "secret";
                login.PerformClick();
                // With the server out of reach, the form reports it, clears the password and
                // leaves the licence invalid.
                Assert.StartsWith("连不上授权服务器", f.Message);
                Assert.Equal("", boxes[1].Text);
                Assert.False(Lic.Current(false).Valid);
            }
        }

        [Fact]
        public void GatedCommandWithoutLicenceWritesTheRefusalAndChangesNothing()
        {
            var d = new Drawing();
            var a = d.House("1号", 0);
            var outp = new StringWriter(); var old = Console.Out; Console.SetOut(outp);
            // Without a licence, Scan and AutoLayers print the full refusal, while Login prints a
            // shorter one.
            try { new CoreCommands().Scan(); new CoreCommands().AutoLayers(); new LicenseCommands().Login(); }
            finally { Console.SetOut(old); }
            Assert.Equal("\n户管通未授权：未登录。请在 AutoCAD 中输入 HGLOGIN 登录土木9527账号。\n户管通未授权：未登录。请在 AutoCAD 中输入 HGLOGIN 登录土木9527账号。\n未授权：未登录", outp.ToString());
            // Nothing was written: the label has no tag and the drawing has no SETTINGS entry.
            Assert.Null(d.TagOf(a.Label110));
            using (var tr = d.Db.TransactionManager.StartTransaction()) { Assert.Null(Nod.GetString(tr, d.Db, "SETTINGS")); tr.Commit(); }
        }
    }
}
