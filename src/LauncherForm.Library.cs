/*
 * Runs the commands sent by the launcher's web library page, and also the startup and
 * server-status work for the launcher form. HandleLibraryCommandAsync maps each action string to a
 * form operation, gates most of them on the matching control's Enabled state, and returns false
 * only for actions it does not recognize. RunStartupAsync starts account maintenance, fetches the
 * public release, and then awaits ProbeServerAsync together with that maintenance.
 * ProbeServerAsync may refresh the release and probes the server off the UI thread. Shared flags
 * such as busy, probingServer and shelfActionRunning stop overlapping runs.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Privovex.Launcher;

namespace RalriVo
{
    public sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Every recognized case returns true even when its guard blocks the operation, so an
        /// ignored command still counts as handled.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> HandleLibraryCommandAsync(
            string action, string value, string key)
        {
            switch (action)
            {
                case "choose-game":
                    if (CanSelectGame && gameLibrary.TrySelect(value)) QueueWebState();
                    return true;

                case "account":
                    if (!busy && accountButton.Enabled) { await LoginAccountAsync(); await ReloadFriendsAsync(); }
                    return true;

                case "check-updates":
                    if (checkUpdatesButton.Enabled) await CheckUpdatesAsync();
                    return true;
                case "game-settings":
                    if (ShowsGameWebsiteLinks && settingsButton.Enabled && CanSelectGame) ShowSettings(true);
                    return true;
                case "choose-directory":
                    if (installFolderLink.Enabled) ChooseSelectedDirectory();
                    return true;
                case "choose-role":
                    int chosenIndex;
                    // The value must be a plain non-negative integer (NumberStyles.None rejects
                    // signs, spaces and separators) within roleBox's range. The role at that index
                    // must also be named key, so a stale index that now points at another role is
                    // ignored.
                    if (ShowsGameWebsiteLinks && roleBox.Enabled && !restoringSession
                        && Int32.TryParse(value, System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture, out chosenIndex)
                        && chosenIndex >= 0 && chosenIndex < roleBox.Items.Count
                        && ((GameRole)roleBox.Items[chosenIndex]).name == key)
                        roleBox.SelectedIndex = chosenIndex;
                    // This runs whether or not the selection changed, so the page is sent the
                    // form's current state after every role request.
                    QueueWebState();
                    return true;
                case "exchange":
                    Int32 tierRank;
                    if (!ShowsGameWebsiteLinks) return true;
                    if (!Int32.TryParse(value, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out tierRank))
                        return true;
                    // Only tiers 1, 5, 10 and 30 map to a button. For example, "20" parses but
                    // gives false and is never exchanged.
                    bool enabled = tierRank == 1 ? buy1.Enabled : tierRank == 5 ? buy5.Enabled
                        : tierRank == 10 ? buy10.Enabled : tierRank == 30 && buy30.Enabled;
                    if (enabled) await ExchangeAsync(tierRank);
                    return true;

                case "open-quiz":
                    if (quizButton.Enabled) await OpenStudyAsync(StudyPage.Exam);
                    return true;
                case "open-study":
                    if (studyButton.Enabled) await OpenStudyAsync(StudyPage.Practice);
                    return true;
                case "open-points-shop":
                    if (pointsShopButton.Enabled) OpenWebsitePointsShop();
                    return true;
                case "play-game":
                    await StartSelectedGameAsync();
                    return true;
                default:
                    return false;
            }
        }
        private async System.Threading.Tasks.Task StartSelectedGameAsync()
        {
            // Exchanges, game closing and an open login dialog all block the primary action
            // silently.
            if (exchanging || closingGame || loginDialogOpen) return;
            var current = SelectedGameActions;
            if (current == null) { SetStatus("这是合成条目，不会安装或启动游戏。", MutedColor); return; }
            var phase = current.ReadPhase();
            if (!current.IsPrimaryEnabled(phase)) return;
            // While another operation is busy, the primary action cancels that operation instead
            // of starting anything.
            if (busy) { CancelOperation(); return; }
            if (shelfActionRunning) return;
            // The flag is set before QueueWebState so the page sees the running state. The finally
            // clears it even if Play or Install throws.
            shelfActionRunning = true;
            QueueWebState();
            var decision = gameLibrary.Decide(phase);
            try { await (decision.StartsGame ? current.Play() : current.Install()); }
            finally { shelfActionRunning = false; QueueWebState(); }
        }

        private async System.Threading.Tasks.Task ProbeServerAsync()
        {
            if (smoke || probingServer || IsDisposed) return;
            probingServer = true;
            try
            {
                // The release is refetched at most once a minute. nextReleaseRefresh is advanced
                // before the await, so a failed fetch also waits a minute before retrying.
                if (!busy && !loginDialogOpen && (this.latestRelease == null || DateTime.UtcNow >= nextReleaseRefresh))
                {
                    nextReleaseRefresh = DateTime.UtcNow.AddMinutes(1);
                    try
                    {
                        var checkedRelease = await GetPublicReleaseAsync();
                        // The state is rechecked after the await because a login or busy operation
                        // may have started meanwhile.
                        if (!IsDisposed && !Disposing && !busy && !loginDialogOpen) SetRelease(checkedRelease);
                    }
                    catch
                    {
                        // On failure the last release stays in place and only the tooltip explains
                        // it.
                        if (!IsDisposed && !Disposing)
                            tips.SetToolTip(gameplayVersionLabel, "版本资料暂未刷新，显示上次已验证的发布版本。");
                    }
                }
                if (IsDisposed || Disposing) return;
                var currentRelease = latestRelease;
                var account = currentRelease == null ? null : currentRelease.account;
                // currentRelease is captured before the thread-pool probe so it can be compared
                // with latestRelease afterwards.
                var status = await System.Threading.Tasks.Task.Run(delegate { return BlockEnglishGame.Probe(currentRelease); });
                // A result for a release that was replaced during the probe is discarded.
                if (IsDisposed || Disposing || !ReferenceEquals(currentRelease, latestRelease)) return;
                SetServerLabel(status.Online ? ("●  服务器在线  ·  " + status.Players + " 人")
                    : account != null ? "●  方块英语暂不可达" : "●  方块英语连接未就绪");
                serverLabel.ForeColor = status.Online ? Signal : Pale;
                tips.SetToolTip(serverLabel, status.Online ? "方块英语连接正常" : (status.Error ?? "请检查网络连接。"));
                // Switching to the account route happens only while the form is idle and the
                // session exists but is not route-ready.
                if (!busy && !loginDialogOpen && !exchanging && !openingStudyPage.HasValue
                    && currentRelease != null && ReferenceEquals(currentRelease, latestRelease)
                    && accountSession != null && !SessionRouteReady)
                    await UseAccountRouteAsync(currentRelease);
                if (CurrentGameClient() != null) await RefreshQuizStateSilentAsync();
            }
            catch (Exception ex)
            {
                // Any failure in the probe, route switch or quiz refresh ends up here. The form
                // labels the check unfinished rather than offline.
                if (IsDisposed) return;
                SetServerLabel("●  服务器状态检查未完成");
                serverLabel.ForeColor = Pale;
                tips.SetToolTip(serverLabel, ex.Message);
            }
            finally { probingServer = false; }
        }

        private async System.Threading.Tasks.Task RunStartupAsync()
        {
            // Account maintenance starts before the release fetch so both run at once. Its
            // exceptions surface at the WhenAll below and reach the outer catch.
            var startup = MaintainAccountAsync();
            try
            {
                Release release;
                try
                {
                    release = await GetPublicReleaseAsync();
                    // latestRelease is stored before the disposal check. SetRelease, which updates
                    // the display, is skipped while an operation is busy.
                    latestRelease = release;
                    if (IsDisposed || Disposing) return;
                    if (!busy)
                    {
                        SetRelease(release);
                        // The ready, prepared or not-installed message is shown only when no
                        // session exists and none is being restored or has expired.
                        if (!sessionExpired && !restoringSession && accountSession == null)
                            SetStatus(gameReady ? "服务器已连接，点「登录」即可开始。"
                                : gamePrepared ? "文件已下载。点「完成安装」继续，已下载的文件会保留。"
                                : "先安装游戏；已经装过的，可以选择原目录。", GoodColor);
                    }
                }
                catch (Exception ex)
                {
                    // A failed release fetch only updates the server label. The probe and account
                    // maintenance below still run.
                    if (!IsDisposed && !Disposing)
                    {
                        SetServerLabel("●  方块英语版本暂时不可用");
                        tips.SetToolTip(serverLabel, ex.Message);
                    }
                }

                // WhenAll waits for both tasks. If either faults, the exception reaches the catch
                // below and becomes a status message.
                await System.Threading.Tasks.Task.WhenAll(ProbeServerAsync(), startup);
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing) SetStatus("启动工作未能完成：" + ex.Message, ErrorColor);
            }
        }
    }
}
