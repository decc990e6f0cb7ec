/*
 * Collects a student account name and password, with an optional first-use mode that asks for the
 * password twice and makes the dialog taller. The mode buttons call SetFirstUse, which sets the
 * first flag, header copy, submit label, window height and hint. Clicking Submit runs SubmitAsync,
 * which validates the input and then awaits the injected login delegate. On success the returned
 * session goes into Session and the dialog closes with OK. Both methods do nothing while Busy.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace RalriVo {
    sealed class StudentLoginDialog : AccountTaskDialog {
        public AccountSession Session;
        internal readonly TextBox AccountName, Password, RepeatPassword;
        internal readonly CheckBox Remember;
        private readonly Button loginMode, firstMode;
        private readonly Control repeatRow;
        /// <summary>
        /// Called as login(name, password, isFirst, remember). Any exception it throws becomes the
        /// status message.
        /// </summary>
        private readonly Func<string, string, bool, bool, Task<AccountSession>> login;
        private readonly bool allowRegistration;
        /// <summary>
        /// Can be true only when registration is allowed. SubmitAsync reads it to choose the
        /// validation rules.
        /// </summary>
        private bool first;

        internal StudentLoginDialog(Func<string, string, bool, bool, Task<AccountSession>> login, string suggested, bool allowRegistration = true)
            : base("方块英语 · 账号登录", "登录你的账号", "使用原账号名，继续你的角色资料。", "登录账号", 580) {
            this.login = login;
            this.allowRegistration = allowRegistration;
            // The mode switch is hidden when registration is off, and SetFirstUse then forces
            // login mode anyway.
            var modes = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 19), Visible = allowRegistration };
            loginMode = AccountDialogStyle.Button("已有账号", false); firstMode = AccountDialogStyle.Button("首次使用", false);
            loginMode.Name = "login-mode"; firstMode.Name = "first-mode";
            loginMode.Margin = Padding.Empty; firstMode.Margin = new Padding(8, 0, 0, 0);
            loginMode.Click += delegate { SetFirstUse(false); }; firstMode.Click += delegate { SetFirstUse(true); };
            modes.Controls.Add(loginMode); modes.Controls.Add(firstMode); AddBody(modes);
            AccountName = AccountDialogStyle.Input("student-account", "账号名", 16);
            AccountName.Text = suggested ?? "";
            Password = AccountDialogStyle.Input("student-password", "登录密码", 128, true);
            RepeatPassword = AccountDialogStyle.Input("student-repeat-password", "确认新密码", 128, true);
            AddBody(AccountDialogStyle.FieldRow("账号名", AccountName));
            AddBody(AccountDialogStyle.FieldRow("密码", Password));
            repeatRow = AccountDialogStyle.FieldRow("再次输入密码", RepeatPassword);
            AddBody(repeatRow);
            Remember = new CheckBox { Text = "记住这台电脑（更新后自动登录）", Checked = true, AutoSize = true, Name = "remember-device", Margin = new Padding(0, 0, 0, 12) };
            AddBody(Remember);
            // Sets the initial login-mode state only after every control exists, since SetFirstUse
            // touches repeatRow, Header and Submit.
            SetFirstUse(false);
            Submit.Click += async delegate { await SubmitAsync(); };
            Shown += delegate { if (!PreviewMode) { AccountName.Focus(); } };
        }

        internal void SetFirstUse(bool value) {
            if (Busy) { return; } first = value && allowRegistration; repeatRow.Visible = first;
            var loginButton = (ChromeButton)loginMode; var firstButton = (ChromeButton)firstMode; loginButton.Tone = ChromeTone.Quiet; firstButton.Tone = ChromeTone.Quiet;
            loginButton.Chosen = !first; firstButton.Chosen = first;
            Header.SetCopy(first ? "设置密码，绑定角色" : "登录你的账号", first ? "用原账号名完成首次绑定，继续原来的角色。" : "使用原账号名，继续你的角色资料。");
            Submit.Text = first ? "设置密码并绑定" : "登录账号";
            // The scale is the first row height of the first child table divided by the header's
            // layout height. This assumes Controls[0] is a TableLayoutPanel.
            var scale = ((TableLayoutPanel)Controls[0]).RowStyles[0].Height / AccountBrandHeader.LayoutHeight;
            var workingArea = Screen.FromControl(this).WorkingArea;
            // Asks for 580 or 660 times scale, rounded up, so a scale of 1.5 in first-use mode
            // gives 990. The result is capped so the whole window, including its frame, fits the
            // screen's working area less 32 pixels.
            ClientSize = new Size(ClientSize.Width, Math.Min(workingArea.Height - 32 - (Height - ClientSize.Height), (int)Math.Ceiling((first ? 660 : 580) * scale)));
            SetStatus(!allowRegistration ? "请使用已绑定的账号。首次绑定请在局域网完成。" : first ? "密码至少 6 位；已绑定的账号请切回“已有账号”。" : "第一次使用请选择“首次使用”，设置自己的密码。");
        }

        internal async Task SubmitAsync() {
            if (Busy) { return; }
            var name = AccountName.Text.Trim();
            // The \A and \z anchors make the whole trimmed name match 1–16 ASCII letters, digits
            // or underscores.
            if (!Regex.IsMatch(name, "\\A[A-Za-z0-9_]{1,16}\\z")) { SetStatus("账号名为 1–16 位英文字母、数字或下划线。", true); AccountName.Focus(); return; }
            // Login mode only needs a non-empty password, while first-use needs at least 6
            // characters. The password is not trimmed.
            if (string.IsNullOrEmpty(Password.Text) || first && Password.Text.Length < 6) { SetStatus(first ? "请设置至少 6 位的密码。" : "请输入登录密码。", true); Password.Focus(); return; }
            if (first && Password.Text != RepeatPassword.Text) { SetStatus("两次密码不一致，请重新检查。", true); RepeatPassword.Focus(); return; }
            // Captures the password and mode before clearing both boxes, so every attempt, even a
            // failed one, needs the password typed again.
            var password = Password.Text; var isFirst = first; Password.Clear(); RepeatPassword.Clear();
            SetBusy(true, isFirst ? "正在绑定…" : "正在登录…"); SetStatus("正在验证账号，请稍候。");
            var remember = Remember.Checked;
            // On failure the submit label is restored from the captured mode, not the current one.
            try { Session = await login(name, password, isFirst, remember); SetBusy(false, "登录账号"); DialogResult = DialogResult.OK; Close(); }
            catch (Exception error) { SetBusy(false, isFirst ? "设置密码并绑定" : "登录账号"); SetStatus(error.Message, true); Password.Focus(); }
        }
    }
}
