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
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.ExceptionServices;
namespace RalriVo {
public sealed partial class LauncherForm : Form {
        void RefreshButtons() {
            bool ready = !busy && !closingGame;
            directoryBox.Enabled=ready; nicknameBox.Enabled=ready; roleBox.Enabled=ready && accountSession!=null;
            accountButton.Enabled=ready;
            languageBox.Enabled=ready; memoryBox.Enabled=ready; browseButton.Enabled=ready; launcherUpdateButton.Enabled=ready && !exchanging && !loginDialogOpen;
            fullVerifyButton.Enabled=ready && !exchanging && !loginDialogOpen; checkUpdatesButton.Enabled=ready && !exchanging && !loginDialogOpen; checkUpdatesButton.Text=launcherUpdateOffered ? "更新启动器" : "检查更新"; settingsButton.Enabled=ready; installFolderLink.Enabled=ready;
            closeGameButton.Enabled=ready; closeGameButton.Text=closingGame ? "正在关闭…" : "强制关闭游戏"; RefreshMainAction(); RefreshExchangeControls();
        }
        bool ExpireSession(AccountSession requested) {
            if (IsDisposed || accountSession != requested) return false;
            if (requested != null && requested.account != null) suggestedAccount = requested.account.login;
            accountSession = null; accountClient = null; gameAccountClient = null; sessionExpired = true; quizStateEpoch++; quizState = null; quizRefreshFailed = false;
            if (requested != null && launchingSession == requested && operationCancellation != null) operationCancellation.Cancel();
            roleBox.Items.Clear(); roleBox.Enabled=false;
            if (bootPreferences != null) { bootPreferences.SessionToken=""; bootPreferences.ProtectedSessionToken=""; bootPreferences.SessionExpiresUtc=0; bootPreferences.SessionRemembered=false; bootPreferences.SessionProvider=""; }
            if (!smoke) { try { LauncherCore.SavePreferences(CurrentPreferences()); } catch { } }
            ApplyQuizInfo(); SetStatus("登录已过期，请重新登录。服务器连接不受影响。",ErrorColor); return true;
        }

        void HandleQuizRefreshFailure(Exception error, AccountSession requested, long generation) {
            if (IsDisposed || accountSession != requested) return;
            if (error is SessionExpiredException && !UsesLauncherPlatform) { ExpireSession(requested); return; }
            if (generation == quizStateEpoch) ApplyFetchedQuizState(null, false);
        }

        async Task RefreshQuizStateAsync() {
        if (accountSession==null || !SessionRouteReady) return;
        SetServerLabel("读取账号…");
        AccountSession requested=accountSession; AccountClient client=accountClient; long generation=++quizStateEpoch;
        try { LauncherState state=await client.StateAsync().ConfigureAwait(true); if (IsDisposed || accountSession!=requested || generation!=quizStateEpoch) return; ApplyFetchedQuizState(state, true); }
        catch (Exception error) { HandleQuizRefreshFailure(error, requested, generation); }
        finally { if (!IsDisposed && accountSession==requested && accountClient==client) RefreshExchangeControls(); }
        }

        async Task RefreshQuizStateSilentAsync() {
        if (accountSession==null || !SessionRouteReady) return;
        AccountSession requested=accountSession;
        AccountClient client=accountClient;
        long generation=++quizStateEpoch;
        try {
            LauncherState state=await client.StateAsync().ConfigureAwait(true);
            if (IsDisposed || accountSession!=requested || generation!=quizStateEpoch) return;
            ApplyFetchedQuizState(state, true);
        }
        catch (Exception error) { HandleQuizRefreshFailure(error, requested, generation); }
        finally { if (!IsDisposed && accountSession==requested) RefreshExchangeControls(); }
        }

        async void TryRestoreSession() { await TryRestoreSessionAsync().ConfigureAwait(true); }

        Task TryRestoreSessionAsync() {
        if (sessionRestoreTask!=null && !sessionRestoreTask.IsCompleted) return sessionRestoreTask;
        if (IsDisposed || accountSession!=null || sessionExpired || loginDialogOpen || bootPreferences==null || String.IsNullOrEmpty(bootPreferences.SessionToken)) return Task.FromResult(0);
        Func<AccountClient, CancellationToken, Task<AccountSession>> testRestore=ResumeSessionForTest;
        bool testMode=testRestore != null;
        if (smoke && !testMode) return Task.FromResult(0);
        sessionRestoreTask=RestoreSessionCoreAsync();
        return sessionRestoreTask;
    }

