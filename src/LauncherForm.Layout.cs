/*
 * Builds the launcher's main window and sizes it to the monitor. The constructor loads the
 * embedded images and puts a scrollable viewport on the form, holding a canvas that never shrinks
 * below NativeCanvasMinimum. It then builds the control tree: a top bar, a strip of game tiles,
 * and a body that splits into the game page host and a right-hand dock column. After that it loads
 * settings and, depending on the smoke flag, either shows the offline preview state or starts the
 * startup task and a 20-second account and server timer. Window size is derived from the monitor's
 * working area and DPI both at load time and for WM_GETMINMAXINFO, so the initial size and the
 * minimum drag size follow the same scaling.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalriVo
{
    public sealed partial class LauncherForm : Form
    {
        // ───────────── 鼓捣启动器：游戏库壳层与 Minecraft 页面 ─────────────
        internal void UsePublicPreview(bool installed)
        {
            // Sample state may only be set in the offline preview (smoke); any other call throws
            // before any field changes. Setting publicPreview makes UsingPublicRoute report true.
            if (!smoke) throw new InvalidOperationException("只允许在离线预览中使用示例状态。");
            publicPreview = true;
            // The fixture version is only assigned when previewing an installed game; null means
            // nothing is installed, and RefreshInstalledVersion below reads it.
            previewInstallVersion = installed ? FixtureInstallVersion : null;
            directoryBox.Text = @"D:\Games\BlockEnglish";
            SetServerLabel("●  离线预览");
            if (installed)
            {
                // A local session with only a login name; no token or server contact is involved.
                accountSession = new AccountSession {
                    account = new StudentAccount { login = "示例学员" }
                };
                nicknameBox.Text = "示例学员";
                roleBox.Items.Clear();
                roleBox.Items.Add(new GameRole { name = "Builder" });
                roleBox.SelectedIndex = 0;
                roleBox.Enabled = true;
                // The sample quiz state gives 2700 remaining seconds (45 minutes), 32 available
                // credits and an unlocked entry with a 10-minute minimum. It goes through the same
                // apply path as fetched data, with false as the second argument.
                ApplyFetchedQuizState(new LauncherState {
                    remaining_seconds = 2700, credits = new CreditWallet { available = 32 },
                    entry = new QuizEntryState { minimum_minutes = 10, locked = false }
                }, false);
            }
            else
            {
                // Session, quiz state and the refresh-failure flag are all cleared before
                // ApplyQuizInfo, so the quiz display is rebuilt from the logged-out state.
                accountSession = null;
                quizState = null;
                quizRefreshFailed = false;
                nicknameBox.Text = "未登录";
                roleBox.Items.Clear();
                roleBox.Enabled = false;
                ApplyQuizInfo();
            }
            // Runs after previewInstallVersion is set so the version display matches the chosen
            // preview.
            RefreshInstalledVersion();
            SetStatus(installed ? "游戏已就绪。" : "先安装游戏；已经装过的，可以选择原目录。", MutedColor);
        }
        /// <summary>
        /// When RenderOnly is true the form is shown without taking focus; otherwise the base
        /// setting decides.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return RenderOnly || base.ShowWithoutActivation; } }
        /// <summary>
        /// 正式运行总走官方路线；离线预览仅在显式发布预览、官方发布清单或官方账号客户端时走官方路线。
        /// </summary>
        private bool UsingPublicRoute
        {
            get
            {
                // In a normal run (!smoke) this is always true. In the preview it is true only for
                // an explicit public preview, a release manifest of public origin, or a public
                // account client.
                return !smoke || publicPreview ||
                    (latestRelease != null && latestRelease.Origin == ReleaseOrigin.Public) ||
                    (accountClient != null && accountClient.IsPublic);
            }
        }
        /// <summary>平台客户端直接可用；正式运行需官方清单与官方账号客户端，且账号客户端须与清单中的账号入口一致。</summary>
        private bool SessionRouteReady
        {
            get
            {
                // A launcher-platform client short-circuits every other check, even in a normal
                // run.
                if (accountClient != null && accountClient.IsLauncherPlatform) return true;
                // A normal run needs both a public manifest and a public account client, so past
                // this line a normal run always has a non-null latestRelease.
                if (!smoke && (latestRelease == null || latestRelease.Origin != ReleaseOrigin.Public || accountClient == null || !accountClient.IsPublic)) return false;
                // In the preview with no manifest the route counts as ready. Otherwise the account
                // client must exist and match the manifest's account entry.
                return latestRelease == null || (accountClient != null && accountClient.Matches(latestRelease.account));
            }
        }
        public LauncherForm(bool smokeTest)
        {
            // Stored first because the rest of construction, such as the branch below, depends on
            // smoke.
            smoke = smokeTest;
            gameActions.Add("block-english", CreateBlockEnglishActions());
            // Each image is copied into a new Bitmap so the resource stream can be disposed
            // without invalidating the image. The cover is optional: a missing resource leaves
            // gameCover unset.
            using (Stream logoStream = typeof(LauncherForm).Assembly.GetManifestResourceStream("RalriVo.Logo.png"))
            using (Image logo = Image.FromStream(logoStream))
            {
                gameLogo = new Bitmap(logo);
            }
            launcherLogo = LauncherChrome.LoadPlatformLogo();
            launcherIcon = LauncherChrome.LoadPlatformIcon();
            using (Stream coverStream = typeof(LauncherForm).Assembly.GetManifestResourceStream("RalriVo.Cover.jpg"))
            {
                if (coverStream != null) using (Image cover = Image.FromStream(coverStream)) gameCover = new Bitmap(cover);
            }
            Icon = launcherIcon;
            Text = "鼓捣启动器 · 游戏库";
            Name = "RalriVoLauncher";
            BackColor = BackgroundColor;
            ForeColor = MainColor;
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            // A provisional size only; OnLoad replaces Bounds with a size derived from the monitor
            // and its DPI.
            ClientSize = NativeCanvasMinimum;
            StartPosition = FormStartPosition.CenterScreen;
            // The viewport scrolls and the canvas inside it carries the layout. Scrollbars appear
            // only when the viewport is smaller than NativeCanvasMinimum.
            nativeViewport = new Panel {
                Name = "nativeViewport", Dock = DockStyle.Fill, AutoScroll = true, BackColor = Shell
            };
            nativeCanvas = new Panel { Size = NativeCanvasMinimum, BackColor = Shell };
            nativeViewport.Controls.Add(nativeCanvas);
            // Subscribed before BuildInterface so every later viewport resize keeps the canvas in
            // step.
            nativeViewport.ClientSizeChanged += (sender, arguments) => SizeNativeCanvas();
            Controls.Add(nativeViewport);
            BuildInterface();
            SizeNativeCanvas();
            LoadSettings();
            InitializeFriendAlerts();
            RefreshExchangeControls();
            RefreshInstalledVersion();
            // Set only after controls, settings, friend alerts and the installed version are in
            // place, and before the web library starts.
            initialized = true;
            InitializeWebLibrary();
            // The social view starts on Shown in both preview and normal runs.
            Shown += (sender, arguments) => StartSocialView();
            if (smoke)
            {
                serverLabel.Text = "●  界面预览 · 不联网";
                SetStatus("已有游戏？选择原来的安装目录。", MutedColor);
            }
            else
            {
                // Startup work waits until the window is shown, so the form is on screen before
                // network calls begin.
                Shown += async (sender, arguments) => await RunStartupAsync();
                // 账号会话有服务端有效期：定期询问是否到刷新窗口，避免长时间挂着后旧令牌失效。
                statusTimer.Interval = 20000;
                // Each tick first maintains the account session and then probes the server, in
                // that order.
                statusTimer.Tick += async (sender, arguments) => { await MaintainAccountAsync(); await ProbeServerAsync(); };
                statusTimer.Start();
            }
            FormClosing += new FormClosingEventHandler(HandleClosing);
            // Both timers are stopped on close. The friend board timer is stopped even in the
            // preview, where statusTimer was never started.
            FormClosed += (sender, arguments) => {
                statusTimer.Stop();
                friendBoardTimer.Stop();
            };
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Caption styling needs a window handle, so it is applied here and reapplied on system
            // color changes.
            LauncherChrome.ApplyCaptionColors(Handle);
            LauncherChrome.HideCaptionBrand(Handle);
        }
        protected override void OnSystemColorsChanged(EventArgs e)
        {
            base.OnSystemColorsChanged(e);
            // The handle check keeps a color change before the handle exists from forcing the
            // styling call.
            if (IsHandleCreated) LauncherChrome.ApplyCaptionColors(Handle);
        }
        protected override void OnLoad(EventArgs e)
        {
            // Bounds are computed before base.OnLoad from the working area of the screen holding
            // the window. The window is centered unless StartPosition is Manual.
            Rectangle work = Screen.FromHandle(Handle).WorkingArea;
            Bounds = InitialDesktopBounds(work, Bounds, ReadDpi(Handle), StartPosition != FormStartPosition.Manual);
            base.OnLoad(e);
        }
        protected override void WndProc(ref Message message)
        {
            // The base handler runs first so the default MINMAXINFO is filled in, and this code
            // then only raises it.
            base.WndProc(ref message);
            // 0x24 = WM_GETMINMAXINFO
            if (message.Msg != 0x24 || message.HWnd == IntPtr.Zero
                || message.LParam == IntPtr.Zero) return;
            // The struct is read from LParam and its minimum track size is raised to the
            // DPI-scaled minimum, capped by the working area. It is then written back in place; a
            // larger system minimum is kept.
            Rectangle work = Screen.FromHandle(message.HWnd).WorkingArea;
            Size minimum = DesktopSize(work.Size, ReadDpi(message.HWnd), true);
            MinMaxInfo limits = (MinMaxInfo)Marshal.PtrToStructure(message.LParam, typeof(MinMaxInfo));
            limits.MinTrackSize.X = Math.Max(limits.MinTrackSize.X, minimum.Width);
            limits.MinTrackSize.Y = Math.Max(limits.MinTrackSize.Y, minimum.Height);
            Marshal.StructureToPtr(limits, message.LParam, false);
        }
        private static int ReadDpi(IntPtr window)
        {
            try
            {
                // Values below 96 are raised to 96. If the system has no GetDpiForWindow export,
                // the call throws EntryPointNotFoundException and 96 (100% scaling) is used.
                uint dpi = GetDpiForWindow(window);
                return Math.Max(96, (int)dpi);
            }
            catch (EntryPointNotFoundException) { return 96; }
        }
        internal static Size DesktopSize(Size work, int dpi, bool minimum)
        {
            // Scales the design units by dpi/96 and caps each side at the working area minus 16,
            // with a floor of 1. For example, 1000×700 units at 144 DPI give 1500×1050, and on a
            // 1366×728 working area that becomes 1350×712.
            Size units = minimum ? MinimumDesktopUnits : InitialDesktopUnits;
            dpi = Math.Max(96, dpi);
            return new Size(Math.Min(Math.Max(1, work.Width - 16), units.Width * dpi / 96),
                Math.Min(Math.Max(1, work.Height - 16), units.Height * dpi / 96));
        }
        internal static Rectangle InitialDesktopBounds(Rectangle work, Rectangle current, int dpi, bool center)
        {
            // An empty working area gives no basis for sizing, so the current bounds are returned
            // unchanged.
            if (work.Width <= 0 || work.Height <= 0) return current;
            Size wanted = DesktopSize(work.Size, dpi, false);
            // With a 0,0 1920×1040 working area and a wanted size of 1500×900, centering gives
            // x=210 and y=70. The clamp below then keeps the whole window inside the working area,
            // which always fits because the wanted size is at most the area minus 16.
            int x = center ? work.Left + (work.Width - wanted.Width) / 2 : current.X;
            int y = center ? work.Top + (work.Height - wanted.Height) / 2 : current.Y;
            x = Math.Max(work.Left, Math.Min(x, work.Right - wanted.Width));
            y = Math.Max(work.Top, Math.Min(y, work.Bottom - wanted.Height));
            return new Rectangle(x, y, wanted.Width, wanted.Height);
        }
        private void SizeNativeCanvas()
        {
            Size viewport = nativeViewport.ClientSize;
            // The canvas takes the larger of viewport and minimum on each axis. It is only
            // reassigned when the size differs, which avoids needless relayouts.
            Size canvas = new Size(Math.Max(viewport.Width, NativeCanvasMinimum.Width),
                Math.Max(viewport.Height, NativeCanvasMinimum.Height));
            if (nativeCanvas.Size != canvas) nativeCanvas.Size = canvas;
        }
        // ───────────────────────────────────────────────────────
        // 窗口构造：固定桌面端组件树，不从大屏缩小，也不使用手机卡片布局
        // ───────────────────────────────────────────────────────
        private static TableLayoutPanel Grid(int columns, params int[] heights)
        {
            // Each negative height becomes a 100% row that takes the remaining space; any other
            // value is an absolute pixel height. With the FixedSize grow style, adding a control
            // once every cell is full throws instead of adding rows.
            TableLayoutPanel panel = new TableLayoutPanel {
                Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = columns,
                RowCount = heights.Length, GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            foreach (int height in heights)
                panel.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
            return panel;
        }
        private static Label Heading(string text, float size, Color color)
        {
            Label label = MakeLabel(text);
            label.Font = new Font("Microsoft YaHei UI", size, FontStyle.Bold);
            label.ForeColor = color;
            return label;
        }
        private void BuildInterface()
        {
            // The three rows are the 60 px top bar, the 55 px game strip and a stretching library
            // body.
            mainView = Grid(1, 60, 55, -1);
            mainView.Name = "mainView";
            mainView.BackColor = Shell;
            mainView.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mainView.Padding = new Padding(16, 5, 16, 13);
            nativeCanvas.Controls.Add(mainView);
            // The four columns hold the brand (188 px), the library label (82 px), a stretching
            // cell with the right-anchored update button, and the 470 px account area.
            TableLayoutPanel topBar = Grid(4, -1);
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 188F));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 470F));
            TableLayoutPanel brandLine = TransparentGrid(2, -1);
            brandLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 43F));
            brandLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            brandLine.Controls.Add(new PictureBox { Name = "platformLogo", Image = launcherLogo, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 9, 8, 9), TabStop = false }, 0, 0);
            brandLine.Controls.Add(Heading("鼓捣启动器", 14F, Ink), 1, 0);
            topBar.Controls.Add(brandLine, 0, 0);
            Label libraryLabel = Heading("游戏库", 10.5F, LauncherChrome.Focus);
            libraryLabel.TextAlign = ContentAlignment.MiddleCenter;
            topBar.Controls.Add(libraryLabel, 1, 0);
            Dress(checkUpdatesButton, "检查更新", ChromeTone.Quiet, ChromeGlyph.Refresh);
            checkUpdatesButton.Name = "checkUpdatesButton";
            checkUpdatesButton.Dock = DockStyle.None;
            checkUpdatesButton.Anchor = AnchorStyles.Right;
            checkUpdatesButton.Size = new Size(158, 39);
            checkUpdatesButton.Margin = new Padding(0, 0, 16, 0);
            tips.SetToolTip(checkUpdatesButton, "检查启动器和游戏的发布版本，不会下载游戏。");
            // After the check, an open dock view is passed to ToggleDockAsync again; when the dock
            // is closed it stays closed.
            checkUpdatesButton.Click += async (sender, arguments) => { await CheckUpdatesAsync(); if (dockView != DockView.Closed) await ToggleDockAsync(dockView); };
            topBar.Controls.Add(checkUpdatesButton, 2, 0);
            topBar.Controls.Add(BuildAccountArea(), 3, 0);
            mainView.Controls.Add(topBar, 0, 0);
            ChromePanel stripsSlot = Plate("libraryStrip", new Padding(0, 2, 0, 7), new Padding(6, 3, 6, 3));
            {
                gameRail = new FlowLayoutPanel {
                    Name = "gameLibrary", AccessibleName = "我的游戏", Dock = DockStyle.Fill,
                    Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.Transparent,
                    FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true
                };
                stripsSlot.Controls.Add(gameRail);
            }
            mainView.Controls.Add(stripsSlot, 0, 1);
            // The page host fills the first column. The dock column starts at zero width, and
            // UpdateChatLayout is rerun on every body resize and once more at the end of this
            // method.
            libraryBody = Grid(2, -1);
            libraryBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            libraryBody.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0F));
            gamePageHost = new Panel { Name = "gamePageHost", Dock = DockStyle.Fill, Margin = Padding.Empty };
            libraryBody.Controls.Add(gamePageHost, 0, 0);
            chatDock = BuildChatDock();
            libraryBody.Controls.Add(chatDock, 1, 0);
            mainView.Controls.Add(libraryBody, 0, 2);
            libraryBody.SizeChanged += (sender, arguments) => UpdateChatLayout();
            // A 31×31 scaled copy of the game logo is used for the tile in the strip.
            libraryTileLogo = new Bitmap(gameLogo, new Size(31, 31));
            // The game is registered with BuildMinecraftPage as its page builder and then selected
            // at once, so the page host is filled at startup.
            AddLibraryGame("block-english", "方块英语", libraryTileLogo, BuildMinecraftPage, "game-minecraft");
            SelectLibraryGame("block-english");
            BuildSettings();
            UpdateChatLayout();
            SetStatus("先安装游戏，再登录开始。", MutedColor);
        }
        private Control BuildAccountArea()
        {
            // 顶栏只保留身份与主操作；其余操作由设置管理。
            TableLayoutPanel account = TransparentGrid(5, 27, 25);
            account.Margin = new Padding(0, 4, 0, 4);
            account.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 51F));
            account.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            account.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 121F));
            account.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86F));
            account.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84F));
            accountAvatar.Name = "accountAvatar";
            accountAvatar.AccessibleName = "账号头像";
            accountAvatar.Dock = DockStyle.Fill;
            accountAvatar.Margin = new Padding(0, 0, 4, 1);
            account.Controls.Add(accountAvatar, 0, 0);
            account.SetRowSpan(accountAvatar, 2);
            StyleTextBox(nicknameBox, "accountName");
            nicknameBox.ReadOnly = true;
            nicknameBox.BorderStyle = BorderStyle.None;
            nicknameBox.BackColor = Shell;
            nicknameBox.ForeColor = Ink;
            nicknameBox.AccessibleName = "当前登录账号";
            nicknameBox.TabStop = false;
            nicknameBox.Text = "未登录";
            account.Controls.Add(CenterField(nicknameBox, 0, 5), 1, 0);
            avatarStatus.Name = "avatarStatus";
            avatarStatus.Dock = DockStyle.Fill;
            avatarStatus.Margin = Padding.Empty;
            avatarStatus.TextAlign = ContentAlignment.MiddleLeft;
            avatarStatus.ForeColor = Pale;
            account.Controls.Add(avatarStatus, 1, 1);
            // 登录状态的显示与操作入口。
            Dress(accountButton, "登录", ChromeTone.Quiet, ChromeGlyph.None);
            accountButton.Name = "accountButton";
            accountButton.Margin = new Padding(0, 4, 6, 4);
            accountButton.Click += async (sender, arguments) =>
            {
                await LoginAccountAsync();
            };
            account.Controls.Add(accountButton, 2, 0);
            account.SetRowSpan(accountButton, 2);
            Dress(friendToggle, "好友", ChromeTone.Quiet, ChromeGlyph.Player);
            friendToggle.Name = "friendToggle";
            friendToggle.Margin = new Padding(0, 4, 6, 4);
            friendToggle.Click += async (sender, arguments) =>
            {
                await ToggleDockAsync(DockView.Friends);
            };
            account.Controls.Add(friendToggle, 3, 0);
            account.SetRowSpan(friendToggle, 2);
            Dress(chatToggle, "消息", ChromeTone.Quiet, ChromeGlyph.Chat);
            chatToggle.Name = "chatToggle";
            chatToggle.Margin = new Padding(0, 4, 0, 4);
            chatToggle.Click += async (sender, arguments) =>
            {
                await ToggleDockAsync(DockView.Messages);
            };
            account.Controls.Add(chatToggle, 4, 0);
            account.SetRowSpan(chatToggle, 2);
            return account;
        }
        private ChromePanel BuildChatDock()
        {
            // DockView.Messages 与 DockView.Friends 共享此固定右列，正文只有一份。
            ChromePanel panel = Plate("chatDock", new Padding(11, 0, 0, 0), new Padding(14, 11, 14, 12));
            // The chat drawer's callbacks expire the session, reload friends, open the add-friend
            // flow, and decide whether friend messages may be acknowledged.
            messagePanel = TransparentGrid(1, -1);
            messagePanel.Name = "messagePanel";
            messagePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            friendChat = new FriendChatDrawer(expired => ExpireSession(expired),
                async () => await ReloadFriendsAsync(),
                async () => await OpenAddFriendAsync(), tips, CanAcknowledgeFriendMessages);
            messagePanel.Controls.Add(friendChat, 0, 0);
            panel.Controls.Add(messagePanel);
            // The friend drawer sits in the same panel as the message panel. Its callbacks refresh
            // friends for an action and account, reload the list, or open a chat with a contact.
            friends = new FriendDrawer(async (action, account) => await RefreshFriendsAsync(action, account),
                async () => await ReloadFriendsAsync(), tips, async contact => await OpenFriendChatAsync(contact));
            panel.Controls.Add(friends);
            // Web state changes from the chat drawer go to QueueWebState rather than being handled
            // in place.
            friendChat.WebStateChanged += QueueWebState;
            return panel;
        }
        private Task ReloadFriendsAsync()
        {
            // The unavailable flag is cleared before a full refresh; passing null for action and
            // account requests a plain reload.
            friendUnavailable = false;
            return RefreshFriendsAsync(null, null);
        }
    }
}
