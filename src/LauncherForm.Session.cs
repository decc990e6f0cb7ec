/*
 * Restores a saved login at startup, renews a remembered session near expiry, refreshes quiz state
 * and opens study pages in the browser, all as async work on the form. Each operation snapshots
 * accountSession, the client and an epoch counter (quizStateEpoch or studyNavigationEpoch) before
 * awaiting background work. It then drops the result if any of these changed, so a late reply
 * cannot overwrite a newer login. Flags such as restoringSession, renewingSession and
 * openingStudyPage mark work in progress and are cleared in finally blocks. Only
 * SessionExpiredException expires a session; other failures keep it and set a retry time or stay
 * silent.
 */
using System;
using System.Diagnostics;
using System.Drawing.Text;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalriVo
{
    public sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// The fetch runs off the UI thread, and the reply is applied only if session, game client,
        /// disposal state and epoch are unchanged. For example, if a login bumps quizStateEpoch
        /// from 4 to 5 during the request, the reply is dropped without a message.
        /// </summary>
        private async Task RefreshQuizStateAsync() {
            AccountClient requestedClient = CurrentGameClient();
            if (requestedClient == null) return;
            AccountSession requestedSession = accountSession;
            long epoch = quizStateEpoch;
            try {
                LauncherState fetched = await Task.Run(() => blockEnglishGame.ReadAdmission(requestedClient, requestedSession.token));
                if (!ReferenceEquals(accountSession, requestedSession) || !ReferenceEquals(CurrentGameClient(), requestedClient) || IsDisposed || epoch != quizStateEpoch) return;
                ApplyFetchedQuizState(fetched, true);
            } catch (Exception ex) {
                // Failures are handled only while the same game client is current; the session and
                // epoch snapshots are passed on so the handler can judge whether the failure is
                // stale.
                if (ReferenceEquals(CurrentGameClient(), requestedClient)) HandleQuizRefreshFailure(ex, requestedSession, epoch);
            }
        }
        /// <summary>
        /// Same flow and failure handling as RefreshQuizStateAsync, except that false is passed to
        /// ApplyFetchedQuizState.
        /// </summary>
        private async Task RefreshQuizStateSilentAsync() {
            AccountClient requestedClient = CurrentGameClient();
            if (requestedClient == null) return;
            AccountSession requestedSession = accountSession;
            long epoch = quizStateEpoch;
            try {
                LauncherState fetched = await Task.Run(() => blockEnglishGame.ReadAdmission(requestedClient, requestedSession.token));
                if (!ReferenceEquals(accountSession, requestedSession) || !ReferenceEquals(CurrentGameClient(), requestedClient) || IsDisposed || epoch != quizStateEpoch) return;
                ApplyFetchedQuizState(fetched, false);
            } catch (Exception ex) {
                if (ReferenceEquals(CurrentGameClient(), requestedClient)) HandleQuizRefreshFailure(ex, requestedSession, epoch);
            }
        }
        /// <summary>
        /// Being async void, callers cannot await it, and an exception escaping
        /// TryRestoreSessionAsync goes to the synchronization context instead of a caller.
        /// </summary>
        private async void TryRestoreOnLoad()
        {
            await TryRestoreSessionAsync();
        }

        /// <summary>
        /// Resumes the saved token through a platform route or the release's account route, checks
        /// the returned session, then installs it, saves preferences and loads quiz state and
        /// friends.
        /// </summary>
        private async Task RestoreSessionCoreAsync()
        {
            string token = bootPreferences.SessionToken;
            bool platformToken = AccountClient.IsLauncherPlatformToken(token);
            // A session counts as platform when the token itself is a platform token or the saved
            // provider says so; both flags steer route choice and validation below.
            bool sessionPlatform = platformToken || bootPreferences.SessionProvider == "privovex";
            long epoch = quizStateEpoch;
            restoringSession = true;
            RefreshButtons();
            SetStatus("正在恢复已保存的登录…", MutedColor);
            AccountClient candidate = null;
            try
            {
                // When ResumeSessionForTest is set, route lookup is skipped and candidate stays
                // null.
                if (ResumeSessionForTest == null && sessionPlatform)
                {
                    candidate = await OpenPlatformAccountRouteAsync(CancellationToken.None);
                }
                if (ResumeSessionForTest == null && candidate == null) {
                    // A platform token has no fallback to the release route, so a missing platform
                    // route becomes an IOException, which the general catch turns into a scheduled
                    // retry.
                    if (platformToken) throw new IOException("平台账号入口暂未就绪，将自动重试。");
                    Release route = null;
                    // The public release is fetched only when the cached release lacks a verified
                    // login route; otherwise the next line falls back to latestRelease.
                    if (!HasVerifiedLoginRoute(latestRelease)) route = await GetPublicReleaseAsync();
                    route = route ?? latestRelease;
                    if (!HasVerifiedLoginRoute(route)) throw new IOException("暂时读不到原来的登录入口。");
                    // The fetched release replaces the cached one only when the cached one was
                    // unusable.
                    if (!HasVerifiedLoginRoute(latestRelease)) SetRelease(route);
                    candidate = new AccountClient(route.account);
                }
                AccountSession verified = ResumeSessionForTest == null
                    ? await Task.Run(() => candidate.Resume(token))
                    : await ResumeSessionForTest(token);
                // Gives up without a message if the form closed, someone signed in meanwhile, the
                // epoch moved, the login dialog is open, or the release changed so a non-platform
                // candidate no longer matches its account route.
                if (IsDisposed || accountSession != null || epoch != quizStateEpoch || loginDialogOpen
                    || (candidate != null && !candidate.IsLauncherPlatform
                        && (latestRelease == null || !candidate.Matches(latestRelease.account)))) return;
                // The reply must echo the same token and carry an account id; a platform session
                // must come back as a website session, and a website session needs a profile that
                // SiteProfile.Safe accepts. Anything else falls to the general catch, keeping the
                // saved login.
                if (verified == null || verified.token != token || verified.account == null
                    || string.IsNullOrEmpty(verified.account.id)
                    || (sessionPlatform && !verified.IsWebsite)
                    || (verified.IsWebsite && SiteProfile.Safe(verified.account.site_profile) == null))
                    throw new IOException("自动登录资料未完整返回，请稍后重试。");
                accountClient = candidate;
                gameAccountClient = null;
                accountSession = verified;
                sessionExpired = false;
                // Bumping the epoch makes any quiz refresh or restore started before this login
                // discard its result.
                quizStateEpoch++;
                suggestedAccount = verified.account.login;
                RefreshAccountControls(verified.account);
                bootPreferences = CurrentPreferences();
                if (!smoke) {
                    // A failed save is ignored because the session is already live in memory;
                    // smoke mode skips the disk write.
                    try { LauncherCore.SavePreferences(bootPreferences); } catch { }
                }
                SetStatus(SignedInStatus(true), GoodColor);
                // Quiz state is fetched here only off the platform route; friends are refreshed
                // either way.
                if (!UsesLauncherPlatform) await RefreshQuizStateAsync();
                await RefreshFriendsAsync(null, null);
            }
            catch (SessionExpiredException)
            {
                // Expired only means re-login. A signed link, provider outage
                // or file-write race must keep the account file; otherwise
                // every temporary problem silently logs everyone out.
                if (!loginDialogOpen && accountSession == null && epoch == quizStateEpoch
                    && (candidate == null || candidate.IsLauncherPlatform
                        || (latestRelease != null && candidate.Matches(latestRelease.account))))
                    ExpireSession(null);
            }
            catch (Exception)
            {
                // Real auth/network failures are temporary. Keep the file:
                // otherwise a brief provider outage or machine clock problem
                // signs every student out and forces a second login.
                if (!IsDisposed && accountSession == null && epoch == quizStateEpoch)
                {
                    // Sets the earliest time for another restore attempt, 20 seconds from now.
                    nextSessionRestore = DateTime.UtcNow.AddSeconds(20);
                    SetStatus("登录资料已保留，连接恢复后会自动登录。也可以点“账号 / 切换”手动登录。", MutedColor);
                }
            }
            finally
            {
                // Runs on every exit, including the early return, so the buttons never stay locked
                // in restoring mode.
                restoringSession = false;
                if (!IsDisposed) RefreshButtons();
            }
        }

        /// <summary>
        /// Renews only remembered, non-website sessions within one day of expiry, at most once per
        /// 20 seconds. For example, an expiry 30 hours away returns at once, while one 10 hours
        /// away triggers Resume.
        /// </summary>
        private async Task RenewSessionIfNeeded()
        {
            if (renewingSession || accountSession == null || accountClient == null
                || !SessionRouteReady || loginDialogOpen) return;
            AccountSession current = accountSession;
            AccountClient stableClient = accountClient;
            if (current.IsWebsite || !current.remembered || current.expires_utc > DateTime.UtcNow.AddDays(1).Ticks
                || DateTime.UtcNow < nextSessionRenew)
                return;
            renewingSession = true;
            // Set before the call so a failed attempt also waits 20 seconds before the next try.
            nextSessionRenew = DateTime.UtcNow.AddSeconds(20);
            try
            {
                AccountSession renewed = await Task.Run(() => stableClient.Resume(current.token));
                if (IsDisposed || !ReferenceEquals(accountSession, current)
                    || !ReferenceEquals(accountClient, stableClient) || !SessionRouteReady) return;
                // Updating fields in place keeps the same AccountSession reference, so
                // ReferenceEquals snapshots held by other pending operations still match.
                current.expires_utc = renewed.expires_utc;
                current.expires_in = renewed.expires_in;
                bootPreferences = CurrentPreferences();
                if (!smoke)
                {
                    try { LauncherCore.SavePreferences(bootPreferences); }
                    catch { }
                }
            }
            catch (SessionExpiredException)
            {
                // Expires only while the same client is active and the route is ready, so a reply
                // for a replaced client leaves the current login untouched.
                if (ReferenceEquals(accountClient, stableClient) && SessionRouteReady) ExpireSession(current);
            }
            catch
            {
                // A temporary network failure must not clear the local
                // session or interrupt play.
            }
            finally
            {
                // Cleared on every path so a later call can renew again.
                renewingSession = false;
            }
        }

        /// <summary>
        /// On the public route, fixed website pages open directly with a hint. Otherwise a study
        /// entry is requested for the current session in the background, turned into a target for
        /// the chosen page, and opened through the shell.
        /// </summary>
        private async Task OpenStudyAsync(StudyPage page)
        {
            if (ShowsGameWebsiteLinks) {
                if (UsingPublicRoute) {
                    if (page == StudyPage.Exam) OpenGameWebsite("https://privovex.example/learning/word-exam/", "答题前，确认云帆平台账号已关联你现在玩的方块英语账号。");
                    else OpenGameWebsite("https://privovex.example/learning/word-practice/", "已打开单词练习。");
                    return;
                }
                // Ignores the request while any other operation runs; openingStudyPage also blocks
                // a second study request until the first finishes.
                if (busy || closingGame || exchanging || openingStudyPage != null || restoringSession || loginDialogOpen || !SessionRouteReady) return;
                if (accountSession == null || (accountClient == null && OpenStudyForTest == null)) { SetStatus("先登录自己的账号，再进入学习平台。", MutedColor); return; }
                AccountSession requestedSession = accountSession;
                AccountClient requestedClient = accountClient;
                long epoch = studyNavigationEpoch;
                string pageName = page == StudyPage.Exam ? "英译中测验" : "插画800词";
                openingStudyPage = page;
                RefreshExchangeControls();
                try {
                    StudyEntry entry = OpenStudyForTest == null
                        ? await Task.Run(() => requestedClient.OpenStudy(requestedSession.token))
                        : await OpenStudyForTest(requestedSession.token);
                    // Abandoned if the login dialog opened, the route switched to public, the
                    // session was replaced or studyNavigationEpoch changed.
                    if (IsDisposed || loginDialogOpen || UsingPublicRoute
                        || !ReferenceEquals(accountSession, requestedSession) || epoch != studyNavigationEpoch) return;
                    string target = StudyNavigation.Target(entry, page);
                    if (OpenStudyBrowserForTest != null) OpenStudyBrowserForTest(target);
                    else if (!smoke) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                    SetStatus("请在浏览器核对学生身份，然后进入" + pageName + "。", GoodColor);
                }
                catch (SessionExpiredException) { ExpireSession(requestedSession); }
                catch (Exception)
                {
                    // The error is shown only if the request is still current, so a stale failure
                    // cannot overwrite newer status.
                    if (!IsDisposed && !loginDialogOpen && ReferenceEquals(accountSession, requestedSession) && epoch == studyNavigationEpoch)
                        SetStatus(pageName + "暂时没打开，请稍后再试。", ErrorColor);
                }
                finally
                {
                    // Cleared in finally so the exchange controls become usable again after
                    // success, failure or abandonment.
                    openingStudyPage = null;
                    if (!IsDisposed) RefreshExchangeControls();
                }
            }
        }
    }
}
