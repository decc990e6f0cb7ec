/*
 * Keeps the launcher window's controls in step with its state flags (busy, closing the game,
 * exchanging, login dialog open, session restore), the signed-in account session and the fetched
 * quiz and credit state. Most refresh paths end in RefreshExchangeControls and
 * RefreshPlayAdmission, and visible changes are pushed on through QueueWebState. Session expiry
 * clears the account, the cached quiz state and the stored token, and bumps quizStateEpoch so quiz
 * fetches started earlier are ignored when they finish. Friend-message alerts run off a poll timer
 * that backs off on failure, and produce a highlight, a taskbar flash, a generated chime or a tray
 * icon with an unread dot, depending on where the window is.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing.Imaging;
using System.Media;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Globalization;
using System.Text;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.ExceptionServices;
namespace RalriVo {
public sealed partial class LauncherForm : Form {
        /// <summary>
        /// A control is usable only when no operation runs and the game is not being closed; the
        /// update and verify buttons also stay off during an exchange or an open login dialog.
        /// RefreshExchangeControls, called at the end, assigns accountButton.Enabled and
        /// checkUpdatesButton.Enabled again by its own rule, so its values are the ones that stick.
        /// </summary>
        void RefreshButtons() {
            bool ready = !busy && !closingGame;
            directoryBox.Enabled=ready; nicknameBox.Enabled=ready; roleBox.Enabled=ready && accountSession!=null;
            accountButton.Enabled=ready;
            languageBox.Enabled=ready; memoryBox.Enabled=ready; browseButton.Enabled=ready; launcherUpdateButton.Enabled=ready && !exchanging && !loginDialogOpen;
            fullVerifyButton.Enabled=ready && !exchanging && !loginDialogOpen; checkUpdatesButton.Enabled=ready && !exchanging && !loginDialogOpen; checkUpdatesButton.Text=launcherUpdateOffered ? "更新启动器" : "检查更新"; settingsButton.Enabled=ready; installFolderLink.Enabled=ready;
            closeGameButton.Enabled=ready; closeGameButton.Text=closingGame ? "正在关闭…" : "强制关闭游戏"; RefreshMainAction(); RefreshExchangeControls();
        }
        /// <summary>
        /// Returns false without changing anything when the form is disposed or the current session
        /// is no longer the one that failed, so a late expiry from an older request cannot sign out
        /// a newer session. The login name is kept for the next login prompt.
        /// </summary>
        bool ExpireSession(AccountSession requested) {
            if (IsDisposed || accountSession != requested) return false;
            if (requested != null && requested.account != null) suggestedAccount = requested.account.login;
            // Bumping quizStateEpoch makes any quiz refresh still in flight stale, because
            // HandleQuizRefreshFailure only applies its result when its generation still equals
            // the epoch.
            accountSession = null; accountClient = null; gameAccountClient = null; sessionExpired = true; quizStateEpoch++; quizState = null; quizRefreshFailed = false;
            // A running launch is cancelled only if it was started with this same session.
            if (requested != null && launchingSession == requested && operationCancellation != null) operationCancellation.Cancel();
            roleBox.Items.Clear(); roleBox.Enabled=false;
            // The stored token fields are emptied so the next start has nothing to restore and
            // TryRestoreSessionAsync returns early.
            if (bootPreferences != null) { bootPreferences.SessionToken=""; bootPreferences.ProtectedSessionToken=""; bootPreferences.SessionExpiresUtc=0; bootPreferences.SessionRemembered=false; bootPreferences.SessionProvider=""; }
            // Preview (smoke) mode never writes preferences, and save errors are swallowed so the
            // expiry still reaches the status line.
            if (!smoke) { try { LauncherCore.SavePreferences(CurrentPreferences()); } catch { } }
            ApplyQuizInfo(); SetStatus("登录已过期，请重新登录。服务器连接不受影响。",ErrorColor); return true;
        }

        /// <summary>
        /// A session-expired error signs the user out only for a non-platform client. Any other
        /// failure marks credits as not refreshed, but only if no newer state was applied since the
        /// fetch began: a fetch started at epoch 4 is dropped once ApplyFetchedQuizState has raised
        /// the epoch to 5.
        /// </summary>
        void HandleQuizRefreshFailure(Exception error, AccountSession requested, long generation) {
            if (IsDisposed || accountSession != requested) return;
            if (error is SessionExpiredException && !UsesLauncherPlatform) { ExpireSession(requested); return; }
            if (generation == quizStateEpoch) ApplyFetchedQuizState(null, false);
        }

        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await; the continuation stays on the UI
        /// context.
        /// </summary>
        async void TryRestoreSession() { await TryRestoreSessionAsync().ConfigureAwait(true); }

        Task TryRestoreSessionAsync() {
        // Overlapping calls share the restore already in progress, so only one restore runs at a
        // time.
        if (sessionRestoreTask!=null && !sessionRestoreTask.IsCompleted) return sessionRestoreTask;
        // Returns an already completed task when there is nothing to restore: already signed in,
        // just expired, login dialog open, or no stored token.
        if (IsDisposed || accountSession!=null || sessionExpired || loginDialogOpen || bootPreferences==null || String.IsNullOrEmpty(bootPreferences.SessionToken)) return Task.FromResult(0);
        bool testMode=ResumeSessionForTest != null;
        // In preview mode a restore runs only when the ResumeSessionForTest hook is set.
        if (smoke && !testMode) return Task.FromResult(0);
        sessionRestoreTask=RestoreSessionCoreAsync();
        return sessionRestoreTask;
    }

        async Task RenewSessionAsync() {
        await RenewSessionIfNeeded().ConfigureAwait(true);
    }

        /// <summary>
        /// Web links may be opened only while the window is idle and not being torn down.
        /// </summary>
        bool CanOpenWebsite {
            get { return !busy && !closingGame && !exchanging && !loginDialogOpen && !IsDisposed; }
        }

        bool ShowsGameWebsiteLinks { get { return gameLibrary.SelectedId=="block-english"; } }
        void OpenGameWebsite(string target, string openedStatus) {
            // Because && binds tighter than ||, preview mode returns here unless a test hook is
            // set to receive the address instead of a browser.
            if (!ShowsGameWebsiteLinks || !CanOpenWebsite || smoke && OpenStudyBrowserForTest==null) return;
            try {
                if (OpenStudyBrowserForTest!=null) OpenStudyBrowserForTest(target);
                else Process.Start(new ProcessStartInfo(target) { UseShellExecute=true });
                SetStatus(openedStatus,GoodColor);
            } catch (Exception) { SetStatus("没能打开浏览器，可以访问 "+target,ErrorColor); }
        }
        void OpenWebsitePointsShop() {
            OpenGameWebsite("https://learning-platform.example/learning/points-shop/", "已打开积分商城。");
        }

        /// <summary>
        /// Raises the epoch so a failure from an older fetch cannot overwrite this result. A null
        /// state or one without credits counts as a failed refresh. Status priority is: refresh
        /// failed, then entry locked (showing the required minutes), then plain signed-in only when
        /// remaining time is known.
        /// </summary>
        void ApplyFetchedQuizState(LauncherState state,bool updateStatus) {
        quizStateEpoch++;
        quizState=state; quizRefreshFailed=state==null || state.credits == null;
        ApplyQuizInfo();
        if (!updateStatus) return;
        if (quizRefreshFailed) SetStatus("账号仍已登录，积分暂未刷新，稍后会自动重试。",MutedColor);
        else if (state.entry!=null && state.entry.locked) SetStatus("剩余时间不足 "+state.entry.minimum_minutes+" 分钟。点「答题赚积分」答题，再回来换时间。",ErrorColor);
        else if (state.remaining_seconds.HasValue) SetStatus("账号已登录。",GoodColor);
    }

        void SetServerLabel(string text) {
        serverBaseText=text;
        // The credit suffix is appended only in preview mode outside the public preview.
        serverLabel.Text=smoke && !publicPreview ? text + quizSuffix() : text;
        QueueWebState();
    }

        string quizSuffix() {
        if (quizState==null || quizState.credits==null) return "";
        // Negative remaining time is clamped to zero. Example: 4530 seconds gives 75 minutes,
        // shown as 1小时15分; 1800 seconds gives 30分钟.
        if (quizState.remaining_seconds.HasValue) { int minutes=Math.Max(0,quizState.remaining_seconds.Value)/60; string label=minutes>=60?(minutes/60)+"小时"+(minutes%60)+"分":minutes+"分钟"; return "  ｜  学分 "+quizState.credits.available+" · 今日剩余 "+label; }
        return "  ｜  学分 "+quizState.credits.available;
    }
        /// <summary>
        /// The server label is re-rendered only once base text exists. RefreshExchangeControls also
        /// ends in RefreshPlayAdmission, so admission is evaluated twice here.
        /// </summary>
        void ApplyQuizInfo() { if (serverBaseText.Length > 0) SetServerLabel(serverBaseText); RefreshExchangeControls(); RefreshPlayAdmission(); }
        void RefreshPlayAdmission() {
            bool needsRole=NeedsBlockEnglishRole;
            // time is true when signed in and LaunchAdmission reports a reason to block play.
            bool time=accountSession!=null && LaunchAdmission.BlockReason(quizState)!=null;
            // insufficient separates a known shortage (entry and remaining time present) from
            // state that is still being verified.
            bool insufficient=time && quizState!=null && quizState.entry!=null && quizState.remaining_seconds.HasValue;
            // NeedsBlockEnglishRole is only true with a session, so accountSession is non-null
            // whenever the token is read.
            bool platformRole=needsRole && AccountClient.IsLauncherPlatformToken(accountSession.token);
            // When a role is missing the button stays usable only for a platform token, where it
            // sets up the role; otherwise it is blocked while any admission reason exists.
            playButton.Enabled=!busy && !closingGame && !exchanging && !restoringSession && !loginDialogOpen && (needsRole ? platformRole : !time);
            // The label picks the first matching case: role needed, busy, restoring, expired, time
            // blocked, then ready to play.
            playButton.Text=needsRole ? (platformRole ? "设置方块英语角色" : "需要方块英语角色") : busy ? "请稍候…" : restoringSession ? "登录中…" : sessionExpired ? "重新登录" : time ? (insufficient ? "时间不足" : "核实时间…") : "开始游戏";
            accountButton.Text=accountSession==null ? "登录" : "切换账号"; tips.SetToolTip(accountButton, sessionExpired ? "登录已过期，请重新登录。服务器连接不受影响。" : "使用鼓捣星球账号登录启动器。");
            tips.SetToolTip(playButton, sessionExpired ? "登录已过期，请重新登录。服务器连接不受影响。" : time ? LaunchAdmission.BlockReason(quizState) : "启动前核实最新游戏时间。");
        }
        void RefreshExchangeControls() {
            UpdateAccountChrome();
            UpdateChatLayout();
            bool signedIn=accountSession!=null, publicRoute=UsingPublicRoute;
            bool sessionReady=signedIn && SessionRouteReady && !busy && !closingGame && !exchanging && !restoringSession && !loginDialogOpen;
            bool normalActions=sessionReady && !openingStudyPage.HasValue;
            // On the public route the quiz and study buttons only open web pages; otherwise they
            // need a ready session and no study page already opening.
            quizButton.Enabled=publicRoute ? CanOpenWebsite : normalActions;
            studyButton.Enabled=publicRoute ? CanOpenWebsite : normalActions;
            pointsShopButton.Enabled=CanOpenWebsite;
            studyButton.Text=publicRoute ? "单词练习" : openingStudyPage==StudyPage.Practice ? "正在打开…" : "去学习";
            quizButton.Text=openingStudyPage==StudyPage.Exam ? "正在打开…" : "答题赚积分";
            tips.SetToolTip(studyButton, publicRoute ? "在浏览器打开鼓捣星球的单词模拟练习。" : "打开插画800词练习。");
            tips.SetToolTip(quizButton, publicRoute ? "在鼓捣星球答题赚积分，再回来换游戏时间。" : "打开英译中测验，过关攒积分，再用积分换时间。");
            tips.SetToolTip(pointsShopButton, "在浏览器打开鼓捣星球积分商城。");
            reviewPlanLink.Enabled=!busy && !closingGame && !publicRoute;
            officialPurchaseLink.Enabled=!busy && !closingGame;
            // The create-role button and menu item are hidden, yet their enabled state is still
            // kept in step with the session.
            createRoleButton.Visible=false;
            createRoleMenuItem.Available=false;
            createRoleMenuItem.Enabled=createRoleButton.Enabled=sessionReady && !publicRoute;
            // Credits count as known only with a ready session, credits present and no failed
            // refresh.
            bool have=signedIn && SessionRouteReady && quizState!=null && quizState.credits!=null && !quizRefreshFailed;
            long available=have ? quizState.credits.available : 0;
            bool canExchange=have && !busy && !closingGame && !exchanging;
            accountButton.Enabled=!busy && !closingGame && !exchanging && !loginDialogOpen;
            checkUpdatesButton.Enabled=!busy && !closingGame && !exchanging && !loginDialogOpen;
            // Each buy button needs at least as many credits as its minutes. With 7 credits buy1
            // and buy5 are enabled, buy10 and buy30 are not.
            buy1.Enabled=canExchange && available >= 1; buy5.Enabled=canExchange && available >= 5; buy10.Enabled=canExchange && available >= 10; buy30.Enabled=canExchange && available >= 30;
            // The hint takes the first matching case, from signed out through role needed,
            // exchanging, refresh failed and loading, to the credit count.
            exchangeHint.Text= !signedIn ? (sessionExpired ? "请重新登录" : "登录后可用") : NeedsBlockEnglishRole ? "关联游戏角色后可用" : exchanging ? "正在兑换…" : quizRefreshFailed ? "积分暂未刷新" : !have ? "正在读取积分…" : ("可用 "+available+" 积分");
            tips.SetToolTip(exchangeHint, quizRefreshFailed ? "账号仍已登录。积分服务暂未响应，稍后会自动重试。" : "1 积分 = 1 分钟，兑换后加到今日剩余时间。按可用积分启用兑换按钮。");
            // Remaining time is shown in whole minutes, rounded down: 359 seconds shows 5.
            timeLabel.Text=have && quizState.remaining_seconds.HasValue ? "今日剩余 "+(Math.Max(0,quizState.remaining_seconds.Value)/60)+" 分钟" : "1 积分换 1 分钟";
            RefreshPlayAdmission();
            QueueWebState();
        }

        void SetStatus(string message, Color color) {
            if (IsDisposed)return;
            statusLabel.Text=message??"";
            // Colors are matched by equality: ErrorColor and GoodColor map to display shades,
            // anything else shows as Pale. A null message shows as empty.
            statusLabel.ForeColor = color == ErrorColor ? Color.FromArgb(255,167,159) : color == GoodColor ? Signal : Pale;
            tips.SetToolTip(statusLabel,message??"");
            QueueWebState();
        }
        void ShowFailure(string title, Exception error) {
            if (IsDisposed)return;
            // error must not be null, since its Message is read for both the status line and the
            // notes box.
            SetStatus(title+"："+error.Message, ErrorColor);
            notesBox.Text=title+"\r\n\r\n"+error.Message; transferLabel.Text="";
        }
        void HandleClosing(object sender, FormClosingEventArgs args) {
                // While an operation runs, outside a self-update, closing is refused,
                // closingAfterOperation is set and the operation is cancelled.
                if (busy && !applyingSelfUpdate) {
                    args.Cancel=true;
                    closingAfterOperation=true;
                    CancelOperation();
                    return;
                }
                // Preferences are saved on close except in preview mode and during a self-update;
                // save errors are ignored so closing goes on.
                if (!smoke && !applyingSelfUpdate) {
                    try { LauncherCore.SavePreferences(CurrentPreferences()); }
                    catch { }
                }
            }
        /// <summary>
        /// Uses binary units: 1572864 bytes gives 1.5 MB, anything under 1 MiB is shown in KB, and
        /// 0 gives 0.0 KB. Formatting follows the current culture.
        /// </summary>
        static string FormatBytes(long bytes) {
            if(bytes>=1073741824) return (bytes/1073741824.0).ToString("0.00")+" GB";
            if(bytes>=1048576) return (bytes/1048576.0).ToString("0.0")+" MB";
            return (bytes/1024.0).ToString("0.0")+" KB";
        }
        public void RenderPreview(string output) {
            // Export is only allowed in preview mode; layout is forced first so the snapshot shows
            // final control positions.
            if(!smoke) throw new InvalidOperationException("只能在预览模式导出界面。");
            PerformLayout();
            using(Bitmap image=new Bitmap(Width,Height)) {
                DrawToBitmap(image,new Rectangle(Point.Empty,Size));
                // The target directory is created first, so a new output path works.
                string full=Path.GetFullPath(output); Directory.CreateDirectory(Path.GetDirectoryName(full)); image.Save(full, ImageFormat.Png);
            }
        }
        protected override void Dispose(bool disposing) {
            if(disposing) {
                if (webSocial != null) webSocial.Dispose();
                statusTimer.Dispose(); DisposeFriendAlerts(); tips.Dispose(); gameLogo.Dispose(); launcherLogo.Dispose();
                launcherIcon.Dispose(); if(libraryTileLogo!=null)libraryTileLogo.Dispose(); if(gameCover!=null)gameCover.Dispose();
                // studyButton is disposed here only when detached; controls still inside the form
                // are disposed by base.Dispose with their parent.
                if(studyButton.Parent==null) studyButton.Dispose(); reviewPlanLink.Dispose(); officialPurchaseLink.Dispose(); createRoleButton.Dispose(); createRoleMenuItem.Dispose();
                if(operationCancellation!=null) operationCancellation.Cancel();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns null until the session route is ready. A non-platform client is used directly. A
        /// platform client also needs a verified login route and a platform role, and then uses a
        /// separate client built from latestRelease.account, rebuilt whenever it no longer matches.
        /// </summary>
        AccountClient CurrentGameClient() {
            if (!SessionRouteReady || accountClient==null || accountSession==null) return null;
            if (!accountClient.IsLauncherPlatform) return accountClient;
            if (!HasVerifiedLoginRoute(latestRelease) || !BlockEnglishGame.HasPlatformRole(accountSession.account)) return null;
            if (gameAccountClient==null || !gameAccountClient.Matches(latestRelease.account)) gameAccountClient=new AccountClient(latestRelease.account);
            return gameAccountClient;
        }

        bool UsesLauncherPlatform { get { return accountClient != null && accountClient.IsLauncherPlatform; } }
        bool NeedsBlockEnglishRole { get { return accountSession != null && UsesLauncherPlatform && !BlockEnglishGame.HasPlatformRole(accountSession.account); } }
        /// <summary>
        /// Platform accounts get a short message. Otherwise a fresh login with no roles is told to
        /// contact an admin, and the rest depends on whether the game is ready, downloaded but not
        /// finished, or not installed.
        /// </summary>
        string SignedInStatus(bool restored) { return UsesLauncherPlatform ? (restored ? "已自动登录。" : "账号已登录。") : roleBox.Items.Count==0 && !restored ? "此账号还没有 MC 角色，请联系管理员。" : (gameReady ? (restored ? "已自动登录，选好角色即可开始。":"账号已登录，选好角色即可开始。") : (gamePrepared ? "文件已下载。点「完成安装」继续，已下载的文件会保留。" : (restored ? "已自动登录。请先安装游戏。":"账号已登录。请先安装游戏。"))); }
        void UpdatePlatformRoles(AccountSession session, StudentAccount verified) {
            GameRole[] cachedRoles=session.account.roles ?? new GameRole[0];
            GameRole[] verifiedRoles=verified.roles ?? new GameRole[0];
            // Roles are compared in order, field by field; cached [A,B] against verified [B,A]
            // counts as changed, as does any null entry.
            if (cachedRoles.Length==verifiedRoles.Length) {
                bool same=true;
                for(int i=0;i<cachedRoles.Length;i++) {
                    GameRole cachedRole=cachedRoles[i],verifiedRole=verifiedRoles[i];
                    if(cachedRole==null || verifiedRole==null || cachedRole.id!=verifiedRole.id || cachedRole.game!=verifiedRole.game || cachedRole.instance!=verifiedRole.instance || cachedRole.name!=verifiedRole.name || cachedRole.external_id!=verifiedRole.external_id) { same=false; break; }
                }
                if(same) return;
            }
            GameRole selected=roleBox.SelectedItem as GameRole;
            session.account.roles=verifiedRoles;
            // Changed roles drop the cached quiz state and invalidate fetches in flight, since
            // credits may belong to another role.
            quizStateEpoch++; quizState=null; quizRefreshFailed=false;
            RefreshAccountControls(session.account);
            // The earlier selection is restored by role id when that role still exists after the
            // list is rebuilt.
            if(selected != null) {
                GameRole match=roleBox.Items.OfType<GameRole>().FirstOrDefault(role=>role.id==selected.id);
                if(match != null) roleBox.SelectedItem=match;
            }
        }

        void InitializeFriendAlerts() {
            // A failed poll backs the timer off; the handler quits once the form is disposed or
            // signed out.
            friendBoardTimer.Tick += async (source, args) => {
                if (IsDisposed || accountClient == null) return;
                try {
                    await PollFriendsAsync().ConfigureAwait(true);
                } catch {
                    if (!IsDisposed && accountClient != null) RescheduleFriendPoll(false);
                }
            };
            messageHighlightTimer.Tick += (source, args) => ClearMessageHighlight();
            Activated += (source, args) => StopTaskbarFlash();
            Resize += (source, args) => {
                if (!Visible || IsDisposed || Disposing) return;
                // The last non-minimized state is remembered for restoring from the tray;
                // minimizing with the tray option hides the window to the tray.
                if (WindowState != FormWindowState.Minimized) lastShownWindowState=WindowState;
                else if (minimizeToTray.Checked) MoveToNotificationTray();
            };
        }

        Control BuildNotificationSettings() {
            ChromePanel panel=Plate("notificationSettings",new Padding(0,0,0,9), new Padding(13,5,13,7));
            // A two-column grid whose title spans both columns, with one checkbox per column below
            // it.
            TableLayoutPanel grid=TransparentGrid(2,new[]{24,-1});
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52));
            Label title=Heading("通知",10.5f,Ink);
            grid.Controls.Add(title,0,0); grid.SetColumnSpan(title,2);
            foreach(CheckBox box in new[]{minimizeToTray,newMessageSound}) {
                box.Dock=DockStyle.Fill; box.Margin=Padding.Empty;
                // High-contrast mode uses the system text color instead of the theme ink.
                box.ForeColor=SystemInformation.HighContrast ? SystemColors.WindowText : Ink;
                box.Font=new Font("Microsoft YaHei UI",10); box.BackColor=Color.Transparent;
            }
            grid.Controls.Add(minimizeToTray,0,1); grid.Controls.Add(newMessageSound,1,1);
            panel.Controls.Add(grid);
            return panel;
        }

        void ResetFriendAlerts() {
            // Clears unread tracking and presence age, then restarts polling at the base interval,
            // except in preview mode or when no friends owner is set.
            friendUnreadAlerts.Reset();
            friendPresenceAge.Reset();
            friendBoardPoll=null;
            silenceFriendBoardPoll=false;
            friendBoardTimer.Stop();
            friendBoardTimer.Interval=FriendBoardPollMilliseconds;
            if (!smoke && friendsOwner != null) friendBoardTimer.Start();
        }

        void ForgetFriendPresence() {
            // Does nothing unless the presence stopwatch is running, so presence is cleared once
            // per stale period.
            if (!friendPresenceAge.IsRunning) return;
            friendPresenceAge.Reset();
            friends.ClearPresence();
            QueueWebState();
        }

        void RescheduleFriendPoll(bool succeeded) {
            // Success returns to FriendBoardPollMilliseconds; each failure doubles the current
            // interval, capped at FriendBoardRetryLimit.
            int next=succeeded ? FriendBoardPollMilliseconds : Math.Min(friendBoardTimer.Interval*2, FriendBoardRetryLimit);
            bool wasRunning=friendBoardTimer.Enabled;
            friendBoardTimer.Stop();
            friendBoardTimer.Interval=next;
            // The timer is restarted only if it was running, so a stopped timer stays stopped.
            if (wasRunning) friendBoardTimer.Start();
        }

        bool CanAcknowledgeFriendMessages() {
            // Messages count as read only while the window is shown, not minimized and in the
            // foreground; preview mode always allows it.
            return smoke || (IsHandleCreated && Visible && WindowState != FormWindowState.Minimized && GetForegroundWindow()==Handle);
        }

        void ObserveFriendUnread(FriendBoard board, bool fromPoll) {
            // Where the window is decides how alerts appear: a visible tray icon means Tray; a
            // shown, non-minimized window that is foreground, or owns the foreground window, means
            // Foreground; anything else means Taskbar.
            FriendAlertWindow state=FriendAlertWindow.Taskbar;
            if (notificationTray!=null && notificationTray.Visible) state=FriendAlertWindow.Tray;
            else if (Visible && IsHandleCreated && WindowState != FormWindowState.Minimized) {
                IntPtr active=GetForegroundWindow();
                if (active==Handle || GetAncestor(active,RootOwner)==Handle) state=FriendAlertWindow.Foreground;
            }
            // The open chat thread is passed only when the user can actually see it, so only that
            // thread can be taken as read.
            string visibleThread=(state==FriendAlertWindow.Foreground && CanAcknowledgeFriendMessages()) ? friendChat.VisibleThread : null;
            // Polled results can be silenced with silenceFriendBoardPoll, and the result is a set
            // of flags checked one by one below.
            FriendAlert alert=friendUnreadAlerts.Observe(board, fromPoll && !silenceFriendBoardPoll, state, visibleThread, newMessageSound.Checked);
            if ((alert & FriendAlert.Highlight)!=0) {
                chatToggle.HighlightActivity=true;
                settingsUnreadMessages.ForeColor=SystemInformation.HighContrast ? SystemColors.Highlight : Amber;
                // Stop then Start restarts the highlight countdown on each new message.
                messageHighlightTimer.Stop(); messageHighlightTimer.Start();
            }
            if ((alert & FriendAlert.Flash)!=0 && !smoke && ShowInTaskbar) SetTaskbarFlash(FlashTaskbar, 3);
            if ((alert & FriendAlert.Sound)!=0 && !smoke) PlayMessageSound();
        }

        void ClearMessageHighlight() {
            messageHighlightTimer.Stop();
            if (!chatToggle.HighlightActivity) return;
            chatToggle.HighlightActivity=false;
            settingsUnreadMessages.ForeColor=SystemInformation.HighContrast ? SystemColors.WindowText : Pale;
            QueueWebState();
        }

        /// <summary>
        /// Needs a window handle. Flags of 0 stop flashing, and taskbarFlashing records the state
        /// so StopTaskbarFlash calls the API only when needed.
        /// </summary>
        void SetTaskbarFlash(uint flags, uint count) {
            if (!IsHandleCreated) return;
            FlashInfo info=new FlashInfo { Size=(uint)Marshal.SizeOf(typeof(FlashInfo)), Window=Handle, Flags=flags, Count=count };
            FlashWindowEx(ref info);
            taskbarFlashing=flags!=0;
        }

        void StopTaskbarFlash() {
            if (taskbarFlashing) SetTaskbarFlash(0,0);
        }

        void MoveToNotificationTray() {
            // The tray icon and its menu are created once and reused on each later minimize.
            if (notificationTray==null) {
                notificationTrayMenu=new ContextMenuStrip();
                notificationTrayMenu.Items.Add("打开启动器",null,(source,args)=>RestoreFromNotificationTray());
                notificationTrayMenu.Items.Add("退出启动器",null,(source,args)=>Close());
                notificationTray=new NotifyIcon { Icon=launcherIcon, ContextMenuStrip=notificationTrayMenu };
                notificationTray.MouseDoubleClick+=(source,e)=>{ if(e.Button==MouseButtons.Left) RestoreFromNotificationTray(); };
            }
            UpdateNotificationTray();
            notificationTray.Visible=true;
            StopTaskbarFlash();
            Hide();
        }

        void UpdateNotificationTray() {
            if (notificationTray==null) return;
            // Counts above 99 are shown as 99+.
            string count=unreadFriendMessages > 99 ? "99+" : unreadFriendMessages.ToString(CultureInfo.InvariantCulture);
            notificationTray.Text=unreadFriendMessages > 0 ? "鼓捣启动器 · " + count + " 条未读消息" : "鼓捣启动器";
            // The badged icon is built once and cached for later updates.
            if (unreadFriendMessages > 0 && unreadTrayIcon==null) {
                // 托盘图标加一个提示点；GetHicon 的句柄复制成托管图标后立即释放。
                using (Bitmap image=launcherIcon.ToBitmap()) {
                    using (Graphics g=Graphics.FromImage(image)) using (Brush dot=new SolidBrush(ErrorColor)) {
                        g.SmoothingMode=SmoothingMode.AntiAlias;
                        // The dot's diameter is two fifths of the icon width, placed at the top
                        // right: a 32-pixel icon gets a 12-pixel dot at x=20.
                        int size=image.Width * 2 / 5;
                        g.FillEllipse(dot, image.Width - size, 0, size, size);
                    }
                    IntPtr handle=image.GetHicon();
                    try { using (Icon owned=Icon.FromHandle(handle)) unreadTrayIcon=(Icon)owned.Clone(); }
                    finally { DestroyIcon(handle); }
                }
            }
            // The icon swaps back to the plain launcher icon once nothing is unread.
            notificationTray.Icon=unreadFriendMessages > 0 ? unreadTrayIcon : launcherIcon;
        }

        void PlayMessageSound() {
            try {
                // The player is created once over the generated WAV stream and reused.
                if (messageSoundPlayer==null) messageSoundPlayer=new SoundPlayer(MessageChime());
                messageSoundPlayer.Play();
            } catch (Exception) {
                // 没有声音设备时只保留消息高亮。
            }
        }

        // 两段短音的 16 位单声道 WAV。
        static MemoryStream MessageChime() {
            // 0.3 seconds at 22050 Hz gives 6615 samples, so the data chunk is 13230 bytes and the
            // RIFF size is 36 plus that.
            const int rate=22050; int samples=rate * 3 / 10;
            var stream=new MemoryStream(); var writer=new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples * 2); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk: 16-byte size, PCM format 1, one channel, byte rate rate times 2, block
            // align 2, 16 bits per sample.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(samples * 2);
            for (int i=0;i<samples;i++) {
                // The first half plays 880 Hz and the second 1320 Hz; within each half the volume
                // falls linearly from full toward zero.
                double tone=i < samples / 2 ? 880 : 1320, fade=1.0 - (i % (samples / 2)) / (double)(samples / 2);
                // Peak amplitude 9000 keeps the chime well under the 16-bit limit of 32767.
                writer.Write((short)(Math.Sin(2 * Math.PI * tone * i / rate) * 9000 * fade));
            }
            // Rewinds so the player reads the WAV from its header.
            writer.Flush(); stream.Position=0; return stream;
        }

        void DisposeFriendAlerts() {
            friendBoardTimer.Dispose(); messageHighlightTimer.Dispose();
            // The tray icon is hidden before disposal so it leaves the notification area.
            if (notificationTray!=null) { notificationTray.Visible=false; notificationTray.Dispose(); }
            if (notificationTrayMenu!=null) notificationTrayMenu.Dispose();
            if (unreadTrayIcon!=null) unreadTrayIcon.Dispose();
            if (messageSoundPlayer!=null) messageSoundPlayer.Dispose();
        }

        void RestoreFromNotificationTray() {
            // Only the tray menu and double-click call this, and both exist only with a tray icon,
            // which is hidden again once the window is shown.
            WindowState=lastShownWindowState;
            Show(); notificationTray.Visible=false; Activate(); RenderSocialSurface();
        }
    }
}
