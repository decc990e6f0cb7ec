/*
 * Connects the dialog's buttons, link, radio choices and form lifetime events to the pairing and
 * sign-in code. The copy handlers turn clipboard failures into status text. The closing and
 * disposed handlers both cancel any request still running, unless the dialog ended with OK.
 */
using System;
using System.Windows.Forms;

namespace RalriVo
{
    internal sealed partial class SiteLoginDialog
    {
        private void OnChangeBrowser(object sender, EventArgs e)
        {
            ChangeBrowser();
        }

        private void OnCopyCode(object sender, EventArgs e)
        {
            // The copy buttons act only while a pairing is shown, because the pairing field is
            // cleared when each attempt ends.
            if (pairing == null) return;
            try
            {
                copyText(pairing.ConfirmCode);
                SetStatus("登录码已复制，到网页里粘贴。", false);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                SetStatus("复制失败，可以照着上面的码输入。", true);
            }
        }

        private void OnCopyLink(object sender, EventArgs e)
        {
            if (pairing == null) return;
            try
            {
                copyText(pairing.BrowserUri.AbsoluteUri);
                SetStatus("链接已复制，到你想用的浏览器里粘贴。", false);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                SetStatus("复制链接失败，请再试一次。", true);
            }
        }

        private void OnOpenAgain(object sender, EventArgs e)
        {
            ShowBrowser();
        }

        private void OnChoiceChanged(object sender, EventArgs e)
        {
            // Changes are ignored while a request runs, and so is the unchecking half of a radio
            // switch, so each mode change resets the form only once.
            if (request != null || !((RadioButton)sender).Checked) return;
            // The secret never survives a mode change.
            password.Clear();
            password.ClearUndo();
            ShowChoices(null);
        }

        private async void OnOpenOtherBrowser(object sender, LinkLabelLinkClickedEventArgs e)
        {
            await SignInAsync(false).ConfigureAwait(true);
        }

        private async void OnSubmit(object sender, EventArgs e)
        {
            await SubmitAsync().ConfigureAwait(true);
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling makes Current return false in the running attempt, so a late result is
            // dropped instead of updating a closing form.
            if (request != null && DialogResult != DialogResult.OK) request.Cancel();
        }

        private void OnDisposed(object sender, EventArgs e)
        {
            if (request != null && DialogResult != DialogResult.OK) request.Cancel();
        }
    }
}
