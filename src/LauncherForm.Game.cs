/*
 * Runs the launcher's game actions from the form: first install, install or repair, launch, full
 * verification and force close of the game in the chosen directory. Each action first checks the
 * form's flags such as busy, closingGame and loginDialogOpen. It then takes copies of the
 * directory, session and other inputs on the UI thread and runs the blocking game calls through
 * Task.Run. After each await it checks IsDisposed again, and where a session is involved it checks
 * that accountSession still equals the copy, so a logout or account switch during the work stops
 * stale results. Launch goes through session restore or login, role checks, reading the release,
 * UseAccountRouteAsync, an admission check, and then Prepare and LaunchPrepared.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalriVo
{
    public sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Reports whether the account client can serve this release's account, replacing the
        /// client when needed. A launcher-platform client is never replaced; it passes only with a
        /// verified login route and a current game client.
        /// </summary>
        private async Task<bool> UseAccountRouteAsync(Release release)
        {
            // Local copies let the checks after the await detect whether another operation
            // replaced the session or client meanwhile.
            AccountSession session = accountSession;
            AccountClient client = accountClient;
            if (session == null || client == null) return false;
            if (client.IsLauncherPlatform)
                return HasVerifiedLoginRoute(release) && CurrentGameClient() != null;
            if (client.Matches(release.account)) return true;
            // The replacement becomes accountClient only after the refreshed account passes every
            // check, so a failed refresh leaves the old client in place.
            AccountClient replacement = new AccountClient(release.account);
            try
            {
                StudentAccount account = await Task.Run(delegate { return replacement.Refresh(session.account.id, session.token); });
                // If the form closed, the session changed, or the latest release no longer matches
                // the replacement, the refresh result is stale and is dropped.
                if (IsDisposed || accountSession != session || latestRelease == null
                    || !replacement.Matches(latestRelease.account)) return false;
                // Another call swapped the client during the await; that client wins, and the
                // result depends only on whether it matches this release.
                if (accountClient != client)
                    return accountClient != null && accountClient.Matches(release.account);
                // The refreshed account must carry the session's own id, and website sessions also
                // need a profile that SiteProfile.Safe accepts; throwing sends control to the
                // catch, which returns false.
                if (account == null || string.IsNullOrEmpty(account.id) || account.id != session.account.id
                    || (session.IsWebsite && SiteProfile.Safe(account.site_profile) == null))
                    throw new IOException("新连接未能核实当前账号。");
                // The selection is captured before RefreshAccountControls repopulates roleBox,
                // then restored by value through SameRole rather than by reference.
                GameRole selectedBeforeRefresh = roleBox.SelectedItem as GameRole;
                accountClient = replacement;
                session.account = account;
                quizStateEpoch++;
                studyNavigationEpoch++;
                RefreshAccountControls(account);
                if (selectedBeforeRefresh != null)
                {
                    GameRole sameRole = roleBox.Items.OfType<GameRole>()
                        .FirstOrDefault(role => SameRole(role, selectedBeforeRefresh));
                    if (sameRole != null) roleBox.SelectedItem = sameRole;
                }
                return true;
            }
            catch (Exception)
            {
                // The retry message is shown only when neither session nor client changed
                // meanwhile; otherwise the failure returns false silently.
                if (!IsDisposed && accountSession == session && accountClient == client)
                    SetStatus("网络已切换，请在连接恢复后重试，或点“账号 / 切换”重新登录。", MutedColor);
                return false;
            }
        }

        private async Task InstallBlockEnglishAsync()
        {
            // The install phase and the trimmed directory decide between the managed first install
            // and the ordinary install or repair path.
            if (blockEnglishGame.RequiresManagedInstall(BlockEnglishInstallPhase(), directoryBox.Text.Trim()))
                await RunFirstInstallAsync();
            else
                await RunGameOperationAsync(false);
        }

        /// <summary>
        /// Roles count as the same only when id, game and instance all match.
        /// </summary>
        private static bool SameRole(GameRole left, GameRole right)
        {
            return left.id == right.id && left.game == right.game && left.instance == right.instance;
        }

        /// <summary>
        /// 首次安装：先从官方来源下载原版文件和 Java（目录变为“游戏文件已装好”），
        /// 再用签名安装包补齐并完成安装。已下载的文件会保留，下次点「完成安装」继续。
        /// </summary>
        private async Task RunFirstInstallAsync()
        {
            if (smoke || busy || closingGame || loginDialogOpen) return;
            string directory = directoryBox.Text.Trim();
            // Control values are read here on the UI thread because the background delegates below
            // must not touch controls.
            bool prepared = gamePrepared;
            int source = NormalizeFirstInstallSource(firstInstallSourceBox.SelectedIndex);
            Release current = latestRelease;
            // Saving preferences happens before BeginOperation, so a failure here returns with no
            // operation state to undo.
            try { LauncherCore.SavePreferences(CurrentPreferences()); }
            catch (Exception error) { ShowFailure("还不能安装", error); return; }
            BeginOperation(prepared ? "正在完成安装…" : "正在读取首次安装清单…");
            CancellationToken token = operationCancellation.Token;
            IProgress<ProgressInfo> progress = new Progress<ProgressInfo>(DisplayProgress);
            // commit is called from background work; BeginInvoke moves the flag change and button
            // refresh onto the UI thread.
            Action commit = delegate { BeginInvoke(new Action(delegate { firstInstallCommitting = true; RefreshMainAction(); })); };
            try
            {
                // When files were already prepared, the download step is skipped and only the
                // signed package step runs, which is how a later click continues.
                if (!prepared)
                {
                    await Task.Run(delegate
                    {
                        LauncherCore core = new LauncherCore();
                        core.PrepareFirstGameWithSource(directory, core.CheckSplitInstall(token), progress.Report, commit, token, source);
                    });
                    firstInstallCommitting = false;
                    RefreshMainAction();
                }
                string target = await Task.Run(delegate
                {
                    // The install release is read fresh and checked against the latestRelease copy
                    // before InstallManaged returns the final target directory.
                    Release install = blockEnglishGame.ReadInstallRelease(token);
                    blockEnglishGame.EnsureCurrentInstall(install, current);
                    return blockEnglishGame.InstallManaged(directory, install, progress.Report, commit, token);
                });
                if (IsDisposed) return;
                directoryBox.Text = target;
                LauncherCore.SavePreferences(CurrentPreferences());
                SetStatus("游戏已安装。登录后即可开始。", GoodColor);
            }
            catch (OperationCanceledException)
            {
                SetStatus("操作已取消。再次点击即可继续检查或下载。", MutedColor);
                transferLabel.Text = "";
            }
            catch (Exception error) { ShowFailure("安装未完成", error); }
            finally
            {
                // Cleared again here so a cancel or failure during commit does not leave the main
                // action in its committing state.
                firstInstallCommitting = false;
                FinishOperation(true);
            }
        }

        private async Task PlayBlockEnglishAsync()
        {
            if (NeedsBlockEnglishRole)
                await PrepareBlockEnglishRoleAsync();
            else
                await RunGameOperationAsync(true);
        }

        private async Task RunGameOperationAsync(bool launch)
        {
            if (smoke || busy || loginDialogOpen) return;
            if (launch && !gameReady)
            {
                SetStatus("请先安装或修复游戏。已装过的玩家可以在游戏设置中选择原来的游戏目录。", ErrorColor);
                return;
            }
            // A saved token is tried before asking for login, but only while the session has not
            // been marked expired.
            if (launch && accountSession == null && !sessionExpired && bootPreferences != null
                && !string.IsNullOrEmpty(bootPreferences.SessionToken))
            {
                await TryRestoreSessionAsync();
                if (accountSession == null) return;
            }
            if (launch && accountSession == null)
            {
                await LoginAccountAsync();
                if (accountSession == null) return;
            }
            // Role preparation replaces this launch; the player starts the game with another click
            // afterwards.
            if (launch && NeedsBlockEnglishRole)
            {
                await PrepareBlockEnglishRoleAsync();
                return;
            }
            if (launch && !(roleBox.SelectedItem is GameRole))
            {
                ShowFailure("还不能开始", new IOException("此账号没有可用的 MC 角色，请联系管理员。"));
                return;
            }
            // Role id and session are copied before any await so a later change in the form cannot
            // alter this launch.
            string launchRole = launch ? ((GameRole)roleBox.SelectedItem).id : null;
            AccountSession launchSession = accountSession;
            Preferences preferences;
            try
            {
                // Validation and saving sit inside the try so any problem is shown through
                // ShowFailure and returns before BeginOperation.
                if (string.IsNullOrWhiteSpace(directoryBox.Text)) throw new InvalidOperationException("请先选择游戏目录。");
                preferences = CurrentPreferences();
                if (launch && !BlockEnglishGame.IsValidNickname(preferences.Nickname))
                {
                    nicknameBox.Focus();
                    throw new InvalidOperationException("请填写 1–16 个英文字母、数字或下划线作为昵称；老玩家请保持原昵称。");
                }
                LauncherCore.SavePreferences(preferences);
            }
            catch (Exception error) { ShowFailure("还不能开始", error); return; }
            BeginOperation(launch ? "正在确认游戏版本和时间…" : "正在检查安装文件…");
            launchingSession = launch ? launchSession : null;
            CancellationToken token = operationCancellation.Token;
            IProgress<ProgressInfo> progress = new Progress<ProgressInfo>(DisplayProgress);
            try
            {
                Release release = await Task.Run(delegate
                {
                    // Launch reads the playable release; install or repair reads the install
                    // release.
                    return launch ? blockEnglishGame.ReadRelease(token)
                        : blockEnglishGame.ReadInstallRelease(token);
                });
                if (IsDisposed || (launch && accountSession != launchSession)) return;
                AccountClient launchClient = null;
                LauncherState fetchedQuiz = null;
                if (launch)
                {
                    SetRelease(release);
                    if (!await UseAccountRouteAsync(release)) return;
                    // UseAccountRouteAsync takes no token, so cancellation is checked again once
                    // it returns.
                    token.ThrowIfCancellationRequested();
                    launchClient = CurrentGameClient();
                    if (launchClient == null) return;
                    fetchedQuiz = await Task.Run(delegate
                    { return blockEnglishGame.ReadAdmission(launchClient, launchSession.token); });
                    if (accountSession != launchSession) return;
                    // The fetched state is applied before EnsureAllowed, so the form shows it even
                    // when admission throws.
                    ApplyFetchedQuizState(fetchedQuiz, false);
                    LaunchAdmission.EnsureAllowed(fetchedQuiz);
                }
                await Task.Run(delegate
                {
                    // Prepare runs in both modes; launch adds LaunchPrepared in the same
                    // background delegate with the copied client, token and role.
                    blockEnglishGame.Prepare(preferences.GameDirectory, release, progress.Report, token);
                    if (launch) blockEnglishGame.LaunchPrepared(preferences, release, launchClient,
                        launchSession.token, launchRole, progress.Report, token);
                });
                if (IsDisposed || (launch && accountSession != launchSession)) return;
                progressBar.Style = ProgressBarStyle.Continuous; progressBar.Value = 100; transferLabel.Text = "文件已校验";
                SetStatus(launch ? "游戏窗口正在打开。" : "游戏准备好了。点击“开始游戏”进入服务器。", GoodColor);
            }
            catch (OperationCanceledException)
            {
                // When the session has expired, the cancel message is skipped and the expiry
                // handling shows instead.
                if (!sessionExpired) SetStatus("操作已取消。再次点击即可继续检查或下载。", MutedColor);
                transferLabel.Text = "";
            }
            catch (SessionExpiredException)
            {
                // On the launcher platform with an unchanged session, only a temporary error is
                // shown and the session is kept; otherwise the copied session is expired.
                if (accountSession == launchSession && UsesLauncherPlatform)
                    SetStatus("方块英语暂时无法验证账号，请稍后重试。", ErrorColor);
                else
                    ExpireSession(launchSession);
            }
            catch (Exception error) { ShowFailure(launch ? "游戏未能启动" : "安装 / 修复未完成", error); }
            finally { FinishOperation(true); }
        }

        private async Task VerifyGameAsync()
        {
            // Unlike the other actions, verification also waits while exchanging is set.
            if (smoke || busy || closingGame || exchanging || loginDialogOpen) return;
            string directory = directoryBox.Text.Trim(); BeginOperation("正在完整校验游戏文件…");
            CancellationToken token = operationCancellation.Token; IProgress<ProgressInfo> progress = new Progress<ProgressInfo>(DisplayProgress);
            try
            {
                // Verify gets the trimmed directory captured before BeginOperation; success means
                // nothing was downloaded or changed.
                await Task.Run(() => blockEnglishGame.Verify(directory, progress.Report, token));
                SetStatus("完整校验通过。没有下载或改动文件。", GoodColor);
            }
            catch (OperationCanceledException) { SetStatus("已取消完整校验。", MutedColor); }
            catch (Exception error) { ShowFailure("完整校验没有通过", error); }
            finally { FinishOperation(true); }
        }

        /// <summary>
        /// 无条件结束当前目录中的游戏进程。关闭可能很慢，在后台线程执行，不阻塞窗口。
        /// </summary>
        private async Task ForceCloseGameAsync()
        {
            // Force close uses its own closingGame flag instead of BeginOperation and takes no
            // cancellation token.
            if (smoke || busy || closingGame) return;
            string directory = directoryBox.Text;
            closingGame = true;
            RefreshButtons();
            SetStatus("正在强制关闭游戏…", MutedColor);
            try
            {
                CloseGameResult result = await Task.Run(delegate { return blockEnglishGame.ForceClose(directory); });
                if (IsDisposed) return;
                // Failed is checked first, so two stopped and one failed process still report a
                // partial failure.
                if (result.Failed > 0) SetStatus("部分游戏进程未能关闭，请稍后重试。", ErrorColor);
                else if (result.Stopped > 0) SetStatus("游戏已关闭，可以重新点击“开始游戏”。", GoodColor);
                else SetStatus("当前游戏目录没有正在运行的客户端。", MutedColor);
            }
            catch (Exception error)
            {
                if (!IsDisposed) ShowFailure("游戏未能关闭", error);
            }
            finally
            {
                // The flag is always cleared, but buttons are refreshed only while the form still
                // exists.
                closingGame = false;
                if (!IsDisposed) RefreshButtons();
            }
        }

    }
}
