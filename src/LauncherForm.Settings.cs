/*
 * Builds the launcher's settings page, switches between it and the main view, and moves preference
 * values between the form's controls and a Preferences object. BuildSettings creates the panel
 * layout once, wires each control's handler, and adds the page hidden. LoadSettings fills the
 * controls from saved preferences, and CurrentPreferences reads them back when saving. The busy
 * flag and operationCancellation are shared state for long operations: BeginOperation sets them,
 * DisplayProgress and CancelOperation act only while they are live, and FinishOperation clears
 * them. RefreshMainAction derives the main button's visibility, text and glyph from the busy,
 * ready, update and commit flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;

namespace RalriVo
{
    public sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Puts the field in the middle row of three, with 50% rows above and below, so the field
        /// is centred vertically. The left and right values become its horizontal margins. The
        /// indexer writes to RowStyles[0] through [2] need the grid from TransparentGrid to already
        /// have three row styles.
        /// </summary>
        static TableLayoutPanel CenterField(Control field, int left, int right)
        {
            var host = TransparentGrid(1, -1, 1, -1);
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            host.RowStyles[0] = new RowStyle(SizeType.Percent, 50);
            host.RowStyles[1] = new RowStyle(SizeType.AutoSize);
            host.RowStyles[2] = new RowStyle(SizeType.Percent, 50);
            // Docking to the top inside an auto-sized row lets the field keep its own height while
            // still spanning the full column width.
            field.Dock = DockStyle.Top;
            field.Margin = new Padding(left, 0, right, 0);
            host.Controls.Add(field, 0, 1);
            return host;
        }

        static void StylePicker(ChromeComboBox picker, string name, string label, string placeholder)
        {
            picker.Name = name;
            picker.AccessibleName = label;
            picker.Font = new Font("Microsoft YaHei UI", 9.75f);
            picker.EmptyMessage = placeholder;
            // Each item's height is a measured line of this font plus 6 px, so items scale with
            // the font instead of using a fixed height.
            picker.ItemHeight = TextRenderer.MeasureText("角色", picker.Font).Height + 6;
        }

        void BuildSettings()
        {
            settingsView = Grid(1, 65, 150, 86, 80, 88, -1);
            settingsView.Name = "settingsView";
            settingsView.BackColor = Shell;
            settingsView.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settingsView.Padding = new Padding(27, 17, 27, 20);

            TableLayoutPanel title = TransparentGrid(3, -1);
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 134));
            title.Controls.Add(Heading("游戏设置", 20f, Ink), 0, 0);
            // In high-contrast mode the system text colour replaces the custom pale tone.
            settingsUnreadMessages.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : Pale;
            title.Controls.Add(settingsUnreadMessages, 1, 0);
            Button back = new ChromeButton { Name = "backButton" };
            Dress(back, "返回游戏库", ChromeTone.Text, ChromeGlyph.Back);
            back.Margin = new Padding(0, 12, 0, 17);
            // ShowSettings ignores this click while an operation is running or the game is being
            // closed.
            back.Click += delegate { ShowSettings(false); };
            title.Controls.Add(back, 2, 0);
            settingsView.Controls.Add(title, 0, 0);

            ChromePanel install = Plate("installSettings", new Padding(0, 0, 0, 9), new Padding(13, 8, 13, 7));
            TableLayoutPanel files = TransparentGrid(3, 25, -1, 42);
            files.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            files.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 89));
            files.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 137));

            settingsInstallFolder.Name = "settingsInstallFolder";
            settingsInstallFolder.Dock = DockStyle.Fill;
            settingsInstallFolder.Margin = Padding.Empty;
            settingsInstallFolder.ForeColor = Ink;
            settingsInstallFolder.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            settingsInstallFolder.TextAlign = ContentAlignment.MiddleLeft;
            settingsInstallFolder.Text = "游戏文件";
            files.Controls.Add(settingsInstallFolder, 0, 0);

            officialPurchaseLink.Name = "officialPurchaseLink";
            officialPurchaseLink.Text = "官网购买正版";
            officialPurchaseLink.Dock = DockStyle.Fill;
            officialPurchaseLink.TextAlign = ContentAlignment.MiddleRight;
            officialPurchaseLink.LinkColor = SystemInformation.HighContrast ? SystemColors.HotTrack : LauncherChrome.Focus;
            officialPurchaseLink.ActiveLinkColor = officialPurchaseLink.LinkColor;
            officialPurchaseLink.LinkClicked += delegate
            {
                // Smoke runs never open a browser. If the shell cannot start the URL, the URL is
                // shown in a message box so it can be copied by hand.
                if (smoke) return;
                try { Process.Start(new ProcessStartInfo(OfficialPurchaseUrl) { UseShellExecute = true }); }
                catch { MessageBox.Show(this, OfficialPurchaseUrl, "请用浏览器打开官网", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            files.Controls.Add(officialPurchaseLink, 1, 0);
            files.SetColumnSpan(officialPurchaseLink, 2);

            StyleTextBox(directoryBox, "directoryBox");
            directoryBox.AccessibleName = "游戏安装目录";
            directoryBox.BorderStyle = BorderStyle.None;
            directoryBox.BackColor = LauncherChrome.Inset;
            directoryBox.ForeColor = Ink;
            // Installed-version detection reruns when the path field loses focus, but only after
            // start-up has finished and while no operation is running.
            directoryBox.Validated += delegate { if (initialized && !busy) RefreshInstalledVersion(); };
            ChromePanel directoryFrame = new ChromePanel(LauncherChrome.Inset, Edge, 7) { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 8, 4), Padding = new Padding(7, 0, 6, 0) };
            directoryFrame.Controls.Add(CenterField(directoryBox, 2, 2));
            files.Controls.Add(directoryFrame, 0, 1);

            Dress(browseButton, "浏览…", ChromeTone.Text, ChromeGlyph.Folder);
            browseButton.Name = "browseButton";
            browseButton.Margin = new Padding(0, 4, 8, 4);
            browseButton.Click += delegate { ChooseSelectedDirectory(); };
            tips.SetToolTip(browseButton, "选择已有目录不会移动文件。");
            files.Controls.Add(browseButton, 1, 1);
            Button repair = new ChromeButton { Name = "repairButton" };
            Dress(repair, "安装 / 修复", ChromeTone.Quiet, ChromeGlyph.Refresh);
            repair.Margin = new Padding(0, 4, 0, 4);
            repair.Click += async delegate { await InstallBlockEnglishAsync(); };
            files.Controls.Add(repair, 2, 1);

            Label sourceLabel = Heading("首次安装下载源", 10f, Ink);
            StylePicker(firstInstallSourceBox, "firstInstallSourceBox", sourceLabel.Text, "选择下载源");
            firstInstallSourceBox.Items.AddRange(new object[] { "自动", "官方主源", "官方备用（仅游戏本体）" });
            // Starts disabled. RefreshMainAction enables it whenever no operation is running and
            // the game is not being closed.
            firstInstallSourceBox.Enabled = false;
            firstInstallSourceBox.SelectedIndexChanged += delegate
            {
                // Selections made before initialization, or in smoke or render-only runs, do not
                // write preferences. Save failures are ignored so a bad path cannot break the
                // picker.
                if (!initialized || smoke || RenderOnly) return;
                try { LauncherCore.SavePreferences(CurrentPreferences()); } catch { }
            };
            TableLayoutPanel sourceRow = TransparentGrid(3, -1);
            sourceRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TextRenderer.MeasureText(sourceLabel.Text, sourceLabel.Font).Width + 15));
            // The picker column is sized from the longest option text plus twice the item height
            // plus 12 px, so that option fits without clipping.
            sourceRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TextRenderer.MeasureText("官方备用（仅游戏本体）", firstInstallSourceBox.Font).Width + 2 * firstInstallSourceBox.ItemHeight + 12));
            sourceRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sourceRow.Controls.Add(sourceLabel, 0, 0);
            sourceRow.Controls.Add(CenterField(firstInstallSourceBox, 0, 12), 1, 0);
            sourceRow.Controls.Add(QuietLabel("可玩的安装包使用发布时指定的下载源。"), 2, 0);
            files.Controls.Add(sourceRow, 0, 2);
            files.SetColumnSpan(sourceRow, 3);
            install.Controls.Add(files);
            settingsView.Controls.Add(install, 0, 1);

            ChromePanel moreSettings = Plate("playPreferences", new Padding(0, 0, 0, 9), new Padding(13, 5, 13, 7));
            TableLayoutPanel choices = TransparentGrid(2, 24, -1);
            choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            choices.Controls.Add(Heading("游戏语言", 10f, Ink), 0, 0);
            choices.Controls.Add(Heading("内存上限", 10f, Ink), 1, 0);
            StylePicker(languageBox, "languageBox", "游戏语言", "选择语言");
            languageBox.Items.AddRange(new object[] { "English · 英文", "简体中文" });
            StylePicker(memoryBox, "memoryBox", "游戏内存", "选择内存");
            memoryBox.Items.AddRange(new object[] { "1 GB", "2 GB", "4 GB", "6 GB" });
            choices.Controls.Add(CenterField(languageBox, 0, 13), 0, 1);
            choices.Controls.Add(CenterField(memoryBox, 0, 0), 1, 1);
            moreSettings.Controls.Add(choices);
            settingsView.Controls.Add(moreSettings, 0, 2);

            settingsView.Controls.Add(BuildNotificationSettings(), 0, 3);

            ChromePanel maintenance = Plate("maintenanceSettings", new Padding(0, 0, 0, 9), new Padding(13, 8, 13, 7));
            TableLayoutPanel actions = TransparentGrid(4, -1);
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 131));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 134));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154));
            TableLayoutPanel maintenanceText = TransparentGrid(1, 24, -1);
            maintenanceText.Controls.Add(Heading("维护", 10.5f, Ink), 0, 0);
            maintenanceText.Controls.Add(QuietLabel("日常进服走快检；文件异常时再完整校验。"), 0, 1);
            actions.Controls.Add(maintenanceText, 0, 0);
            Dress(fullVerifyButton, "完整校验", ChromeTone.Quiet, ChromeGlyph.Refresh);
            fullVerifyButton.Name = "fullVerifyButton";
            fullVerifyButton.Margin = new Padding(0, 4, 8, 3);
            tips.SetToolTip(fullVerifyButton, "逐个核对所有游戏文件的内容，不下载、不改动文件。");
            fullVerifyButton.Click += async delegate { await VerifyGameAsync(); };
            Dress(launcherUpdateButton, "更新启动器", ChromeTone.Text, ChromeGlyph.Download);
            launcherUpdateButton.Name = "launcherUpdateButton";
            launcherUpdateButton.Margin = new Padding(0, 4, 8, 3);
            launcherUpdateButton.Click += async delegate { await UpdateLauncherAsync(); };
            Dress(closeGameButton, "强制关闭游戏", ChromeTone.Danger, ChromeGlyph.Close);
            closeGameButton.Name = "closeGameButton";
            closeGameButton.Margin = new Padding(0, 4, 0, 3);
            tips.SetToolTip(closeGameButton, "游戏卡住时使用，只结束当前游戏目录的客户端。");
            closeGameButton.Click += async delegate { await ForceCloseGameAsync(); };
            actions.Controls.Add(fullVerifyButton, 1, 0);
            actions.Controls.Add(launcherUpdateButton, 2, 0);
            actions.Controls.Add(closeGameButton, 3, 0);
            maintenance.Controls.Add(actions);
            settingsView.Controls.Add(maintenance, 0, 4);

            TableLayoutPanel diagnostics = TransparentGrid(2, 31, -1);
            diagnostics.Margin = new Padding(13, 0, 13, 0);
            diagnostics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            diagnostics.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            diagnostics.Controls.Add(Heading("版本与诊断", 9.75f, Pale), 0, 0);
            Button openDiagnostics = new ChromeButton { Name = "diagnosticsButton" };
            Dress(openDiagnostics, "查看全部", ChromeTone.Text, ChromeGlyph.Forward);
            openDiagnostics.Click += delegate { ShowDiagnostics(); };
            diagnostics.Controls.Add(openDiagnostics, 1, 0);
            StyleTextBox(notesBox, "notesBox");
            notesBox.Multiline = true;
            notesBox.ReadOnly = true;
            notesBox.AccessibleName = "版本和诊断内容";
            notesBox.BorderStyle = BorderStyle.None;
            notesBox.BackColor = Shell;
            notesBox.ForeColor = Pale;
            notesBox.ScrollBars = ScrollBars.None;
            notesBox.Margin = new Padding(0, 3, 0, 0);
            // SetLauncherUpdateOffer repeats the same version literal in its tooltip, so both
            // strings must change together.
            notesBox.Text = "启动器 1.4.30 · 游戏另外安装";
            diagnostics.Controls.Add(notesBox, 0, 1);
            diagnostics.SetColumnSpan(notesBox, 2);
            settingsView.Controls.Add(diagnostics, 0, 5);

            nativeCanvas.Controls.Add(settingsView);
            // The page is built once and stays hidden until ShowSettings reveals it.
            settingsView.Visible = false;
        }

        void ShowDiagnostics()
        {
            // Opens a modal, fixed-size copy of the diagnostics text with a vertical scroll bar.
            // The using block disposes the window and its controls after ShowDialog returns.
            using (Form window = new Form
            {
                Text = "版本与诊断",
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Shell,
                ClientSize = new Size(610, 320),
                Padding = new Padding(16),
                ShowInTaskbar = false,
                MinimizeBox = false,
                MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog
            })
            {
                TextBox body = new TextBox
                {
                    Text = notesBox.Text,
                    Multiline = true,
                    ReadOnly = true,
                    Dock = DockStyle.Fill,
                    Font = notesBox.Font,
                    BackColor = LauncherChrome.Inset,
                    ForeColor = Ink,
                    BorderStyle = BorderStyle.None,
                    ScrollBars = ScrollBars.Vertical,
                    AccessibleName = "完整版本和诊断内容"
                };
                ChromeButton close = new ChromeButton { DialogResult = DialogResult.OK };
                Dress(close, "关闭", ChromeTone.Quiet, ChromeGlyph.None);
                close.Dock = DockStyle.Bottom;
                close.Height = 35;
                // Adding the fill-docked body before the bottom-docked button puts the body at the
                // front of the z-order. Layout therefore docks the button first and the body fills
                // only the space above it.
                window.Controls.Add(body);
                window.Controls.Add(close);
                // The button's DialogResult closes the dialog on click, and setting it as
                // CancelButton also closes it on Escape.
                window.CancelButton = close;
                window.ShowDialog(this);
            }
        }

        void ShowSettings(bool show)
        {
            // Switching pages is blocked during operations or while the game is being closed,
            // matching the back button's guard.
            if (busy || closingGame) return;
            // Leaving settings re-reads the installed version, so any change to the directory is
            // reflected on the main view.
            if (!show && initialized) RefreshInstalledVersion();
            nativeViewport.Visible = true;
            nativeViewport.BringToFront();
            // The viewport scrolls back to the top on every switch, so a new page never opens
            // part-way down.
            nativeViewport.AutoScrollPosition = Point.Empty;
            settingsView.Visible = show;
            mainView.Visible = !show;
            if (show)
            {
                settingsView.BringToFront();
                // Moves focus to the first tab stop on the settings page. Going back returns focus
                // to the settings button for keyboard users.
                settingsView.SelectNextControl(null, true, true, true, false);
            }
            else
            {
                mainView.BringToFront();
                settingsButton.Focus();
            }
            RenderSocialSurface();
        }

        static Label MakeLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, ForeColor = MutedColor, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty, AutoEllipsis  = true };
        }

        /// <summary>
        /// BuildSettings overrides the border and colours set here for its own boxes, so only the
        /// name, dock and font are guaranteed to stay.
        /// </summary>
        static void StyleTextBox(TextBox box, string name)
        {
            box.Name = name;
            box.Dock = DockStyle.Fill;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = FieldColor;
            box.ForeColor = MainColor;
            box.Font = new Font("Microsoft YaHei UI", 10f);
        }

        /// <summary>
        /// Only 1 and 2 survive; anything else becomes 0, the automatic option. For example, a
        /// SelectedIndex of -1 with nothing chosen yields 0, and a stored value of 7 also yields 0.
        /// </summary>
        static int NormalizeFirstInstallSource(int source)
        {
            return source == 1 || source == 2 ? source : 0;
        }

        void LoadSettings()
        {
            Preferences settings = null;
            // Smoke runs skip the disk read. A failed read reports the error and continues with
            // settings null, so every control falls back to its default.
            if (!smoke)
            {
                try { settings = LauncherCore.LoadPreferences(); }
                catch (Exception error) { SetStatus("设置读取失败，请重新选择：" + error.Message, ErrorColor); }
            }

            string defaultDirectory = BlockEnglishGame.DefaultDirectory(LauncherCore.AppData);
            // A missing or whitespace-only saved directory falls back to the default folder under
            // the app data path.
            directoryBox.Text = settings == null || string.IsNullOrWhiteSpace(settings.GameDirectory)
                ? defaultDirectory
                : settings.GameDirectory;
            // The loaded preferences are kept so CurrentPreferences can carry an unused saved
            // session forward and RefreshAccountControls can reselect the saved role.
            bootPreferences = settings;
            suggestedAccount = LauncherCore.SuggestedAccount(settings);
            nicknameBox.Text = "未登录";
            // Only the exact value "zh_cn" selects Chinese; any other language value shows
            // English.
            languageBox.SelectedIndex = settings != null && settings.Language == "zh_cn" ? 1 : 0;
            int memory = settings == null ? 4096 : settings.MemoryMb;
            // Only 1024, 2048 and 6144 map to their own entries. Every other value, including the
            // default 4096 and values such as 8192 or 3000, selects index 2, which is 4 GB.
            memoryBox.SelectedIndex = memory == 1024 ? 0 : memory == 2048 ? 1 : memory == 6144 ? 3 : 2;
            firstInstallSourceBox.SelectedIndex = NormalizeFirstInstallSource(settings == null ? 0 : settings.FirstInstallSource);
            minimizeToTray.Checked = settings != null && settings.MinimizeToTray;
            newMessageSound.Checked = settings != null && settings.NewMessageSound;
        }

        void BeginAccountLogin()
        {
            loginDialogOpen = true;
            studyNavigationEpoch++;
            RefreshExchangeControls();
        }

        /// <summary>
        /// The account must not be null, because its roles are read directly. Null roles count as
        /// an empty list, and only entries passing BlockEnglishGame.IsRole are listed. The first
        /// role is selected, then replaced by the role whose id matches the saved SelectedRoleId.
        /// For example, with roles a and b and a saved id of b, index 1 ends up selected.
        /// </summary>
        void RefreshAccountControls(StudentAccount account)
        {
            RefreshExchangeControls();
            roleBox.Items.Clear();
            foreach (var role in (account.roles ?? new GameRole[0]).Where(BlockEnglishGame.IsRole))
            {
                roleBox.Items.Add(role);
            }
            roleBox.Enabled = true;
            if (roleBox.Items.Count > 0) roleBox.SelectedIndex = 0;
            if (bootPreferences != null && !string.IsNullOrEmpty(bootPreferences.SelectedRoleId))
            {
                for (int i = 0; i < roleBox.Items.Count; i++) { if (((GameRole)roleBox.Items[i]).id == bootPreferences.SelectedRoleId) { roleBox.SelectedIndex = i; break; } }
            }
        }

        /// <summary>
        /// Builds the preferences to persist from the current control state. Path.GetFullPath
        /// throws on an empty or invalid directory text, so callers must be ready for exceptions.
        /// </summary>
        Preferences CurrentPreferences()
        {
            // This order must match memoryBox's items. Math.Max maps a SelectedIndex of -1 to
            // index 0, which is 1024 MB.
            int[] memory = new int[] { 1024, 2048, 4096, 6144 };
            // With no live session, an unexpired saved session is copied through unchanged. A live
            // session that is not remembered saves an empty token and 0 expiry, so it is not
            // restored on the next start.
            bool preservedSession = accountSession == null && !sessionExpired && bootPreferences != null;
            return new Preferences
            {
                GameDirectory = Path.GetFullPath(directoryBox.Text.Trim()),
                Nickname = roleBox.SelectedItem is GameRole ? ((GameRole)roleBox.SelectedItem).name : suggestedAccount,
                AccountLogin = accountSession == null ? suggestedAccount : accountSession.account.login,
                SessionToken = accountSession != null && !accountSession.remembered ? "" : (accountSession != null ? accountSession.token : (preservedSession ? bootPreferences.SessionToken : "")),
                SessionExpiresUtc = accountSession != null && !accountSession.remembered ? 0 : (accountSession != null ? accountSession.expires_utc : (preservedSession ? bootPreferences.SessionExpiresUtc : 0)),
                SessionRemembered = accountSession != null ? accountSession.remembered : (preservedSession && bootPreferences.SessionRemembered),
                SessionProvider = accountSession != null && accountSession.remembered && accountSession.IsWebsite ? "privovex" : (preservedSession ? bootPreferences.SessionProvider : ""),
                SelectedRoleId = roleBox.SelectedItem is GameRole ? ((GameRole)roleBox.SelectedItem).id : (preservedSession ? bootPreferences.SelectedRoleId : ""),
                Language = languageBox.SelectedIndex == 1 ? "zh_cn" : "en_us",
                MemoryMb = memory[Math.Max(0, memoryBox.SelectedIndex)],
                FirstInstallSource = NormalizeFirstInstallSource(firstInstallSourceBox.SelectedIndex),
                MinimizeToTray = minimizeToTray.Checked,
                NewMessageSound = newMessageSound.Checked
            };
        }

        internal static bool OffersLauncherUpdate(Release release)
        {
            Version version;
            // Offers an update only for a release with a verified login route and a launcher entry
            // whose version parses and is strictly greater than the running version. For example,
            // "1.4.31" against "1.4.30" is true, while an equal or unparsable version is false.
            return HasVerifiedLoginRoute(release) && release.launcher != null && Version.TryParse(release.launcher.version, out version) && version > new Version(LauncherCore.AppVersion);
        }

        void SetLauncherUpdateOffer(LauncherUpdateClient.Update update)
        {
            // The flag follows IsNewer, while the tooltip always shows both the running and the
            // latest version.
            launcherUpdateOffered = update.IsNewer;
            tips.SetToolTip(launcherUpdateButton, "当前启动器 1.4.30 · 最新发布 " + update.Version);
        }

        void RefreshMainAction()
        {
            // Play and sync are never visible together: play appears only when idle with a ready
            // game, and sync appears otherwise.
            playButton.Visible = !busy && gameReady;
            syncButton.Visible = busy || !gameReady;
            // During an operation, sync acts as a cancel button and stays enabled only until
            // cancellation is requested. It is always disabled while the first install is
            // committing or the game is closing.
            syncButton.Enabled = !firstInstallCommitting && !closingGame && (!busy || (operationCancellation != null && !operationCancellation.IsCancellationRequested));
            ((ChromeButton)syncButton).Glyph = busy && !firstInstallCommitting ? ChromeGlyph.Close : gameNeedsUpdate ? ChromeGlyph.Download : ChromeGlyph.Refresh;
            // Text is chosen in priority order: committing gives 正在完成…, any other busy state gives
            // 取消, then a prepared game gives 完成安装, a pending update gives 更新游戏, and otherwise
            // 安装游戏.
            syncButton.Text = firstInstallCommitting ? "正在完成…" : (busy ? "取消" : (gamePrepared ? "完成安装" : (gameNeedsUpdate ? "更新游戏" : "安装游戏")));
            syncButton.Invalidate();
            firstInstallSourceBox.Enabled = !busy && !closingGame;
            QueueWebState();
        }

        /// <summary>
        /// Each operation gets a fresh cancellation source, which FinishOperation later disposes.
        /// The bar starts as a marquee until progress reports a known percentage.
        /// </summary>
        void BeginOperation(string message)
        {
            busy = true;
            operationCancellation = new CancellationTokenSource();
            progressBar.Value = 0;
            progressBar.Visible = true;
            progressBar.Style = ProgressBarStyle.Marquee;
            transferLabel.Text = "";
            SetStatus(message, MutedColor);
            RefreshButtons();
        }

        void DisplayProgress(ProgressInfo info)
        {
            // Reports are dropped after disposal, after the operation ends, or once cancellation
            // is requested, so late progress cannot overwrite the cancelling message.
            if (info == null || IsDisposed || !busy || operationCancellation == null || operationCancellation.IsCancellationRequested) return;
            // A negative percent means progress is unknown and shows a marquee. Known values are
            // clamped to 0–100 before being displayed.
            progressBar.Style = info.Percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (info.Percent >= 0) progressBar.Value = Math.Max(0, Math.Min(100, info.Percent));
            SetStatus(info.Message ?? "正在处理…", MutedColor);
            // With a known total, the label shows the byte counts and, if known, the percent. For
            // example, 512 of 1024 bytes at 50 reads as two formatted sizes followed by "·   50%".
            // With no total it shows only the percent, or stays empty if that is also unknown.
            transferLabel.Text = info.TotalBytes > 0 ? FormatBytes(Math.Max(0, info.Bytes)) + " / " + FormatBytes(info.TotalBytes) + (info.Percent >= 0 ? "   ·   " + Math.Max(0, Math.Min(100, info.Percent)) + "%" : "") : (info.Percent >= 0 ? Math.Max(0, Math.Min(100, info.Percent)) + "%" : "");
        }

        void FinishOperation(bool refreshInstallation = true)
        {
            // The busy flag, launch session and cancellation source are reset before the
            // IsDisposed check, so the state is cleared even if the form is already gone.
            busy = false;
            launchingSession = null;
            if (operationCancellation != null) { operationCancellation.Dispose(); operationCancellation = null; }
            if (IsDisposed) return;
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Visible = false;
            RefreshButtons();
            if (refreshInstallation) RefreshInstalledVersion();
            // A close requested during an operation is carried out only here, after the operation
            // has finished.
            if (closingAfterOperation) Close();
        }

        void CancelOperation()
        {
            // Cancelling is a no-op while the first install is committing, when no operation
            // exists, or when cancellation was already requested.
            if (firstInstallCommitting || operationCancellation == null || operationCancellation.IsCancellationRequested) return;
            operationCancellation.Cancel();
            SetStatus("正在取消，等待当前操作结束…", MutedColor);
            // Disabling sync stops repeated cancel clicks. RefreshMainAction keeps it disabled
            // because the token now reports cancellation.
            syncButton.Enabled = false;
        }
    }
}
