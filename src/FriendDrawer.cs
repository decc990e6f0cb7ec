/*
 * A Windows Forms panel that shows the user's friends and pending invites, and swaps to an
 * add-friend page for looking up an account and sending an invite. The host pushes data in through
 * ShowBoard, ShowInviteMatch, CompleteInvite, SetBusy and Clear. Every user action goes back out
 * through the change callback as a FriendAction plus a key, so the panel itself never contacts a
 * server. Shared flags (ready, busy, adding, managing), together with the current board, match and
 * own friend code, decide what UpdateActions enables and what RenderContacts draws. Data or filter
 * changes rebuild the contact rows, while presence-only updates reuse labels indexed by account
 * key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalriVo {
    sealed class FriendDrawer : Panel {
        private readonly TableLayoutPanel listPage;private readonly TableLayoutPanel addPage;private readonly ChromePanel matchCard;
        private readonly ChromeButton add = SocialChrome.Button("addFriendButton", "添加好友", ChromeTone.Primary, ChromeGlyph.PlayerAdd);
        private readonly ChromeButton manage = SocialChrome.Button("manageFriendListButton", "管理", ChromeTone.Text, ChromeGlyph.None);
        private readonly ChromeButton refresh = SocialChrome.Button("refreshFriendsButton", "刷新", ChromeTone.Text, ChromeGlyph.Refresh);
        private readonly ChromeButton back = SocialChrome.Button("backFromAddFriendButton", "返回", ChromeTone.Quiet, ChromeGlyph.Back);
        private readonly ChromeButton find = SocialChrome.Button("findFriendButton", "查找", ChromeTone.Primary, ChromeGlyph.None);
        private readonly ChromeButton send = SocialChrome.Button("sendFriendInviteButton", "发邀请", ChromeTone.Primary, ChromeGlyph.None);
        private readonly ChromeButton copy = SocialChrome.Button("copyFriendCodeButton", "复制我的好友码", ChromeTone.Text, ChromeGlyph.None);
        private readonly ChatTextInput query = new ChatTextInput("", "鼓捣星球昵称或好友码") { Name = "friendAccountInput", MaxLength = 160 };
        private readonly ChatTextInput filter = new ChatTextInput("找已有好友", null) { Name = "friendSearchBox", MaxLength = 80 };
        private readonly Action<FriendAction, string> change;private readonly Action<FriendContact> openChat;
        private readonly Label listStatus = SocialChrome.Label("", 9.5f), addStatus = SocialChrome.Label("", 9.5f), matchName = SocialChrome.Label("", 12, true);
        private readonly ChromeAvatar matchAvatar = new ChromeAvatar { Dock = DockStyle.Fill, Margin = Padding.Empty };
        private readonly Panel scroll = new Panel { Name = "friendContacts", Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        private readonly Dictionary<string, Label> presenceLabels = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        private readonly ToolTip tips;
        /// <summary>
        /// outcome holds the state reported after an invite ("outgoing", "friend" or "incoming")
        /// and blocks a second send. myCode is the user's own friend code, or null when there is
        /// none. removing is the ActionKey of the contact whose removal awaits confirmation.
        /// </summary>
        private FriendContact[] board = new FriendContact[0];private SiteFriendMatch match;private string outcome, myCode, removing;
        /// <summary>
        /// ready turns true once a valid board has been shown. busy disables actions while the host
        /// works. adding selects the add page, and managing shows remove buttons on friend rows.
        /// </summary>
        private bool authenticated, ready, busy, adding, managing;

        internal FriendDrawer(Action<FriendAction, string> change, Action reload, ToolTip tips, Action<FriendContact> openChat) {
            this.change = change;this.tips = tips;this.openChat = openChat;Name = "friendDrawer";AccessibleName = "好友";Dock = DockStyle.Fill;Margin = Padding.Empty;
            BackColor = Color.Transparent;
            listPage = SocialChrome.Grid(new[] { -1 }, new[] { 46, 47, -1, 32 });
            var head = SocialChrome.Grid(new[] { -1, 63, 72 }, new[] { -1 });head.Controls.Add(SocialChrome.Label("好友", 15, true), 0, 0);
            manage.AccessibleName = "管理好友";head.Controls.Add(manage, 1, 0);
            refresh.Click += (_, _) => reload();head.Controls.Add(refresh, 2, 0);listPage.Controls.Add(head, 0, 0);
            var commands = SocialChrome.Grid(new[] { 124, -1 }, new[] { 38 });add.Margin = new Padding(0, 0, 8, 0);add.Click += (_, _) => ShowAdd(true);commands.Controls.Add(add, 0, 0);
            filter.TextChanged += (_, _) => RenderContacts();commands.Controls.Add(SocialChrome.Field(filter, Padding.Empty), 1, 0);listPage.Controls.Add(commands, 0, 1);
            listPage.Controls.Add(scroll, 0, 2);listStatus.Name = "friendListStatus";listPage.Controls.Add(listStatus, 0, 3);
            // Toggling manage mode drops any pending removal confirmation. The notice lands on the
            // list status because this button sits on the list page.
            manage.Click += (_, _) => { managing = !managing;removing = null;manage.Text = managing ? "完成" : "管理";Notice(managing ? "可以移除好友。" : "");RenderContacts(); };

            addPage = SocialChrome.Grid(new[] { -1 }, new[] { 46, 35, 44, 78, 46, -1, 39 });
            var guide = SocialChrome.Grid(new[] { 79, -1 }, new[] { 38 });back.Margin = new Padding(0, 0, 10, 0);back.Click += (_, _) => ShowAdd(false);guide.Controls.Add(back, 0, 0);guide.Controls.Add(SocialChrome.Label("添加好友", 14, true), 1, 0);addPage.Controls.Add(guide, 0, 0);
            addPage.Controls.Add(SocialChrome.Label("鼓捣星球昵称或好友码", 10, true), 0, 1);
            // Enter runs the lookup unless the input reports an IME composition in progress.
            // SuppressKeyPress keeps the key out of the text box.
            var entry = SocialChrome.Grid(new[] { -1, 80 }, new[] { 38 });query.KeyDown += (_, e) => { if (query.Composing || e.KeyCode != Keys.Enter) return;e.SuppressKeyPress = true;find.PerformClick(); };
            // Editing the query throws away the previous match and invite outcome, so Send can
            // never act on a lookup for different text.
            query.TextChanged += (_, _) => { match = null;outcome = null;if (adding) Notice("");UpdateActions(); };find.Click += (_, _) => FindFriend();
            entry.Controls.Add(SocialChrome.Field(query, new Padding(0, 0, 8, 0)), 0, 0);entry.Controls.Add(find, 1, 0);addPage.Controls.Add(entry, 0, 2);
            matchCard = new ChromePanel(LauncherChrome.Inset, LauncherChrome.Rule, 8) { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0), Padding = new Padding(3, 9, 8, 9) };
            var matchGrid = SocialChrome.Grid(new[] { 46, -1, 92 }, new[] { -1 });matchGrid.Controls.Add(matchAvatar, 0, 0);matchName.Name = "friendLookupName";matchName.Margin = new Padding(2, 0, 6, 0);matchGrid.Controls.Add(matchName, 1, 0);
            // Sends the matched friend code, not the typed text. Once CompleteInvite sets outcome,
            // this guard refuses further sends for that match.
            send.Margin = new Padding(0, 6, 0, 6);send.Click += (_, _) => { if (adding && !busy && this.match != null && outcome == null) change(FriendAction.Request, this.match.code); };matchGrid.Controls.Add(send, 2, 0);
            matchCard.Controls.Add(matchGrid);addPage.Controls.Add(matchCard, 0, 3);addStatus.Name = "friendStatus";addPage.Controls.Add(addStatus, 0, 4);
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened,
            // which is reported here instead of escaping the click.
            copy.Click += (_, _) => { if (myCode == null) return;try { Clipboard.SetText(myCode);Notice("好友码已复制。"); } catch (ExternalException) { Notice("复制失败，请重试。"); } };addPage.Controls.Add(copy, 0, 6);
            // Clear runs last, so every control exists before the state is reset to the signed-out
            // prompt.
            Controls.Add(addPage);Controls.Add(listPage);Clear("登录后可以添加好友。");
        }

        /// <summary>
        /// The order matters here. ShowAdd(false) sets adding to false and posts an empty notice,
        /// and the final Notice then writes the given text to the list status label.
        /// </summary>
        internal void Clear(string text, bool signedIn = false) { authenticated = signedIn;ready = busy = adding = managing = false;outcome = myCode = removing = null;match = null;board = new FriendContact[0];manage.Text = "管理";query.Clear();filter.Clear();RenderContacts();ShowAdd(false);Notice(text); }
        /// <summary>
        /// Leaves manage and add modes but keeps the loaded board, ready flag and friend code.
        /// </summary>
        internal void LeaveView() { managing = false;removing = null;manage.Text = "管理";ShowAdd(false);RenderContacts(); }
        internal void SetBusy(bool value) { busy = value;UpdateActions(); }
        /// <summary>
        /// Writes to whichever page's status label is current, turning null into empty, and copies
        /// the same text into that label's tooltip.
        /// </summary>
        internal void Notice(string text) { var label = adding ? addStatus : listStatus;label.Text = text ?? "";tips.SetToolTip(label, label.Text); }
        internal void ShowBoard(FriendBoard value, string feedback, bool preserveNotice = false) {
            // Validate throws before any field changes, so a malformed board leaves the previous
            // display intact. reset is true without preserveNotice, before the first board, or
            // when the list switches between empty and non-empty.
            var contacts = Validate(value);bool reset = !preserveNotice || !ready || board.Length == 0 != (contacts.Length == 0);
            // SameRow ignores online status. A board whose only change is presence therefore
            // counts as unchanged and skips the full rebuild.
            bool changed = board.Length != contacts.Length || !board.Zip(contacts, SameRow).All(equal => equal);board = contacts;
            // A friend code that fails IsFriendCode is treated as absent. A different code
            // discards the current match and outcome, because they came from a lookup under the
            // old code.
            string code = AccountClient.IsFriendCode(value.my_friend_code) ? value.my_friend_code : null;bool codeChanged = myCode != code;myCode = code;if (codeChanged) { match = null;outcome = null; }
            // An empty scroll panel forces the first render. Notice priority: explicit feedback
            // first; then, on reset while on the list page with no removal pending, the empty-list
            // hint or a blank; then, on the add page, a code change.
            ready = true;if (changed || scroll.Controls.Count == 0) RenderContacts();else UpdatePresenceLabels();if (feedback != null) Notice(feedback);else if (reset && !adding && removing == null) Notice(board.Length == 0 ? "还没有好友。" : "");else if (adding && codeChanged) Notice(code == null ? "用鼓捣星球账号登录后添加好友。" : "");UpdateActions();
        }
        private static FriendContact[] Validate(FriendBoard value) {
            // Caps a board at 64 contacts and rejects negative unread totals.
            if (value == null || value.contacts == null || value.contacts.Length > 64 || value.unread < 0) throw new IOException("好友列表没读完整，请刷新。");
            var accounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);var threads = new HashSet<string>(StringComparer.Ordinal);
            // Each row must be non-null, have a valid account and non-negative unread, and carry
            // an ActionKey unique without regard to case. Its state must be friend, outgoing or
            // incoming. A relation must be a valid thread and, for friends, equal to thread. A
            // thread is allowed only on friends, must be valid and must be unique. Any breach
            // fails the whole board.
            foreach (FriendContact row in value.contacts) if (row == null || !AccountClient.IsFriendAccount(row.account) || row.unread < 0 || !accounts.Add(row.ActionKey) || row.relation != null && (!AccountClient.IsFriendThread(row.relation) || row.state == "friend" && row.thread != row.relation) || row.state != "friend" && row.state != "outgoing" && row.state != "incoming" || row.thread != null && (row.state != "friend" || !AccountClient.IsFriendThread(row.thread) || !threads.Add(row.thread))) throw new IOException("好友列表没读完整，请刷新。");
            // Sorts by display name, with ties broken by ActionKey, both ignoring case, so the
            // list order does not depend on server order.
            return value.contacts.OrderBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.ActionKey, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// Profiles compare by avatar_rgb when both exist; otherwise they must be equal under ==,
        /// which holds when both are null.
        /// </summary>
        private static bool SameRow(FriendContact old, FriendContact row) { var oldProfile = old.VerifiedProfile;var newProfile = row.VerifiedProfile; return old.account == row.account && old.state == row.state && old.thread == row.thread && old.relation == row.relation && old.DisplayName == row.DisplayName && old.unread == row.unread && (oldProfile != null && newProfile != null ? oldProfile.avatar_rgb == newProfile.avatar_rgb : oldProfile == newProfile); }
        private void ShowAdd(bool value) {
            // adding is set before Notice so the message goes to the page now shown. Focus comes
            // after UpdateActions has decided whether the query box is enabled.
            adding = value;match = null;outcome = null;query.Clear();listPage.Visible = !adding;addPage.Visible = adding;if (adding) addPage.BringToFront();else listPage.BringToFront();Notice(adding && myCode == null ? "用鼓捣星球账号登录后添加好友。" : "");UpdateActions();if (adding) query.Focus();
        }
        internal void OpenAdd() { ShowAdd(true); }
        /// <summary>
        /// The name check runs before the state check, so bad input always gets a prompt. The match
        /// is cleared and the buttons refreshed before the host is asked to search.
        /// </summary>
        private void FindFriend() { string account = query.Text.Trim();if (!SiteProfile.IsSafeName(account)) { Notice("输入对方的昵称或好友码。");query.Focus();return; }if (!adding || busy || myCode == null) return;match = null;outcome = null;UpdateActions();change(FriendAction.Find, account); }
        /// <summary>
        /// Ignores responses that arrive after the page closed or the query text changed since the
        /// search. An incomplete result throws. The avatar gets the first text element of the
        /// trimmed name, so a surrogate pair or combined character stays whole.
        /// </summary>
        internal void ShowInviteMatch(string value, FriendChange response) { if (!adding || query.Text.Trim() != value) return;var found = response == null ? null : response.match;if (found == null || !SiteProfile.IsSafeName(found.name) || !AccountClient.IsFriendCode(found.code)) throw new IOException("查找结果不完整，请重试。");match = found;matchName.Text = found.name;tips.SetToolTip(matchName, found.name);matchAvatar.SetIdentity(StringInfo.GetNextTextElement(found.name.Trim()), true);Notice("");UpdateActions(); }
        /// <summary>
        /// Any non-null state disables Send and relabels it.
        /// </summary>
        internal void CompleteInvite(string state) { outcome = state;UpdateActions(); }
        /// <summary>
        /// The local ready means loaded and not busy. Manage stays enabled while managing, so the
        /// mode can be exited even after the last friend goes. Row 3 of the add page collapses to
        /// height 0 when there is no match.
        /// </summary>
        private void UpdateActions() { bool ready = this.ready && !busy;refresh.Enabled = authenticated && !busy;add.Enabled = ready;manage.Enabled = ready && (managing || board.Any(row => row.state == "friend"));filter.Enabled = this.ready;scroll.Enabled = ready;back.Enabled = !busy;query.Enabled = find.Enabled = copy.Enabled = ready && myCode != null;find.Tone = match == null ? ChromeTone.Primary : ChromeTone.Token;copy.Visible = myCode != null;matchCard.Visible = match != null;addPage.RowStyles[3].Height = match == null ? 0 : 78;send.Text = outcome == "outgoing" ? "已发送" : outcome == "friend" ? "已添加" : outcome == "incoming" ? "有邀请" : "发邀请";send.Enabled = ready && myCode != null && match != null && outcome == null; }
        /// <summary>
        /// Sets every contact's presence to unknown, which hides the labels without rebuilding the
        /// rows.
        /// </summary>
        internal void ClearPresence() { foreach (FriendContact row in board) row.online = null;UpdatePresenceLabels(); }
        /// <summary>
        /// Contacts without a registered label, such as invites or rows hidden by the filter, are
        /// skipped.
        /// </summary>
        private void UpdatePresenceLabels() { Label label;foreach (FriendContact row in board) if (presenceLabels.TryGetValue(row.ActionKey, out label)) UpdatePresenceLabel(label, row.Online); }
        /// <summary>
        /// Expects the two-row grid built in ContactRow as the parent. Row 1 takes the font height
        /// plus one when presence is known, and 0 otherwise. High-contrast mode uses the system
        /// text colour.
        /// </summary>
        private static void UpdatePresenceLabel(Label label, bool? online) { label.Text = online == true ? "在线" : online == false ? "离线" : "";label.Visible = online.HasValue;((TableLayoutPanel)label.Parent).RowStyles[1].Height = online.HasValue ? label.Font.Height + 1 : 0;label.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : online == true ? Color.FromArgb(0x85, 0xE4, 0xC9) : LauncherChrome.Muted; }
        private void RenderContacts() {
            // AutoScrollPosition.Y is negative when scrolled, so it is negated and saved because
            // the rebuild resets the scroll. The filter is a case-insensitive substring match on
            // display name or account, and an empty key matches every row.
            int offset = -scroll.AutoScrollPosition.Y;string key = filter.Text.Trim();var rows = board.Where(row => row.DisplayName.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0 || row.account.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();scroll.SuspendLayout();
            try {
                // presenceLabels is cleared together with the disposed controls, so presence
                // updates never reach a disposed label. The collection is copied because disposing
                // a child removes it from scroll.Controls.
                presenceLabels.Clear();foreach (Control control in scroll.Controls.Cast<Control>().ToArray()) control.Dispose();
                var list = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty, ColumnCount = 1, AutoScroll = false };list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Groups always appear in the order incoming, outgoing, friends, and AddGroup
                // skips any empty group.
                AddGroup(list, "收到的邀请", rows.Where(row => row.state == "incoming"));AddGroup(list, "等待对方接受", rows.Where(row => row.state == "outgoing"));AddGroup(list, "我的好友", rows.Where(row => row.state == "friend"));
                // The no-match line appears only when friends exist but the filter hides them all.
                // An empty board shows no rows.
                if (ready && board.Length > 0 && rows.Length == 0) AddRow(list, SocialChrome.Label("没有匹配的好友。", 9.5f), 36);
                scroll.Controls.Add(list);
            } finally { scroll.ResumeLayout(true); }
            // Restored after ResumeLayout so the new list already has its size.
            if (offset > 0) scroll.AutoScrollPosition = new Point(0, offset);
        }
        /// <summary>
        /// RowCount++ yields the old count, which becomes the new row's index.
        /// </summary>
        private static void AddRow(TableLayoutPanel rows, Control content, int height) { int row = rows.RowCount++;rows.RowStyles.Add(new RowStyle(SizeType.Absolute, height));rows.Controls.Add(content, 0, row); }
        /// <summary>
        /// The caption row is 34 high and each contact row 57.
        /// </summary>
        private void AddGroup(TableLayoutPanel rows, string caption, IEnumerable<FriendContact> contacts) { var values = contacts.ToArray();if (values.Length == 0) return;var label = SocialChrome.Label(caption, 10, true);label.Margin = new Padding(1, 4, 1, 1);AddRow(rows, label, 34);foreach (var row in values) AddRow(rows, ContactRow(row), 57); }
        private Control ContactRow(FriendContact contact) {
            // A row needing two buttons (accept and decline, or cancel and confirm) gets a fourth
            // column.
            bool incoming = contact.state == "incoming", outgoing = contact.state == "outgoing", confirming = removing == contact.ActionKey, action = incoming || confirming;
            var shell = new ChromePanel(LauncherChrome.Inset, LauncherChrome.Rule, 7) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 5), Padding = new Padding(4, 5, 6, 5), Tag = contact };
            var row = SocialChrome.Grid(action ? new[] { 42, -1, 62, 63 } : new[] { 42, -1, 74 }, new[] { -1 });
            row.Controls.Add(SocialChrome.Avatar(contact.DisplayName, contact.VerifiedProfile), 0, 0);
            // The unread count is capped in the caption: 5 shows "  · 5" and 150 shows "  · 99+".
            string caption = contact.DisplayName;if (contact.unread != 0) caption += "  · " + Math.Min(99, contact.unread) + (contact.unread > 99 ? "+" : "");
            var name = SocialChrome.Label(caption, 10.5f, true);name.Name = "friendRowName";name.Margin = new Padding(3, 0, 4, 0);tips.SetToolTip(name, contact.DisplayName);
            // Only friends get a presence label, registered by ActionKey for later updates. Its
            // row starts at height 0 until UpdatePresenceLabel sizes it.
            if (contact.state == "friend") { var text = SocialChrome.Grid(new[] { -1 }, new[] { -1, 0 });var presence = SocialChrome.Label("", 9);presence.Name = "friendRowPresence";presence.Margin = name.Margin;tips.SetToolTip(presence, "按启动器最近的连接显示");text.Controls.Add(name, 0, 0);text.Controls.Add(presence, 0, 1);row.Controls.Add(text, 1, 0);presenceLabels.Add(contact.ActionKey, presence);UpdatePresenceLabel(presence, contact.Online); } else row.Controls.Add(name, 1, 0);
            // Removal takes two clicks. Remove sets removing and re-renders to show cancel and
            // confirm. Confirm clears removing and re-renders before calling the host. A friend
            // row gets a chat button only when its thread is valid and no other action applies.
            if (incoming) { AddAction(row, 2, "declineFriendButton", "拒绝", ChromeTone.Quiet, contact, () => change(FriendAction.Decline, contact.ActionKey));AddAction(row, 3, "acceptFriendButton", "接受", ChromeTone.Primary, contact, () => change(FriendAction.Accept, contact.ActionKey)); }
            else if (outgoing) AddAction(row, 2, "cancelFriendButton", "撤回", ChromeTone.Text, contact, () => change(FriendAction.Cancel, contact.ActionKey));
            else if (confirming) { AddAction(row, 2, "cancelRemoveFriendButton", "取消", ChromeTone.Quiet, contact, () => { removing = null;RenderContacts(); });AddAction(row, 3, "confirmRemoveFriendButton", "确认", ChromeTone.Danger, contact, () => { removing = null;RenderContacts();change(FriendAction.Remove, contact.ActionKey); }); }
            else if (managing) AddAction(row, 2, "removeFriendButton", "移除", ChromeTone.Text, contact, () => { removing = contact.ActionKey;RenderContacts(); });
            else if (AccountClient.IsFriendThread(contact.thread)) AddAction(row, 2, "openFriendChatButton", "聊天", ChromeTone.Quiet, contact, () => openChat(contact));
            // The shell's Tag carries the contact, just as each action button's Tag does.
            shell.Controls.Add(row);return shell;
        }
        /// <summary>
        /// Each click re-checks ready, busy and adding at click time, because the rows are not
        /// rebuilt when SetBusy runs.
        /// </summary>
        private void AddAction(TableLayoutPanel row, int column, string id, string text, ChromeTone tone, FriendContact contact, Action action) { var button = SocialChrome.Button(id, text, tone, ChromeGlyph.None);button.Tag = contact;button.AccessibleName = text + " · " + contact.DisplayName;button.Margin = new Padding(2, 2, 0, 2);button.Click += (_, _) => { if (ready && !busy && !adding) action(); };row.Controls.Add(button, column, 0); }
    }

    /// <summary>
    /// Wraps display text for a heading. A null input becomes empty, so ToString never returns
    /// null.
    /// </summary>
    internal sealed class FriendListHeading {
        private readonly string text;
        internal FriendListHeading(string text) { this.text = text ?? string.Empty; }
        public override string ToString() { return text; }
    }
}