        async Task RestoreSessionCoreAsync() {
        if (IsDisposed || accountSession!=null || sessionExpired || loginDialogOpen || bootPreferences==null || String.IsNullOrEmpty(bootPreferences.SessionToken)) return;
        Func<AccountClient, CancellationToken, Task<AccountSession>> testRestore=ResumeSessionForTest;
        bool testMode=testRestore != null;
        if (smoke && !testMode) return;
        restoringSession=true;
        SetServerLabel("正在自动登录…");
        SetStatus("登录还在有效期内，正在自动恢复账号…",MutedColor);
        AppPreferences preferences=bootPreferences;
        string restoredToken=preferences.SessionToken;
        long expiresUtc=preferences.SessionExpiresUtc;
        bool wasRemembered=preferences.SessionRemembered;
        bool platformSession=String.Equals(preferences.SessionProvider, "platform", StringComparison.OrdinalIgnoreCase) || AccountClient.IsLauncherPlatformToken(restoredToken);
        try {
            AccountClient client;
            if (platformSession) {
                client=await OpenPlatformAccountRouteAsync(CancellationToken.None).ConfigureAwait(true);
            } else {
                if (String.IsNullOrWhiteSpace(latestRelease.api_url)) throw new InvalidOperationException("服务器连接还没有准备好。请稍后再试。");
                client=new AccountClient(latestRelease.api_url, wasRemembered);
            }
            AccountSession session=testMode ? await testRestore(client,CancellationToken.None).ConfigureAwait(true) : await client.IdentityAsync(restoredToken,CancellationToken.None).ConfigureAwait(true);
            AccountClient gameClient=testMode && !platformSession ? new AccountClient("https://game-service.example") : client;
            AccountClient blockClient=new AccountClient(session.mcApi ?? session.api_base, wasRemembered);
            AccountSession restoredSession=new AccountSession(session.token,wasRemembered,session.account,blockClient,gameClient);
            SilencePlatformMessageSync();
            ApplySession(restoredSession);
            ApplyFetchedQuizState(null,false);
            RequestRoute("restored-session", false);
            await RenewSessionAsync().ConfigureAwait(true);
            friends.ApplyIdentity(session.identity);
            UpdateSocialIdentity();
            friendChat.NotificationsChanged -= ApplyServerNotifications;
            friendChat.NotificationsChanged += ApplyServerNotifications;
            notifications.ApplyServer(session.notifications);
            chatToggle.UnreadText=notifications.UnreadText; chatToggle.HasNotifications=notifications.Unread > 0;
            await friendChat.AttachAsync(client, session.token).ConfigureAwait(true);
            await RenewSessionAsync().ConfigureAwait(true);
            await PollFriendsAsync().ConfigureAwait(true);
            QueueWebState();
            SetNotice(notice);
        }
        catch {
            platformSignIn.RevokeProof(restoredToken);
            if (smoke) return;
            bool expired=wasRemembered && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expiresUtc;
            if (IsDisposed || accountSession!=null) return;
            SetServerLabel(latestRelease==null ? "等待服务器配置…" : "服务器已连接");
            if (wasRemembered && !expired && !loginDialogOpen && Visible && !IsDisposed) {
                HandshakeRetryTimer.Stop(); HandshakeRetryTimer.Start();
                SetStatus("暂时无法自动登录，正在重试…",MutedColor);
                return;
            }
            if (expired) preferences.SessionProvider="";
            preferences.SessionToken="";
            preferences.ProtectedSessionToken="";
            preferences.SessionExpiresUtc=0;
            preferences.SessionRemembered=false;
            preferences.SessionProvider="";
            try { LauncherCore.SavePreferences(preferences); } catch { }
            string platformProvider=ExternalLoginProviders.LegacyPlatformProviderId();
            SetStatus(expired ? ExternalLoginProviders.IsTemporaryPlatformToken(restoredToken) ? "上次临时登录已失效。请重新登录；本次不会自动登录。" : "登录已过期，请重新登录。" : "自动登录没有成功，请重新登录。", ErrorColor);
        }
        finally {
            restoringSession=false;
            RefreshButtons();
        }
    }

