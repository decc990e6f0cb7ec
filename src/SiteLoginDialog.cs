/*
 * Builds the website sign-in dialog: an options panel with four mode radios and their fields, plus
 * a hidden pairing panel showing a confirmation code with buttons to reopen, copy or change the
 * browser. The Show methods switch between these layouts and resize the form.
 * ConfirmOnWebsiteAsync loops over pairings: it starts one on a worker thread, shows its code,
 * waits for the website exchange, and starts a new one after a browser change. PairingAttempt lets
 * only one of that change and the exchange win. UseSingleEntry switches to a one-path flow that
 * submits as soon as the form is shown.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriVo
{
    internal sealed partial class SiteLoginDialog : AccountTaskDialog
    {
        private const string OpenCaption = "打开浏览器";
        private const string HeaderDetail = "用鼓捣星球账号登录。";

        /// <summary>
        /// This is a design height, scaled by FitHeight like the per-mode heights in ShowChoices.
        /// </summary>
        private const int SingleEntryHeight = 421;

        /// <summary>
        /// Called for every attempt except role creation, to obtain the client the attempt will
        /// use.
        /// </summary>
        private readonly Func<CancellationToken, Task<AccountClient>> prepare;
        /// <summary>
        /// Called just before a website exchange or a role creation, with the token of that step.
        /// </summary>
        private readonly Action<CancellationToken> beforeExchange;
        private readonly WebsiteLoginClient website;
        /// <summary>
        /// When the constructor receives null, openBrowser falls back to a shell launch and
        /// copyText falls back to the clipboard.
        /// </summary>
        private readonly Action<Uri> openBrowser;
        private readonly Action<string> copyText;
        private readonly TableLayoutPanel options;
        private readonly FlowLayoutPanel modes;
        private readonly RadioButton linked;
        private readonly RadioButton enroll;
        private readonly RadioButton firstLink;
        private readonly RadioButton legacy;
        private readonly TextBox roleName;
        private readonly TextBox account;
        private readonly TextBox password;
        private readonly CheckBox remember;
        private readonly Label help;
        private readonly Label code;
        private readonly Label siteNickname;
        private readonly Button copy;
        private readonly Button copyLink;
        private readonly Button reopen;
        private readonly Button changeBrowser;
        private readonly Control roleNameRow;
        private readonly Control siteNicknameRow;
        private readonly Control accountRow;
        private readonly Control passwordRow;
        private readonly Control pairingPanel;
        private readonly LinkLabel otherBrowser;
        /// <summary>
        /// Set by UseSingleEntry. It hides the mode radios and sends failures to the retry screen
        /// or the role-creation screen.
        /// </summary>
        private bool singleEntry;
        private bool gameRoleSetup;
        /// <summary>
        /// Holds the roleless session, and setupClient the client that produced it, from
        /// ShowRoleSetup until a successful submit or an expiry error clears them.
        /// </summary>
        private AccountSession roleSetup;
        private AccountClient setupClient;
        internal AccountSession Session { get; private set; }
        internal AccountClient Client { get; private set; }
        /// <summary>
        /// The pairing currently on screen, read by the copy and reopen handlers; it is null before
        /// a code arrives and after each round ends.
        /// </summary>
        private WebsiteLoginClient.Pairing pairing;
        /// <summary>
        /// The token source of the running attempt, or null when idle; Current compares against it
        /// by reference.
        /// </summary>
        private CancellationTokenSource request;
        /// <summary>
        /// Set only while ConfirmOnWebsiteAsync is working on a pairing; ChangeBrowser uses it to
        /// claim the race.
        /// </summary>
        private PairingAttempt pairingAttempt;

        // One pairing is being worked on. Browser changing is race-narrowed,
        // not banned: a switch that loses the race to the exchange lets the
        // exchange complete instead of abandoning it.
        private sealed class PairingAttempt : IDisposable
        {
            private const int Waiting = 0;
            private const int Exchanging = 1;
            private const int ChangingBrowser = 2;
            private readonly CancellationTokenSource cancellation;
            /// <summary>
            /// Stage leaves Waiting only through CompareExchange, and only toward Exchanging or
            /// ChangingBrowser, so whichever of the two arrives first keeps the attempt.
            /// </summary>
            private int stage;

            // The parent is the operation's lifetime: cancelling it cancels
            // the pairing too.
            internal PairingAttempt(CancellationToken lifetime)
            {
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            }

            internal CancellationToken Token { get { return cancellation.Token; } }

            // Set only when CancelForBrowserChange below won the race.
            internal bool BrowserChanged { get { return Volatile.Read(ref stage) == ChangingBrowser; } }

            internal bool CancelForBrowserChange()
            {
                // This fails once the exchange has begun, so a pairing already confirmed on the
                // website is never cancelled underneath it.
                if (Interlocked.CompareExchange(ref stage, ChangingBrowser, Waiting) != Waiting)
                    return false;
                cancellation.Cancel();
                return true;
            }

            internal void BeginExchange(CancellationToken token)
            {
                // The delegate throws, before beforeExchange runs, either when the exchange token
                // is already cancelled or when a browser change has already claimed the attempt.
                token.ThrowIfCancellationRequested();
                if (Interlocked.CompareExchange(ref stage, Exchanging, Waiting) != Waiting)
                    throw new OperationCanceledException(token);
            }

            public void Dispose() { cancellation.Dispose(); }
        }

        internal SiteLoginDialog(Func<CancellationToken, Task<AccountClient>> prepare,
                                 Action<CancellationToken> beforeExchange,
                                 string suggested, WebsiteLoginClient website = null,
                                 Action<Uri> openBrowser = null, Action<string> copyText = null)
            : base("synevo · 登录", "登录", HeaderDetail, OpenCaption, 502)
        {
            this.prepare = prepare;
            this.beforeExchange = beforeExchange;
            this.website = website ?? new WebsiteLoginClient();
            this.openBrowser = openBrowser ?? OpenInBrowser;
            this.copyText = copyText ?? Clipboard.SetText;
            Name = "SiteLoginDialog";

            options = Stack();
            modes = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.TopDown,
                Margin = new Padding(0, 0, 0, 10)
            };
            linked = Choice("site-login-mode", "使用已有角色");
            enroll = Choice("site-enroll-mode", "新玩家，创建角色");
            firstLink = Choice("site-link-mode", "关联已有的旧角色");
            legacy = Choice("legacy-login-mode", "临时用旧 MC 账号登录");
            modes.Controls.Add(linked);
            modes.Controls.Add(enroll);
            modes.Controls.Add(firstLink);
            modes.Controls.Add(legacy);
            StackRow(options, modes);

            help = AccountDialogStyle.Label("", true);
            help.Name = "site-mode-help";
            help.Margin = new Padding(0, 0, 0, 12);
            StackRow(options, help);
            roleName = AccountDialogStyle.Input("site-role-name", "新游戏角色名", 16, false);
            roleNameRow = AccountDialogStyle.FieldRow("游戏角色名", roleName,
                "1–16 位英文字母、数字或下划线");
            StackRow(options, roleNameRow);
            TableLayoutPanel siteName = Stack();
            siteName.Margin = new Padding(0, 0, 0, 14);
            StackRow(siteName, AccountDialogStyle.Label("鼓捣星球昵称", true));
            siteNickname = AccountDialogStyle.Label("", false);
            siteNickname.Name = "site-verified-name";
            siteNickname.Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold);
            siteNickname.AutoSize = false;
            siteNickname.Height = 44;
            siteNickname.TextAlign = ContentAlignment.MiddleLeft;
            siteNickname.AutoEllipsis = true;
            // Site names are arbitrary display strings; a name shaped like an
            // accelerator would draw an underline nobody typed.
            siteNickname.UseMnemonic = false;
            StackRow(siteName, siteNickname);
            StackRow(siteName, AccountDialogStyle.Label("游戏名会自动生成，创建后就固定。", true));
            siteNicknameRow = siteName;
            StackRow(options, siteNicknameRow);
            account = AccountDialogStyle.Input("site-mc-account", "原 MC 账号名", 32, false);
            // The suggested name is used only if it passes the friend-account check; otherwise the
            // field starts empty.
            account.Text = AccountClient.IsFriendAccount(suggested) ? suggested : "";
            password = AccountDialogStyle.Input("site-mc-password", "原 MC 密码", 128, true);
            accountRow = AccountDialogStyle.FieldRow("原 MC 账号名", account, null);
            passwordRow = AccountDialogStyle.FieldRow("原 MC 密码", password, null);
            StackRow(options, accountRow);
            StackRow(options, passwordRow);
            remember = new CheckBox
            {
                Name = "site-remember-device",
                Text = "记住这台电脑",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 6)
            };
            StackRow(options, remember);
            otherBrowser = new LinkLabel
            {
                Name = "site-other-browser",
                Text = "用其他浏览器",
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 6),
                LinkColor = AccountDialogStyle.Accent,
                VisitedLinkColor = AccountDialogStyle.Accent,
                ActiveLinkColor = AccountDialogStyle.Text,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            otherBrowser.LinkClicked += OnOpenOtherBrowser;
            StackRow(options, otherBrowser);
            AddBody(options);

            // This local shadows the pairing field inside the constructor; the panel built here is
            // kept as pairingPanel.
            TableLayoutPanel pairing = Stack();
            Label codeTitle = AccountDialogStyle.Label("登录码", true);
            codeTitle.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            codeTitle.Margin = new Padding(0, 0, 0, 6);
            StackRow(pairing, codeTitle);
            code = AccountDialogStyle.Label("", false);
            code.Name = "site-pairing-code";
            code.AccessibleName = "登录码";
            code.AutoSize = false;
            code.Height = 62;
            code.TextAlign = ContentAlignment.MiddleLeft;
            code.Font = new Font("Consolas", 25F, FontStyle.Bold);
            code.Padding = new Padding(16, 0, 0, 0);
            code.BackColor = AccountDialogStyle.Surface;
            code.Margin = new Padding(0, 0, 0, 14);
            StackRow(pairing, code);

            TableLayoutPanel actions = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 1,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                Margin = Padding.Empty
            };
            // The columns split 40/30/30 for reopen, copy, and a shared third cell in which
            // copyLink and changeBrowser are shown or hidden by the pairing and browser methods.
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            copy = AccountDialogStyle.Button("复制登录码", false);
            copy.Name = "site-copy-code";
            copyLink = AccountDialogStyle.Button("复制链接", false);
            copyLink.Name = "site-copy-link";
            reopen = AccountDialogStyle.Button(OpenCaption, true);
            reopen.Name = "site-reopen";
            reopen.Margin = Padding.Empty;
            changeBrowser = AccountDialogStyle.Button("换个浏览器", false);
            changeBrowser.Name = "site-change-browser";
            changeBrowser.Click += OnChangeBrowser;
            copy.Click += OnCopyCode;
            copyLink.Click += OnCopyLink;
            reopen.Click += OnOpenAgain;
            foreach (Button action in new[] { reopen, copy, copyLink, changeBrowser })
                action.Dock = DockStyle.Fill;
            // Right margins of 8 separate the first two cells; the third cell has none.
            reopen.Margin = copy.Margin = new Padding(0, 0, 8, 0);
            copyLink.Margin = changeBrowser.Margin = Padding.Empty;
            Panel link = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            link.Controls.Add(copyLink);
            link.Controls.Add(changeBrowser);
            actions.Controls.Add(reopen, 0, 0);
            actions.Controls.Add(copy, 1, 0);
            actions.Controls.Add(link, 2, 0);
            StackRow(pairing, actions);
            pairingPanel = pairing;
            pairingPanel.Visible = false;
            AddBody(pairingPanel);

            foreach (RadioButton choice in new[] { linked, enroll, firstLink, legacy })
                choice.CheckedChanged += OnChoiceChanged;
            // The handlers are attached on the line above, so this check fires OnChoiceChanged,
            // which lays out the initial mode through ShowChoices.
            linked.Checked = true;
            Submit.Click += OnSubmit;
            FormClosing += OnClosing;
            Disposed += OnDisposed;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // The base call runs first so the window handle exists before it is passed on.
            base.OnHandleCreated(e);
            LauncherChrome.HideCaptionBrand(Handle);
        }

        private static TableLayoutPanel Stack()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                Margin = Padding.Empty
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            return panel;
        }

        private static void StackRow(TableLayoutPanel panel, Control row)
        {
            // Each call appends one auto-sized row at the current count, so rows appear in call
            // order.
            int index = panel.RowCount;
            panel.RowCount = index + 1;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(row, 0, index);
        }

        private static RadioButton Choice(string name, string text)
        {
            return new RadioButton
            {
                Name = name,
                Text = text,
                AutoSize = true,
                Padding = new Padding(0, 1, 0, 1),
                Margin = new Padding(0, 0, 0, 4),
                ForeColor = AccountDialogStyle.Text
            };
        }

        private void FitHeight(int height)
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // The cap is the working-area height less a 32-pixel margin and the window frame
            // (Height minus ClientSize.Height), so the whole window fits on the screen.
            int maximum = area.Height - 32 - (Height - ClientSize.Height);
            // Design heights scale by the first panel's first row height relative to
            // AccountBrandHeader.LayoutHeight. For example, at a ratio of 1.25, 538 becomes
            // ceil(672.5) = 673, which the cap can then lower.
            float factor = ((TableLayoutPanel)Controls[0]).RowStyles[0].Height / AccountBrandHeader.LayoutHeight;
            ClientSize = new Size(ClientSize.Width,
                Math.Min(maximum, (int)Math.Ceiling(height * factor)));
            // Growing downward can leave a dialog opened in the corner with
            // its own button off-screen.
            if (Visible && !PreviewMode && Bottom > area.Bottom)
                Top = Math.Max(area.Top, area.Bottom - Height);
        }

        /// <summary>
        /// singleEntry must be set before ShowPairingPreparation runs. Otherwise ShowPairingLayout
        /// would shrink the form to the pairing height, replacing the single-entry height.
        /// </summary>
        internal void UseSingleEntry()
        {
            singleEntry = true;
            FitHeight(SingleEntryHeight);
            ShowPairingPreparation();
            Shown += async delegate
            {
                // The first attempt starts once the form is visible; in single-entry mode
                // SubmitAsync passes false, so the copy-link button is offered instead of a
                // browser launch.
                await SubmitAsync();
            };
        }

        internal void UseGameRoleSetup()
        {
            // The title and an unchecked remember box are set first; the rest is the ordinary
            // single-entry setup.
            gameRoleSetup = true;
            Text = "synevo · 设置方块英语角色";
            remember.Checked = false;
            UseSingleEntry();
        }

        private bool ChoosingRole { get { return singleEntry && roleSetup != null; } }

        /// <summary>
        /// The next submit sees ChoosingRole and calls CreateWebsiteFirstRole with this session and
        /// client.
        /// </summary>
        private void ShowRoleSetup(AccountSession setup, AccountClient client)
        {
            roleSetup = setup;
            setupClient = client;
            ShowCreateRole(null);
            Submit.Focus();
        }

        private void ClearRoleSetup()
        {
            roleSetup = null;
            setupClient = null;
            // The nickname is emptied so that a later role screen cannot show a stale site name.
            siteNickname.Text = "";
        }

        // Shows whichever mode's inputs are in play, collapsing the pairing
        // panel.
        private void ShowChoices(string error)
        {
            // Single-entry mode has no mode radios, so a failure goes to the retry screen, or back
            // to role creation while a roleless session is pending.
            if (singleEntry)
            {
                if (roleSetup == null) ShowRetry(error);
                else ShowCreateRole(error);
                return;
            }
            modes.Visible = true;
            remember.Visible = true;
            siteNicknameRow.Visible = false;
            // The other-browser link starts a website pairing, so it is hidden for legacy mode,
            // which logs in directly.
            otherBrowser.Visible = !legacy.Checked;
            bool friendPassword = firstLink.Checked || legacy.Checked;
            pairingPanel.Visible = false;
            code.Text = "";
            options.Visible = true;
            options.Enabled = true;
            roleNameRow.Visible = enroll.Checked;
            accountRow.Visible = passwordRow.Visible = friendPassword;
            Header.SetCopy(legacy.Checked ? "临时登录旧 MC 账号" : enroll.Checked ? "创建第一个角色"
                : "登录", legacy.Checked ? "还可以用原来的 MC 账号继续玩。" : HeaderDetail);
            help.Text = legacy.Checked ? "用以前玩方块英语的账号登录。"
                : firstLink.Checked ? "验证原 MC 账号后，会保留原来的角色和记录。"
                : enroll.Checked ? "选个游戏角色名。已有存档请选「关联已有的旧角色」。"
                : "用鼓捣星球账号登录，继续玩原来的角色。";
            Submit.Visible = Submit.Enabled = true;
            Submit.Text = legacy.Checked ? "临时登录" : OpenCaption;
            AcceptButton = Submit;
            // The design heights are 706 with the account and password rows, 655 with the
            // role-name row, and 538 otherwise, before FitHeight scales them.
            FitHeight(friendPassword ? 706 : enroll.Checked ? 655 : 538);
            SetStatus(error ?? (legacy.Checked ? "填以前玩方块英语用的密码。"
                : enroll.Checked ? "不用注册 MC 账号，也不用设置第二个密码。"
                : "在网页上登录鼓捣星球。"), error != null);
        }

        private void ShowCreateRole(string error)
        {
            pairingPanel.Visible = false;
            code.Text = "";
            options.Visible = options.Enabled = true;
            modes.Visible = help.Visible = roleNameRow.Visible = remember.Visible = otherBrowser.Visible = false;
            accountRow.Visible = passwordRow.Visible = false;
            siteNicknameRow.Visible = true;
            SiteProfile profile = SiteProfile.Safe(roleSetup.site_profile);
            // A null profile leaves the nickname empty instead of failing.
            siteNickname.Text = profile == null ? "" : profile.name;
            Header.SetCopy("创建第一个角色", "用鼓捣星球昵称创建角色。");
            Submit.Visible = Submit.Enabled = true;
            Submit.Text = "创建角色";
            AcceptButton = Submit;
            SetStatus(error ?? "", error != null);
        }

        private void ShowRetry(string error)
        {
            options.Visible = pairingPanel.Visible = false;
            code.Text = "";
            Header.SetCopy("登录", HeaderDetail);
            Submit.Visible = Submit.Enabled = true;
            Submit.Text = "重试";
            AcceptButton = Submit;
            SetStatus(error ?? "请重新发起登录。", error != null);
            Submit.Focus();
        }

        private void ShowPairingLayout(string detail)
        {
            // Submit is hidden and AcceptButton cleared, so Enter does nothing while the dialog
            // waits for the website.
            options.Visible = Submit.Visible = false;
            pairingPanel.Visible = true;
            Header.SetCopy("确认登录", detail);
            // Single-entry mode keeps its fixed height.
            if (!singleEntry) FitHeight(512);
            AcceptButton = null;
        }

        private void ShowPairingPreparation()
        {
            code.Text = "…";
            copyLink.Visible = true;
            changeBrowser.Visible = false;
            // The buttons stay disabled until a real code arrives, and ChangeBrowser also refuses
            // to act while the panel is disabled.
            pairingPanel.Enabled = false;
            ShowPairingLayout(HeaderDetail);
            SetStatus("正在取登录码…", false);
        }

        private void ShowPairing(WebsiteLoginClient.Pairing current, bool openDefaultBrowser)
        {
            pairing = current;
            code.Text = current.ConfirmCode;
            // Without an automatic launch, copying the link is how the user reaches the page.
            copyLink.Visible = !openDefaultBrowser;
            changeBrowser.Visible = false;
            pairingPanel.Enabled = true;
            // The header follows the pairing's Action: a link message, the role name for enroll,
            // and otherwise instructions to enter the code and confirm.
            ShowPairingLayout(current.Action == "link" ? "关联已有的旧角色。"
                : current.Action == "enroll" ? "创建角色 " + current.RoleName
                : "把登录码填到网页上，再点「确认」。");
            if (openDefaultBrowser)
            {
                ShowBrowser();
            }
            else
            {
                SetStatus("在网页确认后，这里会自动登录。", false);
                reopen.Focus();
            }
        }

        private static void OpenInBrowser(Uri uri)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                uri.AbsoluteUri) { UseShellExecute = true });
        }

        private void ShowBrowser()
        {
            if (pairing == null) return;
            try { openBrowser(pairing.BrowserUri); }
            catch
            {
                if (changeBrowser.Visible)
                {
                    SetStatus("没能打开浏览器。可点「换个浏览器」。", true);
                    changeBrowser.Focus();
                }
                else
                {
                    copyLink.Visible = true;
                    SetStatus("没能打开浏览器。请复制链接。", true);
                    copyLink.Focus();
                }
                return;
            }
            // After a successful launch, the copy-link button gives way to change browser.
            copyLink.Visible = false;
            changeBrowser.Visible = true;
            SetStatus(gameRoleSetup ? "请在网页使用当前启动器登录的账号。"
                : pairing.Action == "enroll" ? "确认前不会创建角色。" : "等你在网页上确认。", false);
            copy.Focus();
        }

        // Loses its race safely; see the note on PairingAttempt.
        private void ChangeBrowser()
        {
            // The button acts only while a pairing is live and enabled; the panel is disabled
            // after a change, so repeat clicks are ignored until the next code is shown.
            if (pairingAttempt == null || pairing == null || !pairingPanel.Enabled) return;
            // Losing means the exchange has already started, so the pairing is left to finish.
            if (!pairingAttempt.CancelForBrowserChange())
            {
                SetStatus("已收到确认，正在登录…", false);
                return;
            }
            // The cancelled round ends with a cancel or IO error, which ConfirmOnWebsiteAsync
            // ignores before starting a fresh pairing.
            pairingPanel.Enabled = false;
            code.Text = "";
            SetStatus("正在换一个登录码…", false);
        }

        // One pairing, with its browser reopening for as long as the dialog
        // stays up. `openDefaultBrowser` applies to the first round only.
        private async Task<AccountSession> ConfirmOnWebsiteAsync(AccountClient client, SiteLoginAction purpose,
            bool remember, string alias, string secret, string character, bool openDefaultBrowser,
            CancellationTokenSource operation)
        {
            // Each pass is one pairing; a browser change ends the pass and the loop starts another
            // while the operation is current.
            while (Current(operation))
            {
                // The token is linked to the operation, so closing the dialog cancels both start
                // and complete, while a browser change cancels only this round.
                PairingAttempt attempt = new PairingAttempt(operation.Token);
                Func<WebsiteLoginClient.Pairing> start = () => website.Start(purpose, attempt.Token, character);
                pairingAttempt = attempt;
                CancellationToken token = attempt.Token;
                try
                {
                    WebsiteLoginClient.Pairing current = await Task.Run(start);
                    if (!Current(operation)) return null;
                    ShowPairing(current, openDefaultBrowser);
                    try
                    {
                        // The delegate runs just before the exchange; BeginExchange claims the
                        // attempt so that a later ChangeBrowser loses, and beforeExchange receives
                        // the exchange token.
                        return await Task.Run(() => website.Complete(current, client, remember, alias,
                            secret, delegate(CancellationToken exchangeToken)
                            {
                                attempt.BeginExchange(exchangeToken);
                                if (beforeExchange != null) beforeExchange(exchangeToken);
                            }, token));
                    }
                    catch (OperationCanceledException) when (attempt.BrowserChanged)
                    {
                    }
                    catch (IOException) when (attempt.BrowserChanged)
                    {
                    }
                }
                finally
                {
                    // Clearing pairing here makes the copy and reopen handlers do nothing between
                    // rounds.
                    pairingAttempt = null;
                    pairing = null;
                    attempt.Dispose();
                }
                if (!Current(operation)) return null;
                // Link mode does not loop: the password box was already cleared, so the user is
                // sent back to enter it again.
                if (purpose == SiteLoginAction.Link)
                {
                    ShowChoices("请重新输入原 MC 密码，再点「用其他浏览器」。");
                    password.Focus();
                    return null;
                }
                // Later rounds offer the copy-link button instead of launching the default browser
                // again.
                openDefaultBrowser = false;
            }
            return null;
        }

        private bool Current(CancellationTokenSource operation)
        {
            // Every continuation checks this before updating the form: the operation must still be
            // the request, not cancelled, and the form not disposed or disposing.
            return ReferenceEquals(request, operation) && !operation.IsCancellationRequested && !IsDisposed && !Disposing;
        }
    }
}
