using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace RalriVo.Tests {
    // The 好友 and 消息 panels from the window, against the account stand-in (alice and bob are friends with two
    // messages, one unread; carol has invited alice), then the rules they rest on.
    public sealed class FriendTests {
        /// <summary>
        /// Two 24-character lowercase hex ids, used as thread and relation ids in the offline board
        /// rows; Other makes a relation differ from its thread.
        /// </summary>
        const string Thread = "0123456789abcdef01234567", Other = "fedcba9876543210fedcba98";
        static readonly string Friend = StandIn.Accounts + "friend", Chat = StandIn.Accounts + "chat";

        static void AsAlice(Action<LauncherForm> body) {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "alice");
                    body(form);
                }
            });
        }

        static void Click(Control root, string name) { Ui.Find<Button>(root, name).PerformClick(); }

        // Clicks a contact row's button once the list shows it and takes clicks.
        static void Act(Control root, string name, string who) {
            // Matches only enabled buttons of that name whose FriendContact tag has the display
            // name. find runs again after the wait, so the click goes to the button present at
            // click time.
            Func<Button> find = () => root.Controls.Find(name, true).OfType<Button>()
                .FirstOrDefault(button => ((FriendContact)button.Tag).DisplayName == who && button.Enabled);
            Ui.Until(() => find() != null, name + " for " + who);
            find().PerformClick();
        }

        static void Notice(Control root, string name, string text) {
            Label label = Ui.Find<Label>(root, name);
            Ui.Until(() => label.Text == text, "「" + text + "」");
        }

        /// <summary>
        /// Collects non-empty label texts depth first, each control before its children, so the
        /// expected arrays below follow the on-screen order of headings, names and presence.
        /// </summary>
        static IEnumerable<string> Texts(Control root) {
            return root.Controls.Cast<Control>().SelectMany(child => (child is Label && child.Text != "" ? new[] { child.Text } : new string[0]).Concat(Texts(child)));
        }

        static Dictionary<string, object>[] Relations() {
            return ((object[])((Dictionary<string, object>)StandIn.Get(StandIn.Accounts + "state"))["relations"]).Cast<Dictionary<string, object>>().ToArray();
        }

        /// <summary>
        /// Takes the one relation whose to is bob; Single throws unless there is exactly one. Each
        /// message reads as sender: text, with (unread) while bob has not read it.
        /// </summary>
        static IEnumerable<string> Messages() {
            return ((object[])Relations().Single(relation => (string)relation["to"] == "bob")["messages"]).Cast<string>();
        }

        /// <summary>
        /// Waits until the chat list has a peer, then selects the first; in these tests that is
        /// bob, the one friend with messages.
        /// </summary>
        static ConversationHistory OpenChatFromMessages(LauncherForm form) {
            Click(form, "chatToggle");
            ListBox peers = Ui.Find<ListBox>(form, "chatFriendList");
            Ui.Until(() => peers.Items.Count > 0, "the chat list");
            peers.SelectedIndex = 0;
            return Ui.Find<ConversationHistory>(form, "friendChatHistory");
        }

        // Delivers a window message as the keyboard or mouse would (WM_CHAR, WM_CONTEXTMENU).
        static void Deliver(Control control, int message, IntPtr value) {
            // WndProc is protected, hence the reflection; reading control.Handle creates the
            // window handle if it does not exist yet.
            typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { Message.Create(control.Handle, message, value, IntPtr.Zero) });
        }

        // Every request of this process fails while it runs, as when the service can't be reached.
        static void WithoutService(Action body) {
            IWebProxy direct = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://localhost:9");
            try { body(); } finally { WebRequest.DefaultWebProxy = direct; }
        }

        [Fact]
        public void FriendsPanelShowsTheGroupsWithPresenceAndRefreshes() {
            AsAlice(form => {
                // Marks bob online, so his row shows 在线 (online).
                StandIn.Post(StandIn.Accounts + "student", new { student = "bob", online = true });
                Click(form, "friendToggle");
                Control list = Ui.Find<Control>(form, "friendContacts");
                // Expected board: received invitations with carol, then my friends with bob, whose
                // row carries · 1 while he has one unread message.
                Ui.Until(() => Texts(list).SequenceEqual(new[] { "收到的邀请", "卡洛 Carol", "我的好友", "阿博 Bob  · 1", "在线" }), "the board");
                Ui.Get<Timer>(form, "friendBoardTimer").Stop();  // only 刷新 reads the board now
                // bob removes the friendship and alice invites him again, so after 刷新 bob moves to
                // the awaiting-acceptance group without presence or count.
                StandIn.Post(Friend, new { from = "bob", to = "alice", action = "remove" });
                StandIn.Post(Friend, new { from = "alice", to = "bob", action = "request" });
                Click(form, "refreshFriendsButton");
                Ui.Until(() => Texts(list).SequenceEqual(new[] { "收到的邀请", "卡洛 Carol", "等待对方接受", "阿博 Bob" }), "the refreshed board");
            });
        }

        [Fact]
        public void AddFriendFindsByNameAndSendsTheInvitation() {
            AsAlice(form => {
                // carol's invitation is withdrawn first, so alice can send her a fresh one.
                StandIn.Post(Friend, new { from = "carol", to = "alice", action = "cancel" });
                Click(form, "friendToggle");
                // The add button only becomes enabled once the board has loaded.
                Ui.Until(() => Ui.Find<Button>(form, "addFriendButton").Enabled, "the board");
                Click(form, "addFriendButton");
                TextBox query = Ui.Find<TextBox>(form, "friendAccountInput");
                // An unknown name or code gives the "no such student" status.
                query.Text = "NOBODY22";
                Click(form, "findFriendButton");
                Notice(form, "friendStatus", "没有找到这位同学，请核对昵称或好友码。");
                // The lookup also finds a student by nickname.
                query.Text = "卡洛 Carol";
                Click(form, "findFriendButton");
                Notice(form, "friendLookupName", "卡洛 Carol");
                Click(form, "sendFriendInviteButton");
                Notice(form, "friendStatus", "等待对方接受。");
                Assert.Equal("已发送", Ui.Find<Button>(form, "sendFriendInviteButton").Text);
                Assert.Contains(Relations(), relation => (string)relation["from"] == "alice" && (string)relation["to"] == "carol" && (string)relation["state"] == "invited");
            });
        }

        [Fact]
        public void InvitationsAreDeclinedCancelledAcceptedAndFriendsRemoved() {
            AsAlice(form => {
                Click(form, "friendToggle");
                Act(form, "declineFriendButton", "卡洛 Carol");
                Notice(form, "friendListStatus", "已拒绝邀请。");
                StandIn.Post(Friend, new { from = "alice", to = "carol", action = "request" });
                Click(form, "refreshFriendsButton");
                Act(form, "cancelFriendButton", "卡洛 Carol");
                Notice(form, "friendListStatus", "已撤销邀请。");
                StandIn.Post(Friend, new { from = "carol", to = "alice", action = "request" });
                Click(form, "refreshFriendsButton");
                Act(form, "acceptFriendButton", "卡洛 Carol");
                Notice(form, "friendListStatus", "好友已添加。");
                // Removing takes manage mode and then a confirm button on the same row.
                Click(form, "manageFriendListButton");
                Act(form, "removeFriendButton", "卡洛 Carol");
                Act(form, "confirmRemoveFriendButton", "卡洛 Carol");
                Notice(form, "friendListStatus", "已移除好友。");
                Assert.Equal(new[] { "阿博 Bob  · 1" }, form.Controls.Find("friendRowName", true).Select(name => name.Text));
                Assert.Single(Relations());
            });
        }

        [Fact]
        public void CopyMyFriendCodePutsItOnTheClipboard() {
            AsAlice(form => {
                Click(form, "friendToggle");
                Ui.Until(() => Ui.Find<Button>(form, "addFriendButton").Enabled, "the board");
                Click(form, "addFriendButton");
                Click(form, "copyFriendCodeButton");
                Notice(form, "friendStatus", "好友码已复制。");
                Assert.Equal("ALCE2345", Clipboard.GetText());
            });
        }

        [Fact]
        public void BoardRefreshesByItselfAndBacksOffWhileTheServiceFails() {
            AsAlice(form => {
                Button messages = Ui.Find<Button>(form, "chatToggle");
                Ui.Until(() => messages.Text == "消息 1", "the first board");
                StandIn.Post(Chat, new { from = "bob", to = "alice", body = "你在吗？" });
                // No click here: the board's own poll, allowed up to 9 seconds, picks up the new
                // message.
                Ui.Until(() => messages.Text == "消息 2", "the board's own refresh", 9000);
                Timer poll = Ui.Get<Timer>(form, "friendBoardTimer");
                // While requests fail, the poll interval grows from 4000 to 8000 ms; once the
                // service is back it returns to 4000 within 20 seconds.
                WithoutService(() => Ui.Until(() => poll.Interval == 8000, "the poll to back off", 9000));
                Ui.Until(() => poll.Interval == 4000, "the poll once the service is back", 20000);
            });
        }

        [Fact]
        public void ChatOpensFromMessagesAndFromAFriend() {
            AsAlice(form => {
                StandIn.Post(Friend, new { from = "alice", to = "carol", action = "accept" });
                ConversationHistory history = OpenChatFromMessages(form);
                Label recipient = Ui.Find<Label>(form, "friendChatRecipient");
                Ui.Until(() => history.MessageCount == 2, "bob's messages");
                Assert.Equal("阿博 Bob", recipient.Text);
                Click(form, "friendToggle");
                Act(form, "openFriendChatButton", "卡洛 Carol");
                // A friend's chat button opens the message panel addressed to that friend.
                Assert.True(Ui.Find<Control>(form, "messagePanel").Visible);
                Assert.Equal("卡洛 Carol", recipient.Text);
                Ui.Until(() => Ui.Find<Label>(form, "friendChatEmpty").Text == "发条消息打个招呼。", "the empty conversation");
            });
        }

        [Fact]
        public void ConversationReadsEarlierPagesAndGoesBackToTheLatest() {
            AsAlice(form => {
                // Together with bob's two, there are 122 messages, which the test expects to load
                // as three pages.
                for (int i = 1; i <= 120; i++) StandIn.Post(Chat, new { from = "bob", to = "alice", body = "第 " + i + " 条" });
                ConversationHistory history = OpenChatFromMessages(form);
                Button messages = Ui.Find<Button>(form, "chatToggle"), latest = Ui.Find<Button>(form, "latestFriendChatButton");
                // Reading down to the end marks everything read, so the toggle drops its count.
                Ui.Until(() => history.MessageCount == 122 && messages.Text == "消息", "three pages, read at the end");
                // Scrolling back to the top means the next message arrives while the conversation
                // is not at its end.
                history.AutoScrollPosition = Point.Empty;
                StandIn.Post(Chat, new { from = "bob", to = "alice", body = "最新" });
                // A message arriving while reading back stays unread and shows the jump-to-latest
                // button.
                Ui.Until(() => history.MessageCount == 123 && latest.Visible && messages.Text == "消息 1", "the new message, unread while reading back");
                latest.PerformClick();
                // Jumping to the latest reaches the end and marks the new message read.
                Ui.Until(() => history.AtEnd && messages.Text == "消息", "the latest, read");
            });
        }

        [Fact]
        public void SendingSkipsAnEmptyMessageAndKeepsToTheInputLimit() {
            AsAlice(form => {
                ConversationHistory history = OpenChatFromMessages(form);
                TextBox input = Ui.Find<TextBox>(form, "friendChatInput");
                Ui.Until(() => history.MessageCount == 2 && input.Enabled, "the conversation");
                input.Text = "   ";
                // Whitespace alone keeps Send disabled, and the Enter path sends nothing and sets
                // no status.
                Assert.False(Ui.Find<Button>(form, "sendFriendChatButton").Enabled);
                Ui.Call(Ui.Find<FriendChatDrawer>(form, "friendChatDrawer"), "SendAsync");  // what Enter does
                Assert.Equal("", Ui.Find<Label>(form, "friendChatStatus").Text);
                input.Clear();
                foreach (char key in new string('x', 350)) Deliver(input, 0x102, (IntPtr)key);  // typed
                Click(form, "sendFriendChatButton");
                Ui.Until(() => history.MessageCount == 3 && input.TextLength == 0, "the message sent");
                Assert.Equal("alice: " + new string('x', 300) + " (unread)", Messages().Skip(2).Single());
            });
        }

        [Fact]
        public void CopyMessageCopiesTheBubble() {
            AsAlice(form => {
                ConversationHistory history = OpenChatFromMessages(form);
                Ui.Until(() => history.MessageCount == 2, "the conversation");
                // Takes the last bubble, bob's second message, whose text is the one expected on
                // the clipboard.
                Control bubble = history.Controls[0].Controls.OfType<ConversationHistory.MessageBubble>().Last();
                // WM_CONTEXTMENU with the bubble's own handle as its wParam, as a right-click
                // delivers it.
                Deliver(bubble, 0x7B, bubble.Handle);  // right-click
                ToolStripItem copy = bubble.ContextMenuStrip.Items[0];
                Assert.Equal("复制消息", copy.Text);
                copy.PerformClick();
                Assert.Equal("我在河边等你。", Clipboard.GetText());
            });
        }

        [Fact]
        public void NewMessagesCountOnMessagesAndInSettingsAndSoundWhenChosen() {
            AsAlice(form => {
                Button messages = Ui.Find<Button>(form, "chatToggle");
                Label settings = Ui.Find<Label>(form, "settingsUnreadMessages");
                Ui.Until(() => messages.Text == "消息 1", "the first board");
                // The settings page repeats the unread count shown on the 消息 toggle.
                Assert.Equal("消息 · 1 条未读", settings.Text);
                StandIn.Post(Chat, new { from = "bob", to = "alice", body = "一" });
                Ui.Until(() => messages.Text == "消息 2", "the new message");
                // The sound player is absent while the option is off, and present after a message
                // arrives with it on.
                Assert.Null(Ui.Get<SoundPlayer>(form, "messageSoundPlayer"));
                Ui.Find<CheckBox>(form, "newMessageSound").Checked = true;
                StandIn.Post(Chat, new { from = "bob", to = "alice", body = "二" });
                Ui.Until(() => messages.Text == "消息 3", "the next message");
                Assert.Equal("消息 · 3 条未读", settings.Text);
                Assert.NotNull(Ui.Get<SoundPlayer>(form, "messageSoundPlayer"));
            });
        }

        [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11")] static extern IntPtr XInternAtom(IntPtr display, string name, bool existing);
        [DllImport("libX11")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11")] static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, IntPtr[] data, int count);
        [DllImport("libX11")] static extern int XDeleteProperty(IntPtr display, IntPtr window, IntPtr property);

        // Xvfb runs no window manager: play its part, marking the launcher's top-level window minimized, or no longer.
        static void Minimized(Form form, bool minimized) {
            IntPtr display = XOpenDisplay(IntPtr.Zero), root, frame, children;
            int count;
            // The launcher window's parent is treated as its top-level frame, and the state
            // property is set on that frame.
            XQueryTree(display, form.Handle, out root, out frame, out children, out count);
            IntPtr state = XInternAtom(display, "_NET_WM_STATE", false);
            // Format 32 and mode 0 (PropModeReplace) set _NET_WM_STATE to the single hidden atom;
            // deleting the property shows the window again.
            if (minimized) XChangeProperty(display, frame, state, XInternAtom(display, "ATOM", false), 32, 0, new[] { XInternAtom(display, "_NET_WM_STATE_HIDDEN", false) }, 1);
            else XDeleteProperty(display, frame, state);
            XCloseDisplay(display);
        }

        [Fact, Trait("Category", "Offline")]
        public void MinimizingGoesToTheTrayWhoseMenuOpensAndQuitsAndTheSettingsAreSaved() {
            string appData = Ui.FreshAppData();
            Ui.Run(delegate {
                SocialWebPackage.Register();
                using (var form = new LauncherForm(false)) {
                    form.Show();
                    // Both options are set before minimizing; the assertions after quitting check
                    // that they were saved.
                    Ui.Find<CheckBox>(form, "minimizeToTray").Checked = Ui.Find<CheckBox>(form, "newMessageSound").Checked = true;
                    Minimized(form, true);
                    // With minimize-to-tray on, the hidden state hides the window and shows the
                    // tray icon.
                    Ui.Until(() => !form.Visible, "the launcher in the tray");
                    NotifyIcon tray = Ui.Get<NotifyIcon>(form, "notificationTray");
                    ContextMenuStrip menu = Ui.Get<ContextMenuStrip>(form, "notificationTrayMenu");
                    Assert.True(tray.Visible);
                    Assert.Equal(new[] { "打开启动器", "退出启动器" }, menu.Items.Cast<ToolStripItem>().Select(item => item.Text));
                    Minimized(form, false);
                    DateTime restored = DateTime.Now;
                    // Waits half a second after clearing the state, as the wait's label says for
                    // the window manager's news, before using the tray menu.
                    Ui.Until(() => DateTime.Now - restored > TimeSpan.FromMilliseconds(500), "the window manager's news");
                    // The first menu item shows the window and hides the tray icon; the second
                    // quits and disposes the form.
                    menu.Items[0].PerformClick();
                    Assert.True(form.Visible);
                    Assert.False(tray.Visible);
                    menu.Items[1].PerformClick();
                    Ui.Until(() => form.IsDisposed, "the launcher to quit");
                }
            });
            // Preferences are read after the window has gone, so both options were written on
            // quit.
            Preferences saved = LauncherCore.LoadPreferences(appData);
            Assert.True(saved.MinimizeToTray && saved.NewMessageSound);
        }

        /// <summary>
        /// FriendDrawer.Validate takes a board and either returns its rows or throws IOException,
        /// wrapped here in TargetInvocationException.
        /// </summary>
        static readonly MethodInfo Validate = typeof(FriendDrawer).GetMethod("Validate", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// By default a row is a friend whose thread and relation are both Thread and who has no
        /// unread messages.
        /// </summary>
        static FriendContact Row(string account, string state = "friend", string thread = Thread, string relation = Thread, int unread = 0) {
            return new FriendContact { account = account, state = state, thread = thread, relation = relation, unread = unread };
        }

        static FriendBoard Board(params FriendContact[] rows) { return new FriendBoard { contacts = rows }; }

        [Fact, Trait("Category", "Offline")]
        public void MalformedBoardsAreRefused() {
            // Refused boards, each differing in one way: null; null contacts; negative unread; 65
            // rows; a null row; an account with a space; a row with negative unread; bob and BOB;
            // an invitation with a malformed relation; a friend whose relation differs from its
            // thread; an unknown state; an invitation carrying a thread; a thread that is not hex;
            // two friends with the same thread and no relation.
            FriendBoard[] refused = {
                null, Board(null), new FriendBoard { contacts = new FriendContact[0], unread = -1 },
                Board(Enumerable.Range(0, 65).Select(i => Row("s" + i, thread: null, relation: null)).ToArray()),
                Board(new FriendContact[] { null }), Board(Row("b0b b0b")), Board(Row("bob", unread: -1)),
                Board(Row("bob", thread: null, relation: null), Row("BOB", thread: null, relation: null)),
                Board(Row("bob", "incoming", null, "not-a-thread")), Board(Row("bob", relation: Other)),
                Board(Row("bob", "blocked")), Board(Row("bob", "incoming")), Board(Row("bob", thread: "XYZ", relation: null)),
                Board(Row("bob", relation: null), Row("carol", relation: null)),
            };
            foreach (FriendBoard board in refused)
                Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => Validate.Invoke(null, new object[] { board })).InnerException);
            // An accepted board comes back sorted by account, amy before zed, whatever the input
            // order.
            var rows = (FriendContact[])Validate.Invoke(null, new object[] { Board(Row("zed", thread: Other, relation: Other), Row("amy", "incoming", null)) });
            Assert.Equal(new[] { "amy", "zed" }, rows.Select(row => row.account));
        }

        [Fact, Trait("Category", "Offline")]
        public void FriendChangeNoticeNamesTheConfirmedStateOnly() {
            MethodInfo notice = typeof(LauncherForm).GetMethod("FriendChangeNotice", BindingFlags.Static | BindingFlags.NonPublic);
            Func<FriendAction, string, object> text = (action, state) => notice.Invoke(null, new object[] { action, state == null ? null : new FriendChange { state = state } });
            // A request answered with incoming says the other side already invited you; one
            // answered with friend says you are already friends.
            Assert.Equal("对方已发邀请，请接受。", text(FriendAction.Request, "incoming"));
            Assert.Equal("你们已经是好友。", text(FriendAction.Request, "friend"));
            // An accept answered with none, a remove answered with friend, and a decline with no
            // change each throw the "result not confirmed, refresh the list" message.
            foreach (var unconfirmed in new[] { Tuple.Create(FriendAction.Accept, "none"), Tuple.Create(FriendAction.Remove, "friend"), Tuple.Create(FriendAction.Decline, (string)null) })
                Assert.Equal("操作结果未确认，请刷新列表。", Assert.Throws<TargetInvocationException>(() => text(unconfirmed.Item1, unconfirmed.Item2)).InnerException.Message);
        }

        [Fact]
        public void FailedSendRetriesWithItsNonceAndAnExpiredOneGetsANewNonce() {
            AsAlice(form => {
                ConversationHistory history = OpenChatFromMessages(form);
                TextBox input = Ui.Find<TextBox>(form, "friendChatInput");
                Ui.Until(() => history.MessageCount == 2 && input.Enabled, "the conversation");
                FriendChatDrawer drawer = Ui.Find<FriendChatDrawer>(form, "friendChatDrawer");
                // The drawer's active conversation holds the pending message's Nonce.
                object room = Ui.Get<object>(drawer, "active");
                input.Text = "再发一次";
                WithoutService(delegate {
                    Ui.Call(drawer, "SendAsync");
                    string nonce = Ui.Get<string>(room, "Nonce");
                    Ui.Call(drawer, "SendAsync");
                    // A failed send keeps the same nonce for the next try.
                    Assert.Equal(nonce, Ui.Get<string>(room, "Nonce"));
                });
                Ui.Set(room, "Nonce", "000000000001" + new string('a', 20));  // sent first long ago
                Ui.Call(drawer, "SendAsync");
                // The too-old nonce gives the "waited too long, send again" status and nothing is
                // sent.
                Assert.Equal("这条消息等太久没发出，请重新发送。", Ui.Find<Label>(form, "friendChatStatus").Text);
                Ui.Call(drawer, "SendAsync");
                Assert.Equal(0, input.TextLength);
                Assert.Equal(new[] { "alice: 再发一次 (unread)" }, Messages().Skip(2));
            });
        }
    }
}