        async Task RenewSessionAsync() {
        await RenewSessionAsync(false).ConfigureAwait(true);
    }

        bool CanOpenWebsite {
            get { return !busy && !closingGame && !exchanging && !loginDialogOpen && !IsDisposed; }
        }

        bool ShowsGameWebsiteLinks { get { return gameLibrary.SelectedId=="block-english"; } }
        void OpenGameWebsite(string target, string openedStatus) {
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

    async Task OpenStudyAsync(StudyPage page) {
        if (!CanOpenWebsite || openingStudyPage.HasValue || !SessionRouteReady) return;
        openingStudyPage=page; RefreshExchangeControls(); bool success=false;
        try {
            if (!await LauncherPlatformSession.RenewAsync().ConfigureAwait(true)) { AccountSession before=accountSession; if (before!=null) ExpireSession(before); return; }
            StudyLink link=accountClient.CreateStudyLink();
            await LauncherPlatformSession.AttachBrowserAsync().ConfigureAwait(true);
            string target=StudyLinks.Build(page, link);
            if (OpenStudyBrowserForTest!=null) OpenStudyBrowserForTest(target);
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute=true });
            success=true;
            SetStatus(page==StudyPage.Exam ? "已打开答题页面。" : "已打开插画800词。", GoodColor);
        } catch (Exception error) { SetStatus((error is SessionExpiredException ? "登录已过期，请重新登录。" : "没能打开学习页面："+error.Message),ErrorColor); }
        finally { if (!IsDisposed) { openingStudyPage=null; RefreshExchangeControls(); if (success && page==StudyPage.Exam) ApplyQuizInfo(); } }
    }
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
        serverLabel.Text=smoke && !publicPreview ? text + quizSuffix() : text;
        QueueWebState();
    }

        string quizSuffix() {
        if (quizState==null || quizState.credits==null) return "";
        if (quizState.remaining_seconds.HasValue) { int minutes=Math.Max(0,quizState.remaining_seconds.Value)/60; string label=minutes>=60?(minutes/60)+"小时"+(minutes%60)+"分":minutes+"分钟"; return "  ｜  学分 "+quizState.credits.available+" · 今日剩余 "+label; }
        return "  ｜  学分 "+quizState.credits.available;
    }
        void ApplyQuizInfo() { if (serverBaseText.Length > 0) SetServerLabel(serverBaseText); RefreshExchangeControls(); RefreshPlayAdmission(); }
        void RefreshPlayAdmission() {
            bool needsRole=NeedsBlockEnglishRole;
            bool time=accountSession!=null && LaunchAdmission.BlockReason(quizState)!=null;
            bool insufficient=time && quizState!=null && quizState.entry!=null && quizState.remaining_seconds.HasValue;
            bool platformRole=needsRole && AccountClient.IsLauncherPlatformToken(accountSession.token);
            playButton.Enabled=!busy && !closingGame && !exchanging && !restoringSession && !loginDialogOpen && (needsRole ? platformRole : !time);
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
            quizButton.Enabled=publicRoute ? CanOpenWebsite : normalActions;
            studyButton.Enabled=publicRoute ? CanOpenWebsite : normalActions;
            pointsShopButton.Enabled=CanOpenWebsite;
            studyButton.Text=publicRoute ? "单词练习" : openingStudyPage==StudyPage.Vocabulary ? "正在打开…" : "去学习";
            quizButton.Text=openingStudyPage==StudyPage.Exam ? "正在打开…" : "答题赚积分";
            tips.SetToolTip(studyButton, publicRoute ? "在浏览器打开鼓捣星球的单词模拟练习。" : "打开插画800词练习。");
            tips.SetToolTip(quizButton, publicRoute ? "在鼓捣星球答题赚积分，再回来换游戏时间。" : "打开英译中测验，过关攒积分，再用积分换时间。");
            tips.SetToolTip(pointsShopButton, "在浏览器打开鼓捣星球积分商城。");
            reviewPlanLink.Enabled=!busy && !closingGame && !publicRoute;
            downloadLink.Enabled=!busy && !closingGame;
            createRoleButton.Visible=false;
            createRoleMenuItem.Available=false;
            createRoleMenuItem.Enabled=createRoleButton.Enabled=sessionReady && !publicRoute;
            bool have=signedIn && SessionRouteReady && quizState!=null && quizState.credits!=null && !quizRefreshFailed;
            long available=have ? quizState.credits.available : 0;
            bool canExchange=have && !busy && !closingGame && !exchanging;
            accountButton.Enabled=!busy && !closingGame && !exchanging && !loginDialogOpen;
            checkUpdatesButton.Enabled=!busy && !closingGame && !exchanging && !loginDialogOpen;
            buy1.Enabled=canExchange && available >= 1; buy5.Enabled=canExchange && available >= 5; buy10.Enabled=canExchange && available >= 10; buy30.Enabled=canExchange && available >= 30;
            exchangeHint.Text= !signedIn ? (sessionExpired ? "请重新登录" : "登录后可用") : NeedsBlockEnglishRole ? "关联游戏角色后可用" : exchanging ? "正在兑换…" : quizRefreshFailed ? "积分暂未刷新" : !have ? "正在读取积分…" : ("可用 "+available+" 积分");
            tips.SetToolTip(exchangeHint, quizRefreshFailed ? "账号仍已登录。积分服务暂未响应，稍后会自动重试。" : "1 积分 = 1 分钟，兑换后加到今日剩余时间。按可用积分启用兑换按钮。");
            timeLabel.Text=have && quizState.remaining_seconds.HasValue ? "今日剩余 "+(Math.Max(0,quizState.remaining_seconds.Value)/60)+" 分钟" : "1 积分换 1 分钟";
            RefreshPlayAdmission();
            QueueWebState();
        }

        async Task ExchangeAsync(int minutes) {
        if (accountSession==null || !SessionRouteReady) return;
        AccountSession requested=accountSession;
        AccountClient client=accountClient;
        long generation=quizStateEpoch;
        exchanging=true;
        SetStatus("正在换成游戏分钟…",MutedColor);
        RefreshExchangeControls();
        try {
            await RenewSessionAsync().ConfigureAwait(true);
            if (accountClient == null || accountSession!=requested || client != accountClient) return;
            var newState=await client.ExchangeAsync(minutes).ConfigureAwait(true);
            if (IsDisposed || accountSession != requested || generation != quizStateEpoch) return;
            quizStateEpoch++;
            quizState=newState;
            quizRefreshFailed=quizState==null || quizState.credits==null;
            ApplyQuizInfo();
            if (quizRefreshFailed) SetStatus("兑换已提交，积分稍后会自动刷新。",MutedColor);
            else SetStatus(quizState.entry!=null && quizState.entry.locked ? "兑换成功，但时间还未达到 "+quizState.entry.minimum_minutes+" 分钟。":"兑换成功。", quizState.entry!=null && quizState.entry.locked ? ErrorColor : GoodColor);
        } catch (Exception error) { if (accountClient != null && accountSession==requested && generation==quizStateEpoch) SetStatus((error is SessionExpiredException ? "登录已过期，请重新登录。" : error.Message),ErrorColor); }
        finally { exchanging=false; if (!IsDisposed && accountSession==requested && client==accountClient) RefreshExchangeControls(); }
        }

        void SetStatus(string message, Color color) {
            if (IsDisposed)return;
            statusLabel.Text=message??"";
            statusLabel.ForeColor = color == ErrorColor ? Color.FromArgb(255,167,159) : color == GoodColor ? Signal : Pale;
            tips.SetToolTip(statusLabel,message??"");
            QueueWebState();
        }
        void ShowFailure(string title, Exception error) {
            if (IsDisposed)return;
            SetStatus(title+"："+error.Message, ErrorColor);
            notesBox.Text=title+"\r\n\r\n"+error.Message; transferLabel.Text="";
        }
        void HandleClosing(object sender, FormClosingEventArgs args) {
                if (busy && !applyingSelfUpdate) {
                    args.Cancel=true;
                    closingAfterOperation=true;
                    CancelOperation();
                    return;
                }
                if (!smoke && !applyingSelfUpdate) {
                    try { LauncherCore.SavePreferences(CurrentPreferences()); }
                    catch { }
                }
            }
        static string FormatBytes(long bytes) {
            if(bytes>=1073741824) return (bytes/1073741824.0).ToString("0.00")+" GB";
            if(bytes>=1048576) return (bytes/1048576.0).ToString("0.0")+" MB";
            return (bytes/1024.0).ToString("0.0")+" KB";
        }
        public void RenderPreview(string output) {
            if(!smoke) throw new InvalidOperationException("只能在预览模式导出界面。");
            PerformLayout();
            using(Bitmap image=new Bitmap(Width,Height)) {
                DrawToBitmap(image,new Rectangle(Point.Empty,Size));
                string full=Path.GetFullPath(output); Directory.CreateDirectory(Path.GetDirectoryName(full)); image.Save(full, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        protected override void Dispose(bool disposing) {
            if(disposing) {
                if (webSocial != null) webSocial.Dispose();
                statusTimer.Dispose(); DisposeFriendAlerts(); tips.Dispose(); gameLogo.Dispose(); launcherLogo.Dispose();
                launcherIcon.Dispose(); if(libraryTileLogo!=null)libraryTileLogo.Dispose(); if(gameCover!=null)gameCover.Dispose();
                if(studyButton.Parent==null) studyButton.Dispose(); reviewPlanLink.Dispose(); downloadLink.Dispose(); createRoleButton.Dispose(); createRoleMenuItem.Dispose();
                if(operationCancellation!=null) operationCancellation.Cancel();
            }
            base.Dispose(disposing);
        }

        async Task<AccountClient> OpenPlatformAccountRouteAsync(CancellationToken token) { PlatformLoginRoute route=await PlatformLoginRoute.OpenAsync(latestRelease,smoke,token).ConfigureAwait(true); return route.Commit(); }
        AccountClient CurrentGameClient() {
            if (!SessionRouteReady || accountClient==null || accountSession==null) return null;
            if (!accountClient.IsLauncherPlatform) return accountClient;
            if (!HasVerifiedLoginRoute(latestRelease) || !BlockEnglishGame.HasPlatformRole(accountSession.account)) return null;
            if (gameAccountClient==null || !gameAccountClient.Matches(latestRelease.account)) gameAccountClient=new AccountClient(latestRelease.account);
            return gameAccountClient;
        }

        bool UsesLauncherPlatform { get { return accountClient != null && accountClient.IsLauncherPlatform; } }
        bool NeedsBlockEnglishRole { get { return accountSession != null && UsesLauncherPlatform && !BlockEnglishGame.HasPlatformRole(accountSession.account); } }
        async Task PrepareBlockEnglishRoleAsync() {
            AccountSession session=accountSession; AccountClient client=accountClient;
            if (session==null || client==null || !client.IsLauncherPlatform || BlockEnglishGame.HasPlatformRole(session.account) || busy || closingGame || exchanging || loginDialogOpen) return;
            SetStatus("正在设置方块英语角色…",MutedColor); RefreshButtons();
            try {
                await client.PrepareBlockEnglishRoleAsync(GameCatalog.SelectedClasspath(Root));
                if (accountSession!=session || accountClient!=client) return;
                StudentAccount refreshed=await client.AccountAsync();
                if (accountSession!=session || accountClient!=client) return;
                session.account.roles=refreshed.roles ?? new GameRole[0];
                platformMentorId=refreshed.mentor_id??0; platformMentorName=refreshed.mentor_name??"";
                quizStateEpoch++; quizState=null; quizRefreshFailed=false;
                RefreshAccountControls(session.account); QueueWebState();
                SetStatus(BlockEnglishGame.HasPlatformRole(session.account) ? "方块英语角色已准备好。" : "没能准备方块英语角色，请重新启动启动器。",BlockEnglishGame.HasPlatformRole(session.account)?GoodColor:ErrorColor);
                RefreshMainAction();
            } catch (Exception error) {
                if (accountSession==session && accountClient==client) { if(error is SessionExpiredException && UsesLauncherPlatform) ExpireSession(session); else SetStatus((error is SessionExpiredException ? "登录已过期，请重新登录。" : "方块英语角色暂不可用："+error.Message),ErrorColor); }
            } finally { RefreshButtons(); }
        }

        string SignedInStatus(bool restored) { return UsesLauncherPlatform ? (restored ? "已自动登录。" : "账号已登录。") : roleBox.Items.Count==0 && !restored ? "此账号还没有 MC 角色，请联系管理员。" : (gameReady ? (restored ? "已自动登录，选好角色即可开始。":"账号已登录，选好角色即可开始。") : (gamePrepared ? "文件已下载。点「完成安装」继续，已下载的文件会保留。" : (restored ? "已自动登录。请先安装游戏。":"账号已登录。请先安装游戏。"))); }
        async Task MaintainAccountAsync() {
            AccountSession requested=accountSession;
            if (IsDisposed || requested==null || sessionExpired || requested != accountSession || loginDialogOpen) return;
            if (UsesLauncherPlatform && requested.federation != null) return;
            try {
                StudentAccount verified=await accountClient.AccountAsync().ConfigureAwait(true);
                if (IsDisposed || accountSession != requested) return;
                quizStateEpoch++;
                UpdatePlatformRoles(requested, verified);
                if (loginDialogOpen || IsDisposed || accountSession != requested) return;
                await RefreshQuizStateSilentAsync().ConfigureAwait(true);
                if (accountClient != null) {
                    try {
                        PlatformFriendService coordinator=PlatformFriendService.Shared(accountClient);
                        friendChat.UseExternalOwner(coordinator);
                        friends.ApplyBoard(await coordinator.BoardAsync(true,CancellationToken.None).ConfigureAwait(true));
                        ObserveFriendUnread(friends, true);
                    }
                    catch (PlatformSessionExpiredException) {}
                    catch {
                        if (!IsDisposed && accountSession==requested) {
                            FriendBoard board=await accountClient.FriendBoardAsync(true,CancellationToken.None).ConfigureAwait(true);
                            friends.ApplyBoard(board);
                            ObserveFriendUnread(friends, true);
                        }
                    }
                }
            } catch (SessionExpiredException) {
                if(UsesLauncherPlatform) ExpireSession(requested);
            } catch {
                if (!IsDisposed && accountSession==requested && !loginDialogOpen) {
                    await RefreshQuizStateSilentAsync().ConfigureAwait(true);
                    if (loginDialogOpen) return;
                    HandshakeRetryTimer.Stop(); HandshakeRetryTimer.Start();
                }
            }
        }

        void UpdatePlatformRoles(AccountSession session, StudentAccount verified) {
            GameRole[] cachedRoles=session.account.roles ?? new GameRole[0];
            GameRole[] verifiedRoles=verified.roles ?? new GameRole[0];
            if (cachedRoles.Length==verifiedRoles.Length) {
                bool same=true;
                for(int i=0;i<cachedRoles.Length;i++) {
                    GameRole a=cachedRoles[i],b=verifiedRoles[i];
                    if(a==null || b==null || a.id!=b.id || a.game!=b.game || a.instance!=b.instance || a.name!=b.name || a.external_id!=b.external_id) { same=false; break; }
                }
                if(same) return;
            }
            GameRole selected=roleBox.SelectedItem as GameRole;
            session.account.roles=verifiedRoles;
            quizStateEpoch++; quizState=null; quizRefreshFailed=false;
            RefreshAccountControls(session.account);
            if(selected != null) {
                GameRole match=roleBox.Items.OfType<GameRole>().FirstOrDefault(role=>role.id==selected.id);
                if(match != null) roleBox.SelectedItem=match;
            }
        }

        void InitializeFriendAlerts() {
            friendBoardTimer.Tick += async (source, args) => {
                if (IsDisposed || accountClient == null) return;
                try {
                    await PollFriendsAsync().ConfigureAwait(true);
                    if (IsDisposed || accountClient == null) return;
                    RescheduleFriendPoll(true);
                } catch {
                    if (!IsDisposed && accountClient != null) RescheduleFriendPoll(false);
                }
            };
            messageHighlightTimer.Tick += (source, args) => ClearMessageHighlight();
            Activated += (source, args) => StopTaskbarFlash();
            Resize += (source, args) => {
                if (!Visible || IsDisposed || Disposing) return;
                if (WindowState != FormWindowState.Minimized) lastShownWindowState=WindowState;
                else if (minimizeToTray.Checked) MoveToNotificationTray();
            };
        }

        Control BuildNotificationSettings() {
            ChromePanel panel=Plate("notificationSettings",new Padding(0,0,0,9), new Padding(13,5,13,7));
            TableLayoutPanel grid=TransparentGrid(2,new[]{24,-1});
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52));
            Label title=Heading("通知",10.5f,Paper);
            grid.Controls.Add(title,0,0); grid.SetColumnSpan(title,2);
            foreach(CheckBox box in new[]{minimizeToTray,newMessageSound}) {
                box.Dock=DockStyle.Fill; box.Margin=Padding.Empty;
                box.ForeColor=SystemInformation.HighContrast ? SystemColors.WindowText : Paper;
                box.Font=new Font("Microsoft YaHei UI",10); box.BackColor=Color.Transparent;
            }
            grid.Controls.Add(minimizeToTray,0,1); grid.Controls.Add(newMessageSound,1,1);
            panel.Controls.Add(grid);
            return panel;
        }

        void ResetFriendAlerts() {
            friendUnreadAlerts.Reset();
            friendPresenceAge.Reset();
            friendBoardPoll=null;
            silenceFriendBoardPoll=false;
            friendBoardTimer.Stop();
            friendBoardTimer.Interval=FriendBoardPollMilliseconds;
            if (!smoke && friendsOwner != null) friendBoardTimer.Start();
        }

        async Task PollFriendsAsync() {
            AccountSession session=accountSession;
            AccountClient client=accountClient;
            if (session==null || client==null) return;
            FriendBoard board=await client.FriendBoardAsync(false,CancellationToken.None).ConfigureAwait(true);
            if (client != accountClient) return;
            friends.ApplyBoard(board);
            ObserveFriendUnread(friends, true);
        }

        void ForgetFriendPresence() {
            if (!friendPresenceAge.IsRunning) return;
            friendPresenceAge.Reset();
            friends.ClearPresence();
            QueueWebState();
        }

        void RescheduleFriendPoll(bool succeeded) {
            int next=succeeded ? FriendBoardPollMilliseconds : Math.Min(friendBoardTimer.Interval*2, FriendBoardRetryLimit);
            bool wasRunning=friendBoardTimer.Enabled;
            friendBoardTimer.Stop();
            friendBoardTimer.Interval=next;
            if (wasRunning) friendBoardTimer.Start();
        }

        bool CanAcknowledgeFriendMessages() {
            return smoke || (IsHandleCreated && Visible && WindowState != FormWindowState.Minimized && GetForegroundWindow()==Handle);
        }

        void ObserveFriendUnread(FriendBoard board, bool fromPoll) {
            FriendAlertWindow state=FriendAlertWindow.Taskbar;
            if (notificationTray!=null && notificationTray.Visible) state=FriendAlertWindow.Tray;
            else if (Visible && IsHandleCreated && WindowState != FormWindowState.Minimized) {
                IntPtr active=GetForegroundWindow();
                if (active==Handle || GetAncestor(active,3u)==Handle) state=FriendAlertWindow.Foreground;
            }
            string visibleThread=(state==FriendAlertWindow.Foreground && CanAcknowledgeFriendMessages()) ? friendChat.VisibleThread : null;
            FriendAlert alert=friendUnreadAlerts.Observe(board, fromPoll && !silenceFriendBoardPoll, state, visibleThread, newMessageSound.Checked);
            if ((alert & FriendAlert.Highlight)!=0) {
                chatToggle.HighlightActivity=true;
                settingsUnreadMessages.ForeColor=SystemInformation.HighContrast ? SystemColors.Highlight : Amber;
                messageHighlightTimer.Stop(); messageHighlightTimer.Start();
            }
            if ((alert & FriendAlert.Flash)!=0 && !smoke && ShowInTaskbar) SetTaskbarFlash(2, 3);
            if ((alert & FriendAlert.Sound)!=0 && !smoke) PlayMessageSound();
        }

        void ClearMessageHighlight() {
            messageHighlightTimer.Stop();
            if (!chatToggle.HighlightActivity) return;
            chatToggle.HighlightActivity=false;
            settingsUnreadMessages.ForeColor=SystemInformation.HighContrast ? SystemColors.WindowText : Pale;
            QueueWebState();
        }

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

        void RestoreFromNotificationTray() {
            WindowState=lastShownWindowState;
            Show(); notificationTray.Visible=false; Activate(); RenderSocialSurface();
        }
    }
}
