/*
 * Login dialog that shows one of two layouts based on the license state held in _st. A valid state
 * lists the account, expiry and machine id, with close, log-out and account-page buttons. Any
 * other state asks for an account and password. Build clears and rebuilds every control, so it
 * runs again whenever _st changes, after a successful login or a log-out. DoLogin calls
 * Lic.Activate and either stores the valid state and rebuilds, or shows the returned reason.
 * Callers read the result through DialogResult and Message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace JieHu
{
    /// <summary>户管通登录窗口：土木9527账号，和智能助手们同一个登录。</summary>
    public class LoginForm : Form
    {
        /// <summary>
        /// Null or invalid selects the login layout. It is replaced after login or log-out, before
        /// Build reruns.
        /// </summary>
        private Lic.State _st;
        public string Message => _msg.Text;

        private readonly TextBox _login = new();
        private readonly TextBox _pwd = new() { UseSystemPasswordChar = true };
        private readonly Label _msg = new()
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(185, 28, 28),
            MaximumSize = new Size(460, 0),
        };

        public LoginForm(Lic.State st)
        {
            _st = st;
            // Layout stays suspended while Build adds controls, so the auto-sizing form lays out
            // once at ResumeLayout.
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Font = new Font("Microsoft YaHei UI", 9.5f);
            Text = "户管通 - 账号与授权";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;
            Padding = new Padding(18, 14, 18, 12);
            Build();
            ResumeLayout(true);
        }

        private void Build()
        {
            // Clearing first lets Build run again on the same form. The table must end up as
            // Controls[0], because wide and btn look it up there.
            Controls.Clear();
            var t = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Controls.Add(t);

            // 底部按钮行：不换行
            var bar = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 12, 0, 0),
            };

            // A null state is treated like an unlicensed one.
            if (_st != null && _st.Valid)
            {
                // —— 已授权：账号与有效期
                wide(label("已授权", bold: true, Color.FromArgb(22, 120, 60)));
                t.Controls.Add(label("账号"));
                t.Controls.Add(label(_st.Account));
                t.Controls.Add(label("有效期至"));
                t.Controls.Add(label(_st.ExpiresText));
                t.Controls.Add(label("本机编号"));
                t.Controls.Add(label(Lic.MachineId, color: Color.Gray));
                // Shown only when the state reports grace use, matching the label's offline
                // notice.
                if (_st.InGrace)
                    wide(label($"暂时连不上授权服务器，离线可继续使用（最多 {14} 天）。", color: Color.FromArgb(180, 83, 9)));
                wide(label("换电脑前先「退出登录」，释放这台电脑占用的名额。", color: Color.Gray));
                wide(bar);
                btn("关闭", (o, e) => { DialogResult = DialogResult.OK; Close(); }, primary: true);
                btn("退出登录", (o, e) =>
                {
                    if (MessageBox.Show(this, "退出后这台电脑不能再用户管通，直到重新登录。确定退出？",
                            "退出登录", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    // After deactivation the form switches to the login layout in place. It
                    // replaces _st with an invalid state whose 未登录 reason the message line hides,
                    // then rebuilds.
                    Lic.Deactivate();
                    _st = new Lic.State { Reason = "未登录" };
                    Build();
                });
                btn("我的账号（网页）", (o, e) => Open(Lic.AccountUrl));
                // Controls[0] is the 关闭 button because it was added first, so Enter closes the
                // dialog.
                AcceptButton = (IButtonControl)bar.Controls[0];
                return;
            }

            // —— 未授权：账号 + 密码
            wide(label("登录土木9527账号", bold: true));
            wide(label("户管通使用土木9527网站账号授权（和智能拾字、智取CAD、智绘管测同一个账号）。"
                     + "第一次使用：先到网站注册账号并申请「户管通」，审批通过后在这里登录。", color: Color.FromArgb(90, 96, 108)));
            t.Controls.Add(label("账号"));
            _login.Width = 260;
            // Prefills the last used account from Lic.
            _login.Text = Lic.LastLogin;
            _login.Margin = new Padding(0, 4, 0, 4);
            t.Controls.Add(_login);
            t.Controls.Add(label("密码"));
            _pwd.Width = 260;
            _pwd.Margin = new Padding(0, 4, 0, 4);
            t.Controls.Add(_pwd);
            wide(label("账号是注册时用的手机号或邮箱。", color: Color.Gray));
            _msg.Margin = new Padding(0, 6, 0, 0);
            // The 未登录 reason is the plain not-logged-in case and shows nothing. Any other reason
            // from an earlier check appears in red.
            _msg.Text = _st == null || _st.Reason == "未登录" ? "" : _st.Reason;
            wide(_msg);
            wide(bar);
            var ok = btn("登录", (o, e) => DoLogin(), primary: true);
            btn("去网站注册 / 申请", (o, e) => Open(Lic.ApplyUrl));
            btn("取消", (o, e) => { DialogResult = DialogResult.Cancel; Close(); });
            AcceptButton = ok;
            // Focus goes to the password box when the account is already filled in.
            ActiveControl = _login.Text == "" ? _login : _pwd;
        }


        private void DoLogin()
        {
            // The account is trimmed only for this empty check; the untrimmed text is sent to
            // Activate.
            if (_login.Text.Trim() == "" || _pwd.Text == "")
            {
                _msg.Text = "请输入账号和密码。";
                return;
            }
            // The form is disabled and refreshed so the waiting text paints before the blocking
            // Activate call. The finally block restores it even if Activate throws, and the
            // exception then propagates.
            UseWaitCursor = true;
            Enabled = false;
            _msg.ForeColor = Color.Gray;
            _msg.Text = "正在登录……";
            Refresh();
            Lic.State st;
            try { st = Lic.Activate(_login.Text, _pwd.Text); }
            finally { UseWaitCursor = false; Enabled = true; _msg.ForeColor = Color.FromArgb(185, 28, 28); }

            // On success the form rebuilds into the licensed view and logs the account and expiry.
            // On failure only the password is cleared and the reason is shown.
            if (st.Valid)
            {
                _st = st;
                Build();
                Log.W("户管通已授权：账号 " + st.Account + "，有效期至 " + st.ExpiresText + "。");
            }
            else
            {
                _pwd.Text = "";
                _msg.Text = st.Reason;
            }
        }

        private static void Open(string url)
        {
            // Failures to launch the browser are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // —— 小工具
        private Label label(string s, bool bold = false, Color? color = null) => new()
        {
            Text = s,
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            Margin = new Padding(0, 6, 8, 4),
            ForeColor = color ?? Color.FromArgb(40, 44, 52),
            Font = bold ? new Font(Font.FontFamily, 12f, FontStyle.Bold) : Font,
        };

        // 跨两列
        private void wide(Control c)
        {
            var t = (TableLayoutPanel)Controls[0];
            t.Controls.Add(c);
            // A spanned control fills a whole row, so the next plain label starts a fresh
            // label/value pair.
            t.SetColumnSpan(c, 2);
        }

        /// <summary>
        /// Adds the button to the table's last control, which must be the button bar. Callers
        /// therefore call wide(bar) before any btn. Buttons appear left to right in call order.
        /// </summary>
        private Button btn(string s, EventHandler h, bool primary = false)
        {
            var b = new Button
            {
                Text = s,
                AutoSize = true,
                MinimumSize = new Size(88, 30),
                Margin = new Padding(0, 0, 8, 0),
                FlatStyle = FlatStyle.System,
            };
            b.Click += h;
            ((FlowLayoutPanel)Controls[0].Controls[Controls[0].Controls.Count - 1]).Controls.Add(b);
            return b;
        }
    }
}
