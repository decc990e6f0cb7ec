/*
 * Drives part of the launcher's main window: it mirrors WinForms control state into an embedded
 * web view for the social dock and game library, and handles the Block English game's release data
 * and install folder. Changes go through QueueWebState, which merges them into one posted
 * PostSocialState call. That call serialises friends, chat and GetWebLibraryState into a single
 * "state" message. SetRelease checks a fetched release, stores it, rebuilds the version notes,
 * then refreshes install state and tries a session restore. RefreshInstalledVersion inspects the
 * folder in directoryBox and sets three mutually exclusive install flags, which
 * BlockEnglishInstallPhase and the web library state read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Privovex.Launcher;

namespace RalriVo
{
    public sealed partial class LauncherForm : Form
    {
        internal const string OfficialPurchaseUrl = "https://www.minecraft.net/zh-hans/store/minecraft-java-bedrock-edition-pc";
        private const string FixtureInstallVersion = "2026.10.15.14";
        /// <summary>
        /// Friend board polling period, which also sets the interval of friendBoardTimer.
        /// </summary>
        private const int FriendBoardPollMilliseconds = 4000;
        private const int FriendBoardRetryLimit = 30000;
        /// <summary>
        /// Presence is treated as stale after three missed polls: 12000 / 4000 = 3 poll intervals.
        /// </summary>
        private const int FriendPresenceStaleMilliseconds = 12000;
        private const uint FlashTaskbar = 2u;
        private const uint RootOwner = 3u;
        // 主窗口配色沿用 LauncherChrome 深色方案；状态色彼此不同，SetStatus 按颜色区分。
        private static readonly Color Shell = LauncherChrome.Canvas;
        private static readonly Color Ink = LauncherChrome.Ink;
        private static readonly Color Pale = LauncherChrome.Muted;
        private static readonly Color Signal = Color.FromArgb(0x85, 0xE4, 0xC9);
        private static readonly Color Amber = LauncherChrome.Harvest;
        private static readonly Color Edge = LauncherChrome.Rule;
        private static readonly Color Surface = LauncherChrome.Panel;
        /// <summary>
        /// These are aliases, not new colours; for example MutedColor is Pale, which is
        /// LauncherChrome.Muted, so changing the chrome palette changes both.
        /// </summary>
        private static readonly Color MutedColor = Pale;
        private static readonly Color GoodColor = Signal;
        private static readonly Color ErrorColor = LauncherChrome.Danger;
        private static readonly Color MainColor = Ink;
        private static readonly Color FieldColor = LauncherChrome.Inset;
        private static readonly Color BackgroundColor = Shell;
        private static readonly Size NativeCanvasMinimum = new Size(1120, 720);
        private static readonly Size InitialDesktopUnits = new Size(1280, 800);
        private static readonly Size MinimumDesktopUnits = new Size(1024, 680);

        private bool firstInstallCommitting;
        private Panel webSocialHost;
        private SocialWebView webSocial;
        private Func<bool> webConversationIsVisible;
        private FriendBoard webBoard;
        private DockView webDockView;
        private SiteFriendMatch webMatch;
        private string webStatus;
        private string webQuery;
        private string webOutcome;
        /// <summary>
        /// Set while a PostSocialState call is already posted to the UI thread, so repeated
        /// QueueWebState calls before it runs produce a single message.
        /// </summary>
        private bool webStateQueued;
        private GameLibrary gameLibrary = GameLibrary.ReleaseCatalog();
        /// <summary>
        /// Keyed by game id with ordinal comparison, so ids must match exactly, including case;
        /// SelectedGameActions looks up the selected id here.
        /// </summary>
        private readonly Dictionary<string, GameActions> gameActions = new Dictionary<string, GameActions>(StringComparer.Ordinal);
        private bool shelfActionRunning;
        private readonly BlockEnglishGame blockEnglishGame = new BlockEnglishGame();
        private bool gameReady;
        private bool gamePrepared;
        private bool gameNeedsUpdate;
        private bool publicPreview;
        private string previewInstallVersion;
        private bool probingServer;
        private Release latestRelease;
        private DateTime nextReleaseRefresh;
        private Panel nativeViewport;
        private Panel nativeCanvas;
        private readonly bool smoke;
        internal bool RenderOnly;
        private readonly Image gameLogo;
        private readonly Image launcherLogo;
        private readonly Icon launcherIcon;
        private readonly Image gameCover;
        private readonly TextBox directoryBox = new TextBox();
        private readonly TextBox nicknameBox = new TextBox();
        private readonly ChromeComboBox roleBox = new ChromeComboBox();
        private readonly Button accountButton = new ChromeButton();
        private readonly Button createRoleButton = new ChromeButton();
        private readonly ToolStripMenuItem createRoleMenuItem = new ToolStripMenuItem("创建角色");
        private AccountSession accountSession;
        private AccountClient accountClient;
        private bool sessionExpired;
        private string suggestedAccount;
        private readonly ChromeComboBox languageBox = new ChromeComboBox();
        private readonly ChromeComboBox memoryBox = new ChromeComboBox();
        private readonly ChromeComboBox firstInstallSourceBox = new ChromeComboBox();
        private readonly Label serverLabel = new Label();
        private readonly Label versionLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly Label transferLabel = new Label();
        private readonly TextBox notesBox = new TextBox();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Button browseButton = new ChromeButton();
        private readonly Button playButton = new ChromeButton();
        private readonly Button closeGameButton = new ChromeButton();
        private bool closingGame;
        private readonly Button buy1 = new ChromeButton();
        private readonly Button buy5 = new ChromeButton();
        private readonly Button buy10 = new ChromeButton();
        private readonly Button buy30 = new ChromeButton();
        private readonly Label exchangeHint = new Label();
        private bool exchanging;
        private bool quizRefreshFailed;
        private long quizStateEpoch;
        private readonly Button syncButton = new ChromeButton();
        private readonly Button launcherUpdateButton = new ChromeButton();
        private readonly Button checkUpdatesButton = new ChromeButton();
        private readonly Button fullVerifyButton = new ChromeButton();
        /// <summary>
        /// The in-flight public release fetch, shared by GetPublicReleaseAsync callers until it
        /// completes.
        /// </summary>
        private Task<Release> publicReleaseRequest;
        internal Func<StudentLoginDialog, DialogResult> ShowLoginForTest;
        private bool launcherUpdateOffered;
        private readonly Button quizButton = new ChromeButton();
        private readonly Button studyButton = new ChromeButton();
        private readonly Button pointsShopButton = new ChromeButton();
        private StudyPage? openingStudyPage;
        private long studyNavigationEpoch;
        internal Func<string, Task<StudyEntry>> OpenStudyForTest;
        internal Action<string> OpenStudyBrowserForTest;
        private LauncherState quizState;
        private Preferences bootPreferences;
        private Task sessionRestoreTask;
        private bool restoringSession;
        private bool renewingSession;
        private bool loginDialogOpen;
        private DateTime nextSessionRestore;
        private DateTime nextSessionRenew;
        internal Func<string, Task<AccountSession>> ResumeSessionForTest;
        private readonly LinkLabel reviewPlanLink = new LinkLabel();
        private readonly LinkLabel officialPurchaseLink = new LinkLabel();
        private readonly LinkLabel installFolderLink = new LinkLabel();
        private readonly Label settingsInstallFolder = new Label();
        private readonly Label timeLabel = new Label();
        private readonly Button settingsButton = new ChromeButton();
        private TableLayoutPanel mainView;
        private TableLayoutPanel settingsView;
        private TableLayoutPanel launcherFooter;
        private FlowLayoutPanel gameRail;
        private readonly ChromeAvatar accountAvatar = new ChromeAvatar();
        private readonly Label avatarStatus = new Label();
        private readonly ChromeButton friendToggle = new ChromeButton();
        private readonly ChromeButton chatToggle = new ChromeButton();
        private ChromePanel chatDock;
        private TableLayoutPanel libraryBody;
        private TableLayoutPanel messagePanel;
        private Control minecraftContent;
        private int pendingFriendInvites;
        private int unreadFriendMessages;
        private FriendDrawer friends;
        private FriendChatDrawer friendChat;
        private AccountSession friendsOwner;
        private AccountClient friendsClient;
        private int friendsEpoch;
        private bool friendBusy;
        private bool friendUnavailable;
        internal Func<string, Task<FriendBoard>> ReadFriendsForTest;
        internal Func<FriendAction, string, string, Task<FriendChange>> ChangeFriendForTest;
        private DockView dockView;
        private bool adjustingChatLayout;
        private bool compactChat;
        private Panel gamePageHost;
        private readonly Dictionary<string, LibraryEntry> games = new Dictionary<string, LibraryEntry>(StringComparer.Ordinal);
        private string selectedGameId;
        private Image libraryTileLogo;
        private readonly ToolTip tips = new ToolTip();
        private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer();
        private CancellationTokenSource operationCancellation;
        private AccountSession launchingSession;
        private bool busy;
        private bool closingAfterOperation;
        private bool applyingSelfUpdate;
        private bool initialized;
        private readonly Label gameplayVersionLabel = new Label();
        private string serverBaseText;
        private AccountClient gameAccountClient;
        private bool maintainingAccount;
        /// <summary>
        /// Ticks at the friend board poll period defined above.
        /// </summary>
        private readonly System.Windows.Forms.Timer friendBoardTimer = new System.Windows.Forms.Timer { Interval = FriendBoardPollMilliseconds };
        private readonly System.Windows.Forms.Timer messageHighlightTimer = new System.Windows.Forms.Timer { Interval = 8000 };
        private readonly FriendUnreadAlerts friendUnreadAlerts = new FriendUnreadAlerts();
        private readonly CheckBox minimizeToTray = new CheckBox { Name = "minimizeToTray", Text = "最小化到通知区域" };
        private readonly CheckBox newMessageSound = new CheckBox { Name = "newMessageSound", Text = "新消息提示音" };
        private readonly Label settingsUnreadMessages = new Label { Name = "settingsUnreadMessages", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
        private Task friendBoardPoll;
        private readonly Stopwatch friendPresenceAge = new Stopwatch();
        private bool silenceFriendBoardPoll;
        private bool taskbarFlashing;
        private FormWindowState lastShownWindowState;
        private NotifyIcon notificationTray;
        private ContextMenuStrip notificationTrayMenu;
        private Icon unreadTrayIcon;
        private SoundPlayer messageSoundPlayer;

        /// <summary>
        /// Win32 imports; DestroyIcon releases a native icon handle that GDI+ Icon objects created
        /// from a handle do not free on their own.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// True only when the web view exists and reports ready, its host panel is shown and the
        /// form is not being torn down; posting helpers use this to drop messages that nothing
        /// could display.
        /// </summary>
        private bool WebSocialVisible { get { return webSocial != null && webSocial.Ready && webSocialHost.Visible && !IsDisposed && !Disposing; } }

        private void RenderSocialSurface() {
            // The view-change bookkeeping runs before the readiness check, so switching docks
            // clears stale status even while the web view is still loading.
            if (webDockView != dockView) {
                webDockView = dockView; webStatus = "";
                // Leaving the Friends view drops any pending search match, query and outcome, so
                // returning to Friends starts with an empty search.
                if (dockView != DockView.Friends) { webMatch = null; webQuery = webOutcome = null; }
            }
            if (webSocialHost == null || webSocial == null || !webSocial.Ready) return;
            // The web surface is shown whenever the settings view is hidden; showing it also hides
            // the native main view and viewport so the two never overlap.
            bool show = !settingsView.Visible; bool wasVisible = webSocialHost.Visible;
            if (show) { webSocialHost.BringToFront(); mainView.Visible = false; nativeViewport.Visible = false; }
            webSocialHost.Visible = show;
            // The chat drawer gets the real visibility predicate only when the Messages view is on
            // screen and no operation, game close or login dialog is in progress; otherwise it
            // gets HiddenWebConversation.
            friendChat.ChangeWebVisibility(show && dockView == DockView.Messages && !busy && !closingGame && !loginDialogOpen ? webConversationIsVisible : HiddenWebConversation);
            // Focus moves to the web view only on the hidden-to-visible transition, so later
            // refreshes do not steal focus from controls the user is typing in.
            if (show && !wasVisible) webSocial.Focus();
            QueueWebState();
        }

        private void ResetSocialState(bool signedIn) {
            webBoard = null; webMatch = null;
            webQuery = webOutcome = null;
            // When signed in, the status shows a "reading friends" message until the next board
            // arrives; when signed out it is empty.
            webStatus = signedIn ? "正在读取好友…" : "";
            if (webSocial != null) webSocial.Send(new { type = "reset" }, false);
        }

        private void ShowWebMatch(string query, FriendChange result) {
            // Results for a query the user has since replaced, or arriving while the surface is
            // hidden, are discarded silently.
            if (!WebSocialVisible || query != webQuery) return;
            SiteFriendMatch match = result == null ? null : result.match;
            // A missing match, an unsafe display name or a malformed friend code all raise the
            // same IOException, asking the user to retry because the lookup result is incomplete.
            if (match == null || !SiteProfile.IsSafeName(match.name) || !AccountClient.IsFriendCode(match.code)) throw new IOException("查找结果不完整，请重试。");
            webMatch = match; webOutcome = null; webStatus = "";
        }

        private void PostSocialState() {
            if (!WebSocialVisible) return;
            // A null board is sent as an empty contact list, so the page always receives an array.
            FriendContact[] contacts = webBoard == null ? new FriendContact[0] : webBoard.contacts;
            // busy also counts friendBusy, but enabled does not, so a friend request in progress
            // shows as busy without disabling the page's controls.
            webSocial.Send(new {
                type = "state",
                view = dockView == DockView.Messages ? "messages" : "friends",
                signedIn = friendsOwner != null,
                hasFriendCode = webBoard != null && AccountClient.IsFriendCode(webBoard.my_friend_code),
                busy = friendBusy || busy || closingGame || loginDialogOpen,
                enabled = !busy && !closingGame && !loginDialogOpen,
                status = webStatus,
                highlight = chatToggle.HighlightActivity,
                match = webMatch == null ? null : new { name = webMatch.name, query = webQuery, outcome = webOutcome },
                contacts = contacts.Select(contact => new { key = contact.ActionKey, thread = contact.thread, name = contact.DisplayName, state = contact.state, unread = contact.unread, online = contact.Online, avatar = contact.VerifiedProfile == null ? null : contact.VerifiedProfile.avatar_rgb }).ToArray(),
                chat = friendChat.GetWebState(),
                library = GetWebLibraryState()
            }, true);
        }

        private void InitializeWebLibrary() {
            // Role changes happen in the native combo box, so the web library state is re-sent to
            // keep the page's role selection in step.
            roleBox.SelectedIndexChanged += (s, e) => QueueWebState();
        }

        private void QueueWebState() {
            // This is a no-op when the surface is hidden, because PostSocialState would drop the
            // message anyway.
            if (!WebSocialVisible || webStateQueued) return;
            webStateQueued = true;
            // The flag is cleared before posting, so state changes made during PostSocialState can
            // queue one more update instead of being lost.
            BeginInvoke(new Action(() => { webStateQueued = false; PostSocialState(); }));
        }

        private object GetWebLibraryState() {
            bool signedIn = accountSession != null && accountSession.account != null;
            GameActions actions = SelectedGameActions;
            // A synthetic catalog entry has no registered actions, so it is reported as Missing
            // with fixed labels and an always-available "view entry" primary action.
            bool synthetic = actions == null;
            // Server, roles and game settings are sent only for the website game; other entries
            // get empty values and a role index of -1.
            bool website = ShowsGameWebsiteLinks;
            InstallPhase phase = synthetic ? InstallPhase.Missing : actions.ReadPhase();
            SiteProfile profile = signedIn && accountSession.IsWebsite ? SiteProfile.Safe(accountSession.account.site_profile) : null;
            string nickname = nicknameBox.Text;
            return new {
                nickname = nickname,
                avatarStatus = avatarStatus.Text,
                initial = signedIn && nickname.Length != 0 ? StringInfo.GetNextTextElement(nickname) : "",
                avatarRgb = profile == null ? null : profile.avatar_rgb,
                signedIn = signedIn,
                accountText = accountButton.Text,
                accountEnabled = accountButton.Enabled && !loginDialogOpen,
                updateText = checkUpdatesButton.Text,
                updateEnabled = checkUpdatesButton.Enabled,
                server = website ? serverLabel.Text : "",
                roles = website ? roleBox.Items.OfType<GameRole>().Select(role => role.name).ToArray() : new string[0],
                roleIndex = website ? roleBox.SelectedIndex : -1,
                rolesEnabled = website && roleBox.Enabled && !loginDialogOpen && !restoringSession,
                showsRoles = website,
                installation = synthetic ? "合成条目没有游戏文件" : InstallationLabel(phase),
                directoryText = actions == null || actions.ChooseDirectory == null ? "此条目没有目录" : phase == InstallPhase.Missing ? "选择安装目录" : "更换目录…",
                directoryEnabled = actions != null && actions.ChooseDirectory != null && installFolderLink.Enabled && CanSelectGame,
                settingsEnabled = website && settingsButton.Enabled && CanSelectGame,
                primaryText = synthetic ? "查看条目" : actions.PrimaryCaption(phase),
                primaryEnabled = !loginDialogOpen && !exchanging && !closingGame && (synthetic || (!shelfActionRunning || busy) && actions.IsPrimaryEnabled(phase)),
                time = timeLabel.Text,
                exchangeHint = exchangeHint.Text,
                buyEnabled = new bool[] { buy1.Enabled, buy5.Enabled, buy10.Enabled, buy30.Enabled },
                quizText = quizButton.Text,
                quizEnabled = quizButton.Enabled,
                studyText = studyButton.Text,
                studyEnabled = studyButton.Enabled,
                pointsShopEnabled = pointsShopButton.Enabled,
                showsWebsiteLinks = ShowsGameWebsiteLinks,
                status = statusLabel.Text,
                gameplayVersion = gameplayVersionLabel.Text,
                busy = busy,
                games = gameLibrary.WebGames(),
                selectedGame = gameLibrary.SelectedId,
                progress = progressBar.Style == ProgressBarStyle.Marquee ? -1 : progressBar.Value,
                transfer = transferLabel.Text
            };
        }

        private GameActions SelectedGameActions {
            // Returns null for synthetic entries and for catalog entries with no registered
            // actions; callers treat both as having no install or directory actions.
            get {
                GameActions actions;
                if (gameLibrary.Selected.Synthetic || !gameActions.TryGetValue(gameLibrary.SelectedId, out actions)) return null;
                return actions;
            }
        }

        /// <summary>
        /// Game switching and directory changes are blocked while any operation, shelf action,
        /// point exchange, game close or login dialog is active.
        /// </summary>
        private bool CanSelectGame { get { return !busy && !shelfActionRunning && !exchanging && !closingGame && !loginDialogOpen; } }

        private static string InstallationLabel(InstallPhase phase) {
            // Labels read: installed, game files installed, game update available, and not yet
            // installed; the default branch covers Missing and any other phase.
            switch (phase) {
                case InstallPhase.Ready: return "已安装";
                case InstallPhase.Prepared: return "游戏文件已装好";
                case InstallPhase.Update: return "有游戏更新";
                default: return "尚未安装";
            }
        }

        private void ChooseSelectedDirectory() {
            GameActions actions = SelectedGameActions;
            // This does nothing when selection is blocked or the selected entry has no directory
            // chooser.
            if (CanSelectGame && actions != null && actions.ChooseDirectory != null) actions.ChooseDirectory();
        }

        private Task<Release> GetPublicReleaseAsync() {
            // A new fetch starts only when none exists or the last one finished, faulted or was
            // cancelled; concurrent callers share one request, which cannot be cancelled.
            if (publicReleaseRequest == null || publicReleaseRequest.IsCompleted)
                publicReleaseRequest = Task.Run(() => blockEnglishGame.ReadRelease(CancellationToken.None));
            return publicReleaseRequest;
        }

        internal static bool HasVerifiedLoginRoute(Release release) {
            // A login route counts as verified only for a public-origin release carrying raw data,
            // a signature and a public account profile; any missing part yields false.
            return release != null && release.Origin == ReleaseOrigin.Public && release.Raw != null && release.Signature != null && release.account != null && release.account.IsPublicProfile;
        }

        private void ChooseBlockEnglishDirectory() {
            // This is skipped in smoke mode and while an operation runs, because UseGameDirectory
            // immediately re-reads the install state.
            if (smoke || busy) return;
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = "选择方块英语的独立游戏目录；没有客户端也可以选择空文件夹。";
                dialog.ShowNewFolderButton = true;
                // The picker starts in the current folder only if it still exists; otherwise it
                // opens at the dialog's default location.
                if (Directory.Exists(directoryBox.Text)) dialog.SelectedPath = directoryBox.Text;
                // Cancelling leaves the directory and install flags untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                UseGameDirectory(dialog.SelectedPath);
            }
        }

        // What choosing a folder in the picker does: read the folder's state and say what it holds.
        private void UseGameDirectory(string directory) {
            directoryBox.Text = directory;
            RefreshInstalledVersion();
            // At most one of the three flags is true, since RefreshInstalledVersion derives each
            // from a single Phase value, so the order of these tests does not change the message.
            SetStatus(gameReady ? "已找到游戏，可以开始。" : gamePrepared ? "文件已下载。点「完成安装」继续，已下载的文件会保留。" : gameNeedsUpdate ? "已找到游戏，请先更新。" : "这个目录没有已安装的游戏，仍可在此安装。", MutedColor);
        }

        private InstallPhase BlockEnglishInstallPhase() {
            // The flags are exclusive, so this maps them back to the phase that Inspect reported;
            // with none set the game counts as Missing.
            if (gamePrepared) return InstallPhase.Prepared;
            if (gameNeedsUpdate) return InstallPhase.Update;
            if (!gameReady) return InstallPhase.Missing;
            return InstallPhase.Ready;
        }

        private GameActions CreateBlockEnglishActions() {
            return new GameActions(BlockEnglishInstallPhase,
                phase => phase == InstallPhase.Ready && !busy ? playButton.Enabled : syncButton.Enabled,
                phase => phase == InstallPhase.Ready && !busy ? playButton.Text : syncButton.Text,
                InstallBlockEnglishAsync, PlayBlockEnglishAsync, VerifyGameAsync, ForceCloseGameAsync, ChooseBlockEnglishDirectory);
        }

        private void SetRelease(Release release) {
            // Without a release nothing is accepted; outside smoke mode the release must also be
            // public-origin with a public account profile, while smoke mode accepts any non-null
            // release.
            if (release == null || !smoke && (release.Origin != ReleaseOrigin.Public || release.account == null || !release.account.IsPublicProfile))
                throw new InvalidDataException("未取得有效的服务器发布资料。");
            // The study navigation counter advances when the release's account no longer matches a
            // non-launcher-platform client, so navigation begun under the old account can be told
            // apart.
            if (accountClient != null && !accountClient.IsLauncherPlatform && !accountClient.Matches(release.account)) studyNavigationEpoch++;
            latestRelease = release;
            // The next release refresh is scheduled one minute after each accepted release.
            nextReleaseRefresh = DateTime.UtcNow.AddMinutes(1);
            tips.SetToolTip(gameplayVersionLabel, "启动器 1.4.30 · Minecraft " + release.gameVersion + "\r\n完整版本资料：游戏设置 → 版本与诊断。");
            // The install state is re-read against the new release, because Inspect compares the
            // folder's contents with latestRelease to tell Ready from Update.
            RefreshInstalledVersion();
            notesBox.Text = LauncherCore.GameplayVersionText(release) + "\r\n启动器版本：1.4.30\r\nMinecraft：" + release.gameVersion + "\r\n客户端安装包：" + release.version
                + (release.package != null && release.package.size > 0L ? "  ·  安装包 " + FormatBytes(release.package.size) : "")
                + "\r\n\r\n" + (string.IsNullOrWhiteSpace(release.notes) ? "本次发布没有额外说明。" : release.notes)
                + "\r\n\r\n进服安全时会弹出单词题，答对继续玩、答错只提示不扣物资。/en words 手动打开；Mara / Nell 实地委托和 Guide 原有练习保留。";
            RefreshExchangeControls();
            // The session restore runs last, after latestRelease and the exchange controls reflect
            // the new release.
            TryRestoreSession();
        }

        private void RefreshInstalledVersion() {
            string dir = directoryBox.Text.Trim();
            // Smoke mode builds the installation from previewInstallVersion instead of reading the
            // disk, so no folder is touched.
            BlockEnglishGame.Installation installation = smoke ? new BlockEnglishGame.Installation(previewInstallVersion, null, latestRelease) : blockEnglishGame.Inspect(dir, latestRelease);
            bool installed = installation.IsInstalled;
            gamePrepared = installation.Phase == InstallPhase.Prepared;
            gameNeedsUpdate = installation.Phase == InstallPhase.Update;
            gameReady = installation.Phase == InstallPhase.Ready;
            versionLabel.Text = gameReady ? "已安装" : gamePrepared ? "游戏文件已装好" : gameNeedsUpdate ? "有游戏更新" : "尚未安装";
            // Ready and Prepared share the signal colour, an update uses amber, and anything else
            // is muted.
            versionLabel.ForeColor = gameReady || gamePrepared ? Signal : gameNeedsUpdate ? Amber : Pale;
            // The folder link offers changing the directory once anything is installed or
            // prepared, and offers choosing one otherwise.
            installFolderLink.Text = installed || gamePrepared ? "更换目录…" : "选游戏目录";
            // The tooltip shows the installed package version when installed, the
            // finish-installation hint when prepared, and otherwise says the launcher does not
            // include the game.
            tips.SetToolTip(versionLabel, installed ? "本机游戏包 " + installation.InstalledVersion : gamePrepared ? "文件已下载。点「完成安装」继续，已下载的文件会保留。" : "启动器不包含游戏，请单独安装。");
            // The main action is refreshed last, after all three flags and labels reflect the new
            // installation.
            RefreshMainAction();
        }
    }
}
