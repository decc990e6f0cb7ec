/*
 * Builds and refreshes the launcher's library page: the game tile rail, the Minecraft page with
 * its launch console, its time-exchange panel and its status footer, and the friends/messages
 * sidebar docked beside it. Account state flows from UpdateAccountChrome into the avatar, the
 * nickname and the status text, and then into SyncFriendIdentity, which resets the friends list,
 * the badges and the chat whenever the owning session or client changes. UpdateChatLayout reads
 * dockView and the busy, closingGame and loginDialogOpen flags to decide whether the sidebar sits
 * beside the game page, replaces it, or stays hidden. SelectLibraryGame closes a covering sidebar
 * before it lazily builds and shows the chosen game's page. The static helpers give every button,
 * panel and grid the same look.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;

namespace RalriVo
{
    public sealed partial class LauncherForm : Form
    {
/// <summary>
/// Recomputes all account-dependent chrome from accountSession and the restoringSession and
/// sessionExpired flags, then passes the new identity on to the friends sidebar and to the web view
/// state.
/// </summary>
private void UpdateAccountChrome()
{
    StudentAccount presented = accountSession == null ? null : accountSession.account;
    bool signedIn = presented != null;
    bool fromWebsite = signedIn && accountSession.IsWebsite;
    // Website sessions take the display name and avatar colour from the site profile; when
    // SiteProfile.Safe yields null, a fixed label is used as the name instead.
    SiteProfile profile = fromWebsite ? SiteProfile.Safe(presented.site_profile) : null;
    string playerName = fromWebsite
        ? (profile != null ? profile.name : "鼓捣星球账号")
        : (signedIn ? presented.login : "");
    // The identity is the first text element of the trimmed name, so a surrogate pair or a
    // combining sequence stays whole. The whitespace check guarantees at least one element, so
    // SubstringByTextElements cannot throw here. The identity is empty when signed out, when the
    // name is blank, or when a website account has no profile, so the fallback label's first
    // character is never shown.
    string identity = string.IsNullOrWhiteSpace(playerName) || (fromWebsite && profile == null)
        ? ""
        : new StringInfo(playerName.Trim()).SubstringByTextElements(0, 1);
    accountAvatar.SetIdentity(
        identity,
        signedIn,
        profile == null ? null : profile.avatar_rgb);
    string presentedName = signedIn ? playerName : "未登录";
    // Comparing first means the text and the tooltip are only rewritten when the presented name
    // actually changes.
    if (nicknameBox.Text != presentedName)
    {
        nicknameBox.Text = presentedName;
        tips.SetToolTip(nicknameBox, signedIn ? presentedName : "");
    }
    // Precedence is restoring, then expired, then signed in. A session that is still being
    // restored reads as logging in even if it is also flagged expired.
    avatarStatus.Text = restoringSession
        ? "正在登录…"
        : sessionExpired
            ? "请重新登录"
            : signedIn ? "已登录" : "浏览模式";
    // The signal colour is used only for a live session; an expired one falls back to Pale even
    // while an account object is still present.
    avatarStatus.ForeColor = signedIn && !sessionExpired ? Signal : Pale;
    SyncFriendIdentity();
    QueueWebState();
}

/// <summary>
/// Works out which session and client pair owns the friends feature, and resets social state only
/// when that pair changes. A pair is kept only for an unexpired, route-ready session with an
/// account whose client is a launcher-platform client or, outside smoke mode, a public client. In
/// smoke mode the check on a public client is replaced by ReadFriendsForTest being set, so the
/// owner can be non-null while the client is null.
/// </summary>
private void SyncFriendIdentity()
{
    if (friends == null) return;
    bool signedOnPublic = !sessionExpired && SessionRouteReady && accountSession != null &&
        accountSession.account != null &&
        ((accountClient != null && accountClient.IsLauncherPlatform) ||
         (!smoke ? accountClient != null && accountClient.IsPublic : ReadFriendsForTest != null));
    AccountSession owner = signedOnPublic ? accountSession : null;
    AccountClient client = signedOnPublic ? accountClient : null;
    // The comparison is by reference, so a new session object for the same account still counts as
    // a change and triggers a full reset.
    if (ReferenceEquals(friendsOwner, owner) && ReferenceEquals(friendsClient, client)) return;

    friendsOwner = owner;
    friendsClient = client;
    // friendsEpoch advances to mark a new owner. The counters are zeroed before UpdateSocialBadges
    // runs, so no count left over from the previous owner is drawn.
    friendsEpoch++;
    friendBusy = friendUnavailable = false;
    ResetFriendAlerts();
    pendingFriendInvites = unreadFriendMessages = 0;
    UpdateSocialBadges();
    ResetSocialState(owner != null);
    // With an owner, the list shows a loading message; without one, it shows a sign-in prompt.
    friends.Clear(owner != null ? "正在读取好友…" : "登录后可添加好友。", owner != null);
    friendChat.SetIdentity(owner, client);
}

/// <summary>
/// Turns the relationship state the server reports after a friend action into a notice. Only the
/// listed pairs are accepted: for example, a Request that returns "incoming" means the other side
/// has already sent an invite. Any other pairing, including a null result, throws an IOException
/// that asks the user to refresh, so callers treat it as a failure.
/// </summary>
private static string FriendChangeNotice(FriendAction action, FriendChange result)
{
    string state = result == null ? null : result.state;
    switch (action)
    {
        case FriendAction.Request:
            if (state == "incoming") return "对方已发邀请，请接受。";
            if (state == "friend") return "你们已经是好友。";
            if (state == "outgoing") return "等待对方接受。";
            break;
        case FriendAction.Accept:
            if (state == "friend") return "好友已添加。";
            break;
        case FriendAction.Decline:
            if (state == "none") return "已拒绝邀请。";
            break;
        case FriendAction.Cancel:
            if (state == "none") return "已撤销邀请。";
            break;
        case FriendAction.Remove:
            if (state == "none") return "已移除好友。";
            break;
    }
    throw new IOException("操作结果未确认，请刷新列表。");
}

private Task RefreshFriendsAsync(FriendAction? action = null, string account = null)
{
    return RefreshFriendsAsync(action, account, false);
}

/// <summary>
/// Derives the badges from pendingFriendInvites and unreadFriendMessages. The visible count is
/// capped, so 150 unread shows "99+", while the accessible name keeps the exact 150. Digits use the
/// invariant culture.
/// </summary>
private void UpdateSocialBadges()
{
    bool hasMessages = unreadFriendMessages > 0;
    string count = unreadFriendMessages > 99
        ? "99+"
        : unreadFriendMessages.ToString(CultureInfo.InvariantCulture);
    friendToggle.HasActivity = pendingFriendInvites > 0;
    chatToggle.HasActivity = hasMessages;
    chatToggle.Text = hasMessages
        ? "消息 " + count
        : "消息";
    friendToggle.AccessibleName = pendingFriendInvites > 0
        ? "好友，" + pendingFriendInvites + " 个新邀请"
        : "好友";
    chatToggle.AccessibleName = hasMessages
        ? "消息，" + unreadFriendMessages + " 条未读"
        : "消息";
    settingsUnreadMessages.Text = hasMessages
        ? "消息 · " + count + " 条未读"
        : "";
    // With no unread messages, the message highlight and the taskbar flash are cleared. The tray
    // is updated in every case.
    if (!hasMessages)
    {
        ClearMessageHighlight();
        StopTaskbarFlash();
    }
    UpdateNotificationTray();
}

        /// <summary>
        /// Places the sidebar. The messages view sits beside the game when the body is at least 806
        /// px wide, and the friends view when it is at least 905 + 332 = 1237 px. At a width of
        /// 1000, messages get a 749 px column beside the game, while friends go compact and take
        /// the whole body. The messages dock only opens when the form is not busy, not closing and
        /// has no login dialog. The friends dock also opens then, but it is compact only under
        /// those same conditions, so a narrow friends dock during a busy period is hidden.
        /// </summary>
        private void UpdateChatLayout()
        {
            // adjustingChatLayout blocks re-entry while a layout pass is in progress.
            if (adjustingChatLayout || libraryBody == null || chatDock == null || IsDisposed) return;
            adjustingChatLayout = true;
            libraryBody.SuspendLayout();
            try
            {
                bool wantsMessages = dockView == DockView.Messages;
                const int friendSideWidth = 332;
                // The 251 px left over matches the launch console's fixed column in
                // BuildMinecraftPage, so messages cover everything to the right of the console.
                int messageSideWidth = Math.Max(0, libraryBody.ClientSize.Width - 251);
                int contentMinimum = wantsMessages ? 806 : 905 + friendSideWidth;
                bool placeSideBySide = libraryBody.ClientSize.Width >= contentMinimum;
                bool openDock = dockView != DockView.Closed &&
                    (!wantsMessages || (!busy && !closingGame && !loginDialogOpen));
                compactChat = openDock && !placeSideBySide && !busy && !closingGame && !loginDialogOpen;
                bool chatVisible = openDock && placeSideBySide;
                ColumnStyle gameColumn = libraryBody.ColumnStyles[0];
                ColumnStyle chatColumn = libraryBody.ColumnStyles[1];
                int reservedWidth = wantsMessages ? messageSideWidth : friendSideWidth;
                gameColumn.Width = compactChat ? 0 : 100;
                // In compact mode, the chat column switches to 100 percent and the game column to
                // 0, so the dock fills the body. Otherwise the chat column is reservedWidth pixels
                // wide, or 0 when hidden.
                chatColumn.SizeType = compactChat ? SizeType.Percent : SizeType.Absolute;
                chatColumn.Width = compactChat ? 100 : (chatVisible ? reservedWidth : 0);
                gamePageHost.Visible = !compactChat;
                if (minecraftContent != null)
                    minecraftContent.Visible = !wantsMessages || !chatVisible;
                chatDock.Visible = compactChat || chatVisible;
                // The 11 px left margin separates the dock from the game only when they sit side
                // by side.
                chatDock.Margin = compactChat
                    ? Padding.Empty
                    : new Padding(11, 0, 0, 0);
                // The chained assignments keep each panel's visibility equal to the chosen state
                // of its toggle.
                messagePanel.Visible = chatToggle.Chosen = dockView == DockView.Messages;
                friends.Visible = friendToggle.Chosen = dockView == DockView.Friends;
                chatToggle.Tone = chatToggle.Chosen ? ChromeTone.Quiet : ChromeTone.Text;
                friendToggle.Tone = friendToggle.Chosen ? ChromeTone.Quiet : ChromeTone.Text;
                chatDock.AccessibleName = friendToggle.Chosen ? "好友管理侧栏" : "消息侧栏";
                chatToggle.AccessibleDescription = chatToggle.Chosen ? "收起消息侧栏" : "打开消息侧栏";
                friendToggle.AccessibleDescription = friendToggle.Chosen ? "收起好友管理" : "打开好友管理";
                // All four social controls are enabled or disabled together, on the same busy,
                // closing and login-dialog conditions.
                chatToggle.Enabled = friendToggle.Enabled = friends.Enabled = messagePanel.Enabled =
                    !busy && !closingGame && !loginDialogOpen;
                tips.SetToolTip(chatToggle, chatToggle.AccessibleDescription);
                tips.SetToolTip(friendToggle, friendToggle.AccessibleDescription);
            }
            finally
            {
                // Running in finally resumes layout and clears the guard even if a step throws.
                // RenderSocialSurface runs only after the guard is released.
                libraryBody.ResumeLayout(true);
                adjustingChatLayout = false;
            }
            RenderSocialSurface();
        }

        /// <summary>
        /// Holds one game in the library. Tile exists from registration onward; Page stays null
        /// until the game is first selected, when CreatePage builds it.
        /// </summary>
        private sealed class LibraryEntry
        {
            internal Control Tile;
            internal Control Page;
            internal Func<Control> CreatePage;
        }

        /// <summary>
        /// Registers a game under id and adds its tile to the rail. Dress runs first because it
        /// sets Dock to Fill and Margin to empty, and the following lines override both so the rail
        /// can lay out a fixed 156 by 39 tile.
        /// </summary>
        private void AddLibraryGame(
            string id,
            string name,
            Image icon,
            Func<Control> pageFactory,
            string automationName)
        {
            ChromeButton tile = new ChromeButton
            {
                Name = automationName,
                AccessibleName = name,
                AccessibleRole = AccessibleRole.PushButton,
                Image = icon
            };
            Dress(tile, name, ChromeTone.GameTile);
            tile.Dock = DockStyle.None;
            tile.Size = new Size(156, 39);
            tile.Margin = new Padding(1, 0, 5, 0);
            tile.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            tile.TextImageRelation = TextImageRelation.ImageBeforeText;
            tile.Click += (_, __) => SelectLibraryGame(id);
            tips.SetToolTip(tile, name);
            games.Add(id, new LibraryEntry { Tile = tile, CreatePage = pageFactory });
            gameRail.Controls.Add(tile);
        }

        /// <summary>
        /// Does nothing unless CanSelectGame holds, the id is registered and gameLibrary.TrySelect
        /// accepts it.
        /// </summary>
        private void SelectLibraryGame(string id)
        {
            LibraryEntry entry;
            if (!CanSelectGame || !games.TryGetValue(id, out entry) || !gameLibrary.TrySelect(id)) return;
            // A compact dock or the messages view is closed even when the current game is
            // reselected, so clicking the current tile returns to the game page. The friends view
            // gets LeaveView before it closes.
            if (compactChat || dockView == DockView.Messages)
            {
                if (dockView == DockView.Friends) friends.LeaveView();
                dockView = DockView.Closed;
                UpdateChatLayout();
            }
            if (id == selectedGameId) return;
            // The page is created once and kept in gamePageHost. Later selections only toggle its
            // visibility.
            if (entry.Page == null)
            {
                entry.Page = entry.CreatePage();
                entry.Page.Dock = DockStyle.Fill;
                gamePageHost.Controls.Add(entry.Page);
            }
            selectedGameId = id;
            // Marks exactly one tile as chosen and shows only the selected page. Pages that were
            // never created are still null and are skipped.
            foreach (KeyValuePair<string, LibraryEntry> current in games)
            {
                bool selected = current.Key == selectedGameId;
                ((ChromeButton)current.Value.Tile).Chosen = selected;
                if (current.Value.Page != null) current.Value.Page.Visible = selected;
            }
            entry.Page.BringToFront();
        }

/// <summary>
/// Lays out the game page in two columns: the fixed 251 px launch console and the content column.
/// The content rows hold, in order, the title with the server status, the cover, the time-exchange
/// panel and the footer.
/// </summary>
private Control BuildMinecraftPage()
{
    TableLayoutPanel page = Grid(2, -1);
    page.Name = "minecraftPage";
    page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 251));
    page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    page.Controls.Add(BuildLaunchConsole(), 0, 0);

    TableLayoutPanel content = Grid(1, 42, -1, 132, 47);
    content.Name = "gameContent";
    // Kept in a field so that UpdateChatLayout can hide this column while messages sit beside the
    // console.
    minecraftContent = content;
    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

    TableLayoutPanel title = TransparentGrid(2, -1);
    title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    title.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 272));
    title.Controls.Add(Heading("方块英语", 11F, Ink), 0, 0);
    serverLabel.Name = "serverLabel";
    serverLabel.Dock = DockStyle.Fill;
    serverLabel.Margin = Padding.Empty;
    serverLabel.ForeColor = Pale;
    serverLabel.TextAlign = ContentAlignment.MiddleRight;
    serverLabel.AutoEllipsis = true;
    SetServerLabel("●  正在检查服务器");
    title.Controls.Add(serverLabel, 1, 0);
    content.Controls.Add(title, 0, 0);

    CoverPanel cover = new CoverPanel(gameCover);
    cover.Name = "gameCover";
    cover.Dock = DockStyle.Fill;
    cover.Margin = Padding.Empty;
    cover.Padding = new Padding(22, 0, 17, 16);
    cover.TabStop = false;
    TableLayoutPanel coverRows = TransparentGrid(1, -1, 47, 27);
    coverRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    Label coverTitle = Heading("在方块世界里学英语", 21F, Ink);
    coverTitle.Name = "coverTitle";
    coverRows.Controls.Add(coverTitle, 0, 1);
    Label coverBody = QuietLabel("探索世界，在游戏里练习单词。");
    coverBody.ForeColor = Ink;
    coverRows.Controls.Add(coverBody, 0, 2);
    cover.Controls.Add(coverRows);
    content.Controls.Add(cover, 0, 1);

    ChromePanel exchange = Plate("timePanel", new Padding(0, 8, 0, 3), new Padding(12, 5, 12, 6));
    TableLayoutPanel exchangeRows = TransparentGrid(4, 34, 35, 34);
    exchangeRows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
    exchangeRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    exchangeRows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10));
    exchangeRows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124));
    exchangeRows.Controls.Add(Heading("游戏时间", 10.8F, Ink), 0, 0);
    timeLabel.Name = "timeLabel";
    timeLabel.Dock = DockStyle.Fill;
    timeLabel.Margin = Padding.Empty;
    timeLabel.ForeColor = Pale;
    timeLabel.TextAlign = ContentAlignment.MiddleLeft;
    timeLabel.AutoEllipsis = true;
    exchangeRows.Controls.Add(timeLabel, 1, 0);
    exchangeHint.Name = "exchangeHint";
    exchangeHint.Dock = DockStyle.Fill;
    exchangeHint.Margin = Padding.Empty;
    exchangeHint.TextAlign = ContentAlignment.MiddleRight;
    exchangeHint.ForeColor = Pale;
    exchangeHint.AutoEllipsis = true;
    exchangeRows.Controls.Add(exchangeHint, 2, 0);
    exchangeRows.SetColumnSpan(exchangeHint, 2);
    exchangeRows.Controls.Add(QuietLabel("积分兑换"), 0, 1);
    ChromePanel exchangeControls = new ChromePanel(LauncherChrome.Inset, Edge, 7);
    exchangeControls.Name = "minuteChoices";
    exchangeControls.AccessibleName = "选择兑换分钟数";
    exchangeControls.Dock = DockStyle.Fill;
    exchangeControls.Padding = new Padding(3, 2, 3, 2);
    exchangeControls.Margin = Padding.Empty;
    TableLayoutPanel exchangeChoices = TransparentGrid(4, -1);
    for (int column = 0; column < 4; column++)
        exchangeChoices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
    // buttons and costs are parallel arrays, so buy1 is paired with 1, buy5 with 5, and so on.
    // Copying costs[i] into a fresh local on each pass gives every handler its own cost; capturing
    // the shared loop variable would not.
    Button[] buttons = new Button[] { buy1, buy5, buy10, buy30 };
    int[] costs = new int[] { 1, 5, 10, 30 };
    for (int i = 0; i < buttons.Length; i++)
    {
        int cost = costs[i];
        Button button = buttons[i];
        button.Name = "buy" + cost;
        Dress(button, "+" + cost + " 分钟", ChromeTone.Token);
        ((ChromeButton)button).Divider = i < 3;
        button.AccessibleName = "用 " + cost + " 积分换 " + cost + " 分钟";
        button.Enabled = false;
        tips.SetToolTip(button, "用 " + cost + " 积分换 " + cost + " 分钟游戏时间。");
        // Exceptions are caught inside the async handler so none escape it. A cancellation only
        // refreshes the controls; any other error is shown first and then the controls are
        // refreshed, so the buttons end up in a consistent state either way.
        button.Click += async (_, __) =>
        {
            try
            {
                await ExchangeAsync(cost);
            }
            catch (OperationCanceledException)
            {
                RefreshExchangeControls();
            }
            catch (Exception error)
            {
                ShowFailure("积分兑换未完成", error);
                RefreshExchangeControls();
            }
        };
        exchangeChoices.Controls.Add(button, i, 0);
    }
    exchangeControls.Controls.Add(exchangeChoices);
    exchangeRows.Controls.Add(exchangeControls, 1, 1);
    exchangeRows.SetColumnSpan(exchangeControls, 3);
    TableLayoutPanel websiteActions = TransparentGrid(4, -1);
    websiteActions.Name = "gameWebsiteActions";
    websiteActions.AccessibleName = "方块英语网页入口";
    websiteActions.Margin = new Padding(0, 3, 0, 0);
    websiteActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    websiteActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 101));
    websiteActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
    websiteActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 101));
    Dress(studyButton, "单词练习", ChromeTone.Quiet, ChromeGlyph.None);
    studyButton.Name = "studyButton";
    Dress(quizButton, "答题赚积分", ChromeTone.Quiet, ChromeGlyph.Forward);
    quizButton.Name = "quizButton";
    Dress(pointsShopButton, "积分商城", ChromeTone.Quiet);
    pointsShopButton.Name = "pointsShopButton";
    // Study and quiz call the same method and differ only in the StudyPage they request.
    studyButton.Click += async (_, __) => await OpenStudyAsync(StudyPage.Practice);
    quizButton.Click += async (_, __) => await OpenStudyAsync(StudyPage.Exam);
    pointsShopButton.Click += (_, __) => OpenWebsitePointsShop();
    // The three web buttons fill columns 1 to 3. The percent column 0 takes the remaining width
    // and pushes them to the right edge.
    Button[] webButtons = new Button[] { studyButton, quizButton, pointsShopButton };
    for (int i = 0; i < webButtons.Length; i++)
    {
        webButtons[i].Margin = new Padding(6, 0, 0, 0);
        websiteActions.Controls.Add(webButtons[i], i + 1, 0);
    }
    exchangeRows.Controls.Add(websiteActions, 0, 2);
    exchangeRows.SetColumnSpan(websiteActions, 4);
    exchange.Controls.Add(exchangeRows);
    content.Controls.Add(exchange, 0, 2);

    TableLayoutPanel footer = Grid(1, 27, 16, 4);
    footer.Margin = Padding.Empty;
    statusLabel.Name = "statusLabel";
    statusLabel.Dock = DockStyle.Fill;
    statusLabel.ForeColor = Pale;
    statusLabel.TextAlign = ContentAlignment.MiddleLeft;
    statusLabel.AutoEllipsis = true;
    statusLabel.Margin = Padding.Empty;
    transferLabel.Name = "transferLabel";
    transferLabel.Dock = DockStyle.Fill;
    transferLabel.Margin = Padding.Empty;
    transferLabel.ForeColor = Pale;
    transferLabel.Font = new Font("Segoe UI", 8F);
    transferLabel.TextAlign = ContentAlignment.MiddleLeft;
    // The bar starts hidden, with a maximum of 100 so that its value reads as a percentage.
    progressBar.Name = "progressBar";
    progressBar.Dock = DockStyle.Fill;
    progressBar.Margin = Padding.Empty;
    progressBar.Maximum = 100;
    progressBar.Visible = false;
    footer.Controls.Add(statusLabel, 0, 0);
    footer.Controls.Add(transferLabel, 0, 1);
    footer.Controls.Add(progressBar, 0, 2);
    // launcherFooter puts the status stack beside a fixed 132 px version column, and the field
    // keeps a reference to it.
    launcherFooter = Grid(2, -1);
    launcherFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    launcherFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
    launcherFooter.Controls.Add(footer, 0, 0);
    gameplayVersionLabel.Name = "gameplayVersionLabel";
    gameplayVersionLabel.Text = "启动器 1.4.30";
    gameplayVersionLabel.Dock = DockStyle.Fill;
    gameplayVersionLabel.AutoEllipsis = true;
    gameplayVersionLabel.TextAlign = ContentAlignment.TopRight;
    gameplayVersionLabel.Padding = new Padding(0, 2, 0, 0);
    gameplayVersionLabel.ForeColor = Pale;
    gameplayVersionLabel.Margin = Padding.Empty;
    launcherFooter.Controls.Add(gameplayVersionLabel, 1, 0);
    content.Controls.Add(launcherFooter, 0, 3);
    page.Controls.Add(content, 1, 0);
    return page;
}

        /// <summary>
        /// Builds the left console with the identity block, the version and folder row, the role
        /// picker and the action buttons. Row 1 has no control, so it stays empty between the
        /// identity block and the version row.
        /// </summary>
        private Control BuildLaunchConsole()
        {
            ChromePanel console = Plate("launchConsole", new Padding(0, 0, 13, 0), new Padding(13, 14, 13, 13));
            TableLayoutPanel rows = TransparentGrid(1, 62, -1, 30, 24, 34, 51);
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            TableLayoutPanel identity = TransparentGrid(2, 32, 20);
            identity.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 51));
            identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            PictureBox icon = new PictureBox();
            icon.Image = gameLogo;
            icon.Dock = DockStyle.Fill;
            icon.Margin = new Padding(0, 3, 9, 3);
            icon.SizeMode = PictureBoxSizeMode.Zoom;
            icon.TabStop = false;
            identity.Controls.Add(icon, 0, 0);
            identity.SetRowSpan(icon, 2);
            identity.Controls.Add(Heading("方块英语", 17F, Ink), 1, 0);
            identity.Controls.Add(QuietLabel("Minecraft Java 版"), 1, 1);
            rows.Controls.Add(identity, 0, 0);

            TableLayoutPanel versionRow = TransparentGrid(2, -1);
            versionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            versionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            versionLabel.Name = "versionLabel";
            versionLabel.Dock = DockStyle.Fill;
            versionLabel.Margin = Padding.Empty;
            versionLabel.TextAlign = ContentAlignment.MiddleLeft;
            versionLabel.ForeColor = Signal;
            versionLabel.AutoEllipsis = true;
            installFolderLink.Name = "installFolderLink";
            installFolderLink.Dock = DockStyle.Fill;
            installFolderLink.Margin = Padding.Empty;
            installFolderLink.LinkColor = Pale;
            installFolderLink.ActiveLinkColor = Color.White;
            installFolderLink.VisitedLinkColor = Pale;
            installFolderLink.TextAlign = ContentAlignment.MiddleRight;
            installFolderLink.LinkBehavior = LinkBehavior.HoverUnderline;
            tips.SetToolTip(installFolderLink, "选择已有的游戏目录，不会移动游戏文件。");
            // The link lets the user point the launcher at an existing directory; the tooltip
            // states that game files are not moved.
            installFolderLink.LinkClicked += (_, __) => ChooseSelectedDirectory();
            versionRow.Controls.Add(versionLabel, 0, 0);
            versionRow.Controls.Add(installFolderLink, 1, 0);
            rows.Controls.Add(versionRow, 0, 2);

            rows.Controls.Add(QuietLabel("游戏角色"), 0, 3);
            StylePicker(roleBox, "roleBox", gameLibrary.Selected.RoleLabel, "登录后选择角色");
            roleBox.Enabled = false;
            // The empty-state prompt follows the enabled state: a disabled picker asks the user to
            // sign in. Invalidate forces a repaint so the new message appears.
            roleBox.EnabledChanged += (_, __) =>
            {
                roleBox.EmptyMessage = roleBox.Enabled ? "选择角色" : "登录后选择角色";
                roleBox.Invalidate();
            };
            tips.SetToolTip(roleBox, "只能选择当前账号所属角色，各角色存档独立。");
            rows.Controls.Add(CenterField(roleBox, 0, 0), 0, 4);

            TableLayoutPanel actions = TransparentGrid(2, -1);
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
            Panel playRow = new Panel();
            playRow.Dock = DockStyle.Fill;
            playRow.BackColor = Color.Transparent;
            playRow.Margin = new Padding(0, 6, 6, 0);
            playRow.TabStop = false;
            Dress(playButton, "开始游戏", ChromeTone.Primary, ChromeGlyph.Play);
            playButton.Name = "playButton";
            Dress(syncButton, "安装游戏", ChromeTone.Primary, ChromeGlyph.Download);
            syncButton.Name = "syncButton";
            // Both buttons run StartSelectedGameAsync and differ only in the heading shown on
            // failure. A cancellation is ignored silently.
            playButton.Click += async (_, __) =>
            {
                try
                {
                    await StartSelectedGameAsync();
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { ShowFailure("游戏未能启动", error); }
            };
            syncButton.Click += async (_, __) =>
            {
                try
                {
                    await StartSelectedGameAsync();
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { ShowFailure("安装 / 修复未完成", error); }
            };
            // Dress docks both buttons to fill playRow, so they occupy the same area.
            playRow.Controls.Add(playButton);
            playRow.Controls.Add(syncButton);
            actions.Controls.Add(playRow, 0, 0);
            Dress(settingsButton, "", ChromeTone.Quiet, ChromeGlyph.Settings);
            settingsButton.Name = "settingsButton";
            settingsButton.AccessibleName = "游戏设置";
            settingsButton.Margin = new Padding(0, 6, 0, 0);
            tips.SetToolTip(settingsButton, "游戏设置");
            settingsButton.Click += (_, __) => ShowSettings(true);
            actions.Controls.Add(settingsButton, 1, 0);
            rows.Controls.Add(actions, 0, 5);
            console.Controls.Add(rows);
            return console;
        }

        /// <summary>
        /// Applies the shared button style. The cast requires every button passed in to be a
        /// ChromeButton, or an InvalidCastException is thrown. Primary buttons use 13.5 pt bold,
        /// Quiet buttons 9.5 pt bold, and all others 9.5 pt regular. Callers that need a different
        /// dock or margin must set it after this call.
        /// </summary>
        private static void Dress(Button button, string text, ChromeTone tone, ChromeGlyph icon = ChromeGlyph.None)
        {
            ChromeButton chrome = (ChromeButton)button;
            chrome.Tone = tone;
            chrome.Glyph = icon;
            chrome.Text = text;
            chrome.Dock = DockStyle.Fill;
            chrome.Margin = Padding.Empty;
            chrome.ForeColor = Ink;
            chrome.Cursor = Cursors.Hand;
            chrome.Font = new Font("Microsoft YaHei UI", tone == ChromeTone.Primary ? 13.5F : 9.5F,
                tone == ChromeTone.Primary || tone == ChromeTone.Quiet ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Creates a fill-docked panel from Surface and Edge with the given name, margin and
        /// padding; used for the console and the exchange plates.
        /// </summary>
        private static ChromePanel Plate(string name, Padding margin, Padding padding)
        {
            return new ChromePanel(Surface, Edge, 10)
            {
                Name = name,
                Dock = DockStyle.Fill,
                Margin = margin,
                Padding = padding
            };
        }

        /// <summary>
        /// A grid with a transparent background, so the plate or cover image behind it shows
        /// through.
        /// </summary>
        private static TableLayoutPanel TransparentGrid(int columns, params int[] heights)
        {
            TableLayoutPanel grid = Grid(columns, heights);
            grid.BackColor = Color.Transparent;
            return grid;
        }

        /// <summary>
        /// A label in the muted Pale colour, used for secondary captions.
        /// </summary>
        private static Label QuietLabel(string text)
        {
            Label label = MakeLabel(text);
            label.ForeColor = Pale;
            return label;
        }
    }
}
