/*
 * Runs one sign-in attempt. It first reads and checks the fields for the chosen mode, then makes
 * the attempt current through the request field. It then follows one of three paths: creating the
 * first role for a pending website session, a direct legacy login, or a website pairing confirmed
 * in the browser. Success stores Session and Client and closes with OK; failure shows the choices
 * again with the error message.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriVo
{
    internal sealed partial class SiteLoginDialog
    {
        internal Task SubmitAsync()
        {
            // Single-entry dialogs pass false, so the first pairing shows its link to copy instead
            // of launching the default browser.
            return SignInAsync(!singleEntry);
        }

        private async Task SignInAsync(bool openDefaultBrowser)
        {
            // A second submit while one is still running is ignored.
            if (request != null) return;
            // Every input is read before the first await, because the password box is cleared and
            // the radios may change while the request runs.
            bool choosingRole = ChoosingRole;
            bool link = !singleEntry && firstLink.Checked;
            bool enrolling = !singleEntry && enroll.Checked;
            bool legacySignIn = !singleEntry && legacy.Checked;
            bool keep = remember.Checked;
            string newRoleName = enrolling ? roleName.Text.Trim() : null;
            if (enrolling && !WebsiteLoginClient.IsRoleName(newRoleName))
            {
                SetStatus("请输入游戏角色名：1–16 位英文字母、数字或下划线。", true);
                roleName.Focus();
                return;
            }
            string alias = link || legacySignIn ? account.Text.Trim() : null;
            if ((link || legacySignIn) && !AccountClient.IsFriendAccount(alias))
            {
                SetStatus("请填写原 MC 账号名。", true);
                account.Focus();
                return;
            }
            string secret = link || legacySignIn ? password.Text : null;
            if ((link || legacySignIn) && string.IsNullOrEmpty(secret))
            {
                SetStatus("请输入以前玩方块英语用的密码。", true);
                password.Focus();
                return;
            }
            // The password is wiped from the box once it is held in secret, before any network
            // wait.
            password.Clear();
            password.ClearUndo();

            CancellationTokenSource operation = new CancellationTokenSource();
            // While request still refers to this source and it is not cancelled,
            // Current(operation) stays true; a newer attempt or a cancel makes every later check
            // fail.
            request = operation;
            CancellationToken cancellation = operation.Token;
            options.Enabled = false;
            Submit.Enabled = false;
            Submit.Text = choosingRole ? "正在创建…" : legacySignIn ? "正在登录…" : "正在准备…";
            if (singleEntry && roleSetup == null) ShowPairingPreparation();
            else SetStatus(choosingRole ? "正在创建角色…" : legacySignIn ? "正在核对原 MC 账号。"
                : "正在取登录码…", false);
            try
            {
                // Role creation reuses the client that produced the pending session, while every
                // other path gets a new client from prepare.
                AccountClient client = choosingRole ? setupClient : await prepare(cancellation);
                cancellation.ThrowIfCancellationRequested();
                AccountSession session;
                if (choosingRole)
                {
                    AccountSession pending = roleSetup;
                    session = await Task.Run(() =>
                    {
                        if (beforeExchange != null) beforeExchange(cancellation);
                        return client.CreateWebsiteFirstRole(pending, cancellation);
                    });
                }
                else if (legacySignIn)
                {
                    session = await Task.Run(() => client.Login(alias, secret, false, keep, cancellation));
                }
                else
                {
                    SiteLoginAction purpose;
                    if (client.IsLauncherPlatform) purpose = SiteLoginAction.Platform;
                    else if (enrolling) purpose = SiteLoginAction.Enroll;
                    else if (link) purpose = SiteLoginAction.Link;
                    else if (singleEntry) purpose = SiteLoginAction.Enter;
                    else purpose = SiteLoginAction.Login;
                    session = await ConfirmOnWebsiteAsync(client, purpose, keep, alias, secret, newRoleName,
                        openDefaultBrowser, operation);
                    // A null session means the attempt was abandoned or is no longer current, and
                    // ConfirmOnWebsiteAsync has already updated the screen where needed.
                    if (session == null) return;
                }
                if (!Current(operation)) return;
                // A single-entry website session that has no role yet moves to the role screen;
                // the session and client are kept for the next submit.
                if (singleEntry && !choosingRole && session != null && session.NeedsFirstRole)
                {
                    ShowRoleSetup(session, client);
                    return;
                }
                // A response that never credentialed a session or named an
                // account is a failed sign-in.
                if (session == null || session.account == null || string.IsNullOrEmpty(session.account.id)
                    || string.IsNullOrEmpty(session.token) || (legacySignIn && session.IsWebsite))
                    throw new IOException("登录资料不完整，请稍后重试。");
                ClearRoleSetup();
                Session = session;
                Client = client;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (IOException error)
            {
                if (!Current(operation)) return;
                if (error is SiteRoleSetupExpiredException) ClearRoleSetup();
                // In the multi-mode form, a not-linked error switches to enroll when no account
                // name was typed, and to link otherwise, so the retry targets the fitting mode.
                bool moveRole = !singleEntry && error is SiteNotLinkedException;
                if (moveRole)
                {
                    if (string.IsNullOrWhiteSpace(account.Text)) enroll.Checked = true;
                    else firstLink.Checked = true;
                }
                ShowChoices(error.Message);
                if (ChoosingRole) Submit.Focus();
                else if (!singleEntry && enroll.Checked) roleName.Focus();
                else if (moveRole) account.Focus();
            }
            catch (Exception)
            {
                if (!Current(operation)) return;
                ShowChoices("登录未完成，请重新开始。");
            }
            finally
            {
                // The request is cleared only if no newer attempt has replaced it.
                if (ReferenceEquals(request, operation)) request = null;
                pairing = null;
                operation.Dispose();
            }
        }
    }
}
