/*
 * Shows a friend list beside a single conversation pane, polls the open thread for new messages,
 * marks displayed incoming messages read, and sends messages through an AccountClient on worker
 * threads. Selecting a contact creates a Conversation that holds that thread's state and a
 * cancellation source; leaving it cancels pending requests and may stash the composer text in
 * drafts. Every async path captures the room, session and token before awaiting and checks them
 * with IsCurrent afterwards, so results for a conversation or session that has since changed are
 * dropped. An optional web view can take over display through WebIsShowing, GetWebState,
 * DisplayedThrough and SendFromWebAsync, and is told to re-read state by the WebStateChanged event
 * that UpdateControls raises.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace RalriVo {
  sealed class FriendChatDrawer : TableLayoutPanel {
    /// <summary>
    /// Poll interval while reads succeed; each failed read doubles it up to
    /// RetryPollLimitMilliseconds, so 1000, 2000, 4000, 8000, then it stays at 8000 until a read
    /// succeeds.
    /// </summary>
    const int ActivePollMilliseconds = 1000;
    const int RetryPollLimitMilliseconds = 8000;
    readonly FriendList peers = new FriendList {
      Name = "chatFriendList", Dock = DockStyle.Fill, Margin = Padding.Empty,
      Font = new Font("Microsoft YaHei UI", 10.5f)
    };
    readonly ConversationHistory history = new ConversationHistory {
      Name = "friendChatHistory", Dock = DockStyle.Fill, Margin = Padding.Empty
    };
    readonly ChatTextInput input = new ChatTextInput("输入消息", null) {
      Name = "friendChatInput", MaxLength = 300
    };
    readonly ChromeButton send = SocialChrome.Button(
      "sendFriendChatButton", "发送", ChromeTone.Primary, ChromeGlyph.None);
    readonly ChromeButton latest = SocialChrome.Button(
      "latestFriendChatButton", "回到最新", ChromeTone.Text, ChromeGlyph.None);
    readonly Label status = SocialChrome.Label("", 9.5f, false);
    readonly Label empty = SocialChrome.Label("", 11f, false);
    readonly Label recipient = SocialChrome.Label("", 13f, true);
    readonly ChromeAvatar recipientAvatar = new ChromeAvatar {
      Dock = DockStyle.Fill, Margin = Padding.Empty
    };
    readonly TableLayoutPanel conversation, compose;
    readonly System.Windows.Forms.Timer poll =
      new System.Windows.Forms.Timer { Interval = ActivePollMilliseconds };
    readonly Action<AccountSession> expire;
    readonly Action refreshFriends;
    readonly Func<bool> canAcknowledge;
    readonly ToolTip tips;
    /// <summary>
    /// Composer text of conversations left mid-edit, keyed by thread; ShowBoard prunes entries
    /// whose thread left the board.
    /// </summary>
    readonly Dictionary<string, SavedDraft> drafts =
      new Dictionary<string, SavedDraft>(StringComparer.Ordinal);
    /// <summary>
    /// Last fetched message per thread, used both as list preview text and to order contacts by
    /// latest activity.
    /// </summary>
    readonly Dictionary<string, FriendMessage> recent =
      new Dictionary<string, FriendMessage>(StringComparer.Ordinal);
    AccountSession owner;
    AccountClient client;
    Conversation active;
    FriendContact[] contacts = new FriendContact[0];
    /// <summary>
    /// Set while SetPeers rebuilds the list, so the SelectedIndexChanged handler stays out of it
    /// and SetPeers alone picks the conversation.
    /// </summary>
    bool updating;
    /// <summary>
    /// When set, the web view is the display: visibility and read position come from it instead of
    /// this control.
    /// </summary>
    internal Func<bool> WebIsShowing;
    internal event Action WebStateChanged;

    /// <summary>
    /// State of the one open thread. After is the highest message id fetched and is passed to the
    /// next read; Unread holds incoming ids still to acknowledge; Draft and Nonce describe a send
    /// attempt that has not been confirmed.
    /// </summary>
    sealed class Conversation {
      internal FriendContact Contact;
      internal long WebReadThrough;
      internal bool FirstWebReadComplete;
      internal long After;
      internal bool Loading, Sending, RefreshAfterSend;
      internal string Draft, Nonce;
      internal readonly CancellationTokenSource Lifetime =
        new CancellationTokenSource();
      internal readonly HashSet<long> Unread = new HashSet<long>();
      internal readonly List<object> WebMessages = new List<object>();
      internal Conversation(FriendContact contact) { Contact = contact; }
    }
    /// <summary>
    /// Snapshot of a left conversation: composer text, the pending attempt's body and nonce, and
    /// status text only when an attempt was pending.
    /// </summary>
    sealed class SavedDraft {
      internal string Text, Attempt, Nonce, Status;
    }

    internal FriendChatDrawer(
      Action<AccountSession> expire, Action refreshFriends, Action addFriend,
      ToolTip tips, Func<bool> canAcknowledge = null) {
      this.expire = expire;
      this.refreshFriends = refreshFriends;
      // Without a predicate, unread messages are always allowed to be acknowledged.
      this.canAcknowledge = canAcknowledge ?? (() => true);
      this.tips = tips;
      Name = "friendChatDrawer";
      Dock = DockStyle.Fill;
      Margin = Padding.Empty;
      ColumnCount = 2;
      RowCount = 1;
      ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 202));
      ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      RowStyles.Add(new RowStyle(SizeType.Percent, 100));

      TableLayoutPanel group = SocialChrome.Grid(new[] { -1 }, new[] { 46, -1, 40 });
      group.Margin = new Padding(0, 0, 13, 0);
      group.Controls.Add(SocialChrome.Label("消息", 15f, true), 0, 0);
      peers.AccessibleName = "聊天列表";
      peers.PreviewText = contact => {
        FriendMessage message;
        return recent.TryGetValue(contact.thread, out message) ? message.body : "";
      };
      peers.SelectedIndexChanged += (_, _) => {
        if (!updating) ChangeConversation(peers.SelectedItem as FriendContact, true);
      };
      group.Controls.Add(peers, 0, 1);
      ChromeButton manage = SocialChrome.Button("manageFriendsButton", "添加好友",
        ChromeTone.Text, ChromeGlyph.PlayerAdd);
      manage.Click += (_, _) => addFriend();
      group.Controls.Add(manage, 0, 2);
      Controls.Add(group, 0, 0);

      ChromePanel pane = new ChromePanel(
        LauncherChrome.Inset, LauncherChrome.Rule, 8) {
        Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(13, 5, 13, 9)
      };
      // Rows are header, transcript, the jump-to-latest button, status and composer; rows 2 to 4
      // start at zero height and UpdateControls sizes them.
      conversation = SocialChrome.Grid(
        new[] { -1 },
        new[] { 55, -1, 0, 0, 47 });
      TableLayoutPanel header = SocialChrome.Grid(new[] { 47, -1 }, new[] { -1 });
      recipient.Name = "friendChatRecipient";
      header.Controls.Add(recipientAvatar, 0, 0);
      recipient.Margin = new Padding(5, 0, 0, 0);
      header.Controls.Add(recipient, 1, 0);
      conversation.Controls.Add(header, 0, 0);
      Panel transcript = new Panel {
        Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.Transparent
      };
      history.AccessibleName = "聊天记录";
      transcript.Controls.Add(history);
      empty.Name = "friendChatEmpty";
      empty.TextAlign = ContentAlignment.MiddleCenter;
      empty.AutoEllipsis = false;
      transcript.Controls.Add(empty);
      conversation.Controls.Add(transcript, 0, 1);
      // Moving to the end makes ReadThrough return long.MaxValue in native mode, so the refresh
      // can acknowledge every unread message.
      latest.Click += (_, _) => {
        history.MoveToEnd();
        UpdateControls();
        RefreshCurrent();
      };
      history.PositionChanged += (_, _) => UpdateControls();
      conversation.Controls.Add(latest, 0, 2);
      status.Name = "friendChatStatus";
      conversation.Controls.Add(status, 0, 3);
      compose = SocialChrome.Grid(new[] { -1, 90 }, new[] { -1 });
      input.TextChanged += (_, _) => UpdateControls();
      input.KeyDown += async (sender, e) => {
        // Only a plain Enter sends, and not while an input method is still composing; suppressing
        // the key press keeps it out of the text box.
        if (e.KeyCode != Keys.Return || e.Modifiers != Keys.None || input.Composing) {
          return;
        }
        e.SuppressKeyPress = true;
        await SendAsync();
      };
      compose.Controls.Add(SocialChrome.Field(input, new Padding(0, 4, 8, 4)), 0, 0);
      send.Margin = new Padding(0, 4, 0, 4);
      send.Click += async (_, _) => {
        await SendAsync();
      };
      compose.Controls.Add(send, 1, 0);
      conversation.Controls.Add(compose, 0, 4);
      pane.Controls.Add(conversation);
      Controls.Add(pane, 1, 0);

      // Overlapping ticks are harmless because RefreshAsync returns at once while room.Loading is
      // set.
      poll.Tick += async (_, _) => { await RefreshAsync(); };
      VisibleChanged += (_, _) => UpdatePolling();
      EnabledChanged += (_, _) => UpdatePolling();
      Disposed += (_, _) => {
        poll.Dispose();
        // Cancels in-flight requests of the open conversation without saving its draft.
        EndConversation(false);
      };
      UpdateControls();
    }

    internal void SetIdentity(AccountSession account, AccountClient api) {
      // The same session and client is a no-op; any change wipes all per-account state.
      if (owner == account && client == api) return;
      owner = account;
      client = api;
      ClearContacts(null);
    }

    /// <summary>
    /// A null message leaves the status empty, since Notice maps null to an empty string.
    /// </summary>
    internal void ClearContacts(string message) {
      EndConversation(false);
      drafts.Clear();
      recent.Clear();
      contacts = new FriendContact[0];
      SetPeers(null, false);
      ResetTranscript();
      Notice(message);
      UpdatePolling();
    }

    internal void ShowBoard(FriendBoard board) {
      if (owner == null) return;
      // Keeps accepted friends with valid thread ids, ordered unread first, then by the creation
      // time of the cached last message, then by name ignoring case; a contact with no cached
      // message sorts as time 0, after any that have one.
      FriendContact[] ordered = board.contacts.Where(row => row.state == "friend" &&
        AccountClient.IsFriendThread(row.thread)).OrderByDescending(row => row.unread > 0)
        .ThenByDescending(row => recent.ContainsKey(row.thread) ? recent[row.thread].created : 0)
        .ThenBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
      // The list is rebuilt only when count, order, names, unread counts or avatar colours differ
      // pairwise, so an unchanged board leaves items and selection alone.
      bool presentationChanged = contacts.Length != ordered.Length || contacts.Zip(ordered,
        (previous, next) => previous.thread == next.thread &&
          previous.DisplayName == next.DisplayName && previous.unread == next.unread &&
          previous.site_profile?.avatar_rgb == next.site_profile?.avatar_rgb).Any(equal => !equal);
      HashSet<string> current = new HashSet<string>(
        ordered.Select(row => row.thread), StringComparer.Ordinal);
      foreach (string key in drafts.Keys.Where(key => !current.Contains(key)).ToArray()) {
        drafts.Remove(key);
      }
      foreach (string key in recent.Keys.Where(key => !current.Contains(key)).ToArray()) {
        recent.Remove(key);
      }
      contacts = ordered;
      if (presentationChanged) {
        // The active thread is re-selected if still listed; if it vanished the selection becomes
        // -1 and the conversation ends without saving a draft.
        SetPeers(active == null ? null : active.Contact.thread, false);
      }
      UpdateControls();
    }

    internal bool TryOpen(string thread) {
      // Leaving a conversation mid-send is refused; opening the thread already sending is allowed.
      if (active != null && active.Sending && active.Contact.thread != thread) {
        return false;
      }
      int index = Array.FindIndex(contacts, row => row.thread == thread);
      if (index < 0) return false;
      // Setting the index raises SelectedIndexChanged, which switches conversation and remembers
      // the previous draft.
      peers.SelectedIndex = index;
      return true;
    }

    internal void FocusComposer() {
      // In web mode the native composer is not the visible input, so focus is left alone.
      if (WebIsShowing != null) return;
      if (CanRead() && input.Enabled) input.Focus();
    }

    internal void ChangeWebVisibility(Func<bool> visibility) {
      if (WebIsShowing == visibility) return;
      WebIsShowing = visibility;
      // Forces the new display to report its position again before anything more is marked read.
      if (active != null) active.WebReadThrough = 0;
      UpdatePolling();
    }

    /// <summary>
    /// loadingInitial is true only until the first page of this conversation returns; messages is
    /// the room's live list, not a copy.
    /// </summary>
    internal object GetWebState() {
      Conversation room = active;
      SiteProfile profile = room?.Contact.VerifiedProfile;
      return new {
        thread = room?.Contact.thread,
        peer = room == null ? "" : room.Contact.DisplayName,
        avatarRgb = profile?.avatar_rgb,
        loadingInitial = room != null && room.Loading && !room.FirstWebReadComplete,
        sending = room != null && room.Sending,
        notice = status.Text,
        messages = room == null ? (object)new object[0] : room.WebMessages
      };
    }

    internal void DisplayedThrough(string thread, string lastId) {
      Conversation room = active;
      if (room == null || room.Contact.thread != thread || WebIsShowing == null ||
        !WebIsShowing()) return;
      long parsed;
      // NumberStyles.None rejects signs and whitespace; unparseable or out-of-range ids fall back
      // to 0, meaning nothing read. With After at 120, an id of 125 becomes 0.
      if (!long.TryParse(lastId, NumberStyles.None,
        CultureInfo.InvariantCulture, out parsed) || parsed < 0 || parsed > room.After) {
        parsed = 0;
      }
      if (room.WebReadThrough == parsed) return;
      room.WebReadThrough = parsed;
      // A refresh is worth running only when some unread id is now covered, since only those get
      // acknowledged.
      if (!room.Loading && parsed > 0 && room.Unread.Any(id => id <= parsed)) {
        RefreshCurrent();
      }
    }

    internal async System.Threading.Tasks.Task<bool> SendFromWebAsync(
      string thread, string text) {
      Conversation room = active;
      // Mirrors the composer rules: at most 300 characters as MaxLength allows, and no control
      // characters, line or paragraph separators or section signs.
      if (room == null || room.Contact.thread != thread || room.Sending ||
        !CanRead() || string.IsNullOrWhiteSpace(text) || text.Length > 300 ||
        text.Any(ch => char.IsControl(ch) || ch == '\u2028' || ch == '\u2029' ||
          ch == '\u00a7')) return false;
      input.Text = text;
      await SendAsync();
      // Success means the send cleared both Draft and the input while this room stayed open.
      return active == room && room.Draft == null && input.TextLength == 0;
    }

    void SetPeers(string selection, bool rememberDraft) {
      updating = true;
      peers.BeginUpdate();
      try {
        peers.Items.Clear();
        peers.Items.AddRange(contacts);
        peers.SelectedIndex = Array.FindIndex(contacts,
          row => row.thread == selection);
      } finally {
        peers.EndUpdate();
        updating = false;
      }
      ChangeConversation(peers.SelectedItem as FriendContact, rememberDraft);
    }

    /// <summary>
    /// For the same thread only the contact object is swapped, since name, unread count or avatar
    /// may have changed, and the transcript is kept.
    /// </summary>
    void ChangeConversation(FriendContact contact, bool rememberDraft) {
      if (active != null && contact != null && active.Contact.thread == contact.thread) {
        active.Contact = contact;
        UpdateHeading();
        return;
      }
      if (active == null && contact == null) return;
      EndConversation(rememberDraft);
      active = contact == null ? null : new Conversation(contact);
      ResetTranscript();
      SavedDraft draft;
      // A saved draft is restored once and removed; restoring Draft and Nonce lets a resend of
      // unchanged text reuse the earlier attempt's nonce.
      if (active != null && drafts.TryGetValue(contact.thread, out draft)) {
        input.Text = draft.Text;
        active.Draft = draft.Attempt;
        active.Nonce = draft.Nonce;
        Notice(draft.Status);
        drafts.Remove(contact.thread);
      } else {
        Notice("");
      }
      UpdatePolling();
    }

    void ResetTranscript() {
      history.Clear();
      input.Clear();
      UpdateHeading();
    }

    void UpdateHeading() {
      string peer = active == null ? "" : active.Contact.DisplayName;
      recipient.Text = peer;
      recipientAvatar.Visible = active != null;
      SiteProfile profile = active == null ? null : active.Contact.VerifiedProfile;
      // Taking the first text element of the trimmed name keeps a surrogate pair or combining
      // sequence whole in the avatar.
      recipientAvatar.SetIdentity(peer.Length == 0 ? ""
        : StringInfo.GetNextTextElement(peer.Trim()), active != null,
        profile == null ? null : profile.avatar_rgb);
      tips.SetToolTip(recipient, peer);
    }

    void EndConversation(bool rememberDraft) {
      Conversation room = active;
      active = null;
      if (room == null) return;
      // Nothing is saved while sending or for blank text, and the status is kept only when an
      // attempt was pending.
      if (rememberDraft && !room.Sending && !string.IsNullOrWhiteSpace(input.Text)) {
        drafts[room.Contact.thread] = new SavedDraft {
          Text = input.Text, Attempt = room.Draft, Nonce = room.Nonce,
          Status = room.Draft == null ? "" : status.Text
        };
      }
      // Cancelling aborts requests started for this room; their continuations then fail IsCurrent
      // because active no longer points here.
      room.Lifetime.Cancel();
      room.Lifetime.Dispose();
    }

    void UpdatePolling() {
      if (IsDisposed || Disposing) return;
      bool read = HasVisibleConversation() &&
        active != null && owner != null && client != null;
      // The interval is reset only when polling switches on, so a backed-off interval is kept
      // across repeated calls while running.
      if (read && !poll.Enabled) poll.Interval = ActivePollMilliseconds;
      poll.Enabled = read;
      UpdateControls();
      if (read) RefreshCurrent();
    }

    /// <summary>
    /// Lets event handlers start a refresh without awaiting it.
    /// </summary>
    async void RefreshCurrent() { await RefreshAsync(); }

    bool HasVisibleConversation() {
      if (WebIsShowing != null) return WebIsShowing();
      return Visible && Enabled;
    }

    internal string VisibleThread {
      get { return active == null || !CanRead() ? null : active.Contact.thread; }
    }

    /// <summary>
    /// A minimized window counts as unreadable, so no fetch or acknowledgement happens then.
    /// </summary>
    bool CanRead() {
      Form form = FindForm();
      return HasVisibleConversation() && form != null &&
        form.WindowState != FormWindowState.Minimized;
    }

    long ReadThrough(Conversation room) {
      if (WebIsShowing != null) return room.WebReadThrough;
      // Native mode is all or nothing: at the end every message counts as shown, otherwise none
      // does.
      return history.AtEnd ? long.MaxValue : 0;
    }

    /// <summary>
    /// A token change on the same session object also makes earlier results stale.
    /// </summary>
    bool IsCurrent(Conversation room, AccountSession account, string token) {
      return !IsDisposed && !Disposing && active == room && owner == account &&
        account.token == token;
    }

    void Notice(string text) {
      status.Text = text ?? "";
      tips.SetToolTip(status, status.Text);
      UpdateControls();
    }

    /// <summary>
    /// Derives all enablement, visibility and row heights from current state and notifies the web
    /// view on every call.
    /// </summary>
    void UpdateControls() {
      if (IsDisposed || Disposing || compose == null) return;
      bool selected = active != null;
      bool canCompose = selected && client != null && !active.Sending;
      peers.Enabled = contacts.Length > 0 && (!selected || !active.Sending);
      compose.Visible = selected;
      input.Enabled = canCompose;
      send.Enabled = canCompose && !string.IsNullOrWhiteSpace(input.Text);
      conversation.RowStyles[4].Height = selected ? 47 : 0;
      history.Visible = selected && history.MessageCount > 0;
      empty.Visible = !history.Visible;
      empty.Text = !selected
        ? (owner == null ? "登录后可以和好友聊天。"
        : contacts.Length == 0 ? "添加好友后就能聊天。" : "选一位好友开始聊天。")
        : active.Loading ? "正在读取消息…" : "发条消息打个招呼。";
      latest.Visible = selected && history.MessageCount > 0 && !history.AtEnd;
      conversation.RowStyles[2].Height = latest.Visible ? 31 : 0;
      bool showStatus = status.Text.Length != 0;
      conversation.RowStyles[3].Height = showStatus ? 31 : 0;
      if (WebStateChanged != null) WebStateChanged();
    }

    /// <summary>
    /// Reads up to 8 pages after room.After, appending each to the transcript and web list, then
    /// acknowledges unread ids up to the shown position in batches.
    /// </summary>
    internal async System.Threading.Tasks.Task RefreshAsync() {
      Conversation room = active;
      AccountSession account = owner;
      if (room == null || account == null || client == null || room.Loading || !CanRead()) return;
      string token = account.token;
      string thread = room.Contact.thread;
      CancellationToken cancellation = room.Lifetime.Token;
      AccountClient api = client;
      room.Loading = true;
      // A send that finishes during this refresh sets the flag again, and the finally block then
      // starts another refresh.
      room.RefreshAfterSend = false;
      UpdateControls();
      try {
        for (int page = 0; page < 8; page++) {
          long after = room.After;
          // The request runs on the thread pool; the await resumes on the UI thread, where
          // controls are touched.
          FriendChatPage result = await System.Threading.Tasks.Task.Run(
            () => api.ReadFriendChat(thread, after, token, cancellation));
          if (!IsCurrent(room, account, token) || !CanRead()) break;
          room.FirstWebReadComplete = true;
          if (result.items.Length > 0) {
            empty.Visible = false;
            history.Visible = true;
            history.Append(room.Contact.DisplayName, result.items);
            room.WebMessages.AddRange(result.items.Select(row => new {
              id = row.id.ToString(CultureInfo.InvariantCulture),
              body = row.body,
              incoming = row.incoming,
              created = row.created
            }));
            recent[thread] = result.items[result.items.Length - 1];
            peers.Invalidate();
          }
          foreach (FriendMessage message in result.items) {
            // After ends at the id of the last item in the page and becomes the cursor for the
            // next page.
            room.After = message.id;
            if (message.incoming && !message.read) room.Unread.Add(message.id);
          }
          if (!result.more) break;
        }
        bool changedCount = false;
        // Each pass acknowledges up to 32 unread ids at or below the shown position; 70 shown
        // unread ids go in batches of 32, 32 and 6. It stops when none qualify or acknowledgement
        // is disallowed.
        while (room.Unread.Count > 0 && CanRead() && canAcknowledge()) {
          long shown = ReadThrough(room);
          long[] ids = room.Unread.Where(id => id <= shown).Take(32).ToArray();
          if (ids.Length == 0) break;
          await System.Threading.Tasks.Task.Run(() =>
            api.MarkFriendChatRead(thread, ids, token, cancellation));
          if (!IsCurrent(room, account, token)) break;
          room.Unread.ExceptWith(ids);
          changedCount = true;
        }
        // Lets the friend list reload so unread counts update.
        if (changedCount) refreshFriends();
        if (IsCurrent(room, account, token)) {
          if (poll.Interval != ActivePollMilliseconds) poll.Interval = ActivePollMilliseconds;
          // The status is cleared only when no send is running, pending or waiting to be followed
          // by a refresh.
          if (!room.Sending && room.Draft == null && !room.RefreshAfterSend) Notice("");
        }
      } catch (SessionExpiredException) {
        if (IsCurrent(room, account, token)) expire(account);
      } catch (FriendStateChangedException) {
        if (IsCurrent(room, account, token)) Retire();
      } catch (Exception) {
        if (!IsCurrent(room, account, token)) return;
        // Backs off polling after a failed read, capped at RetryPollLimitMilliseconds.
        poll.Interval = Math.Min(poll.Interval * 2, RetryPollLimitMilliseconds);
        if (!room.Sending && room.Draft == null) Notice("消息暂时没刷新，稍后会重试。");
      } finally {
        room.Loading = false;
        if (IsCurrent(room, account, token)) {
          UpdateControls();
          // A send completed while this refresh ran, so its message is fetched by a fresh refresh.
          if (room.RefreshAfterSend && CanRead()) RefreshCurrent();
        }
      }
    }

    void Retire() {
      string thread = active.Contact.thread;
      // Removes the active thread from contacts; SetPeers with no selection then ends the
      // conversation without saving a draft.
      contacts = contacts.Where(contact => contact.thread != thread).ToArray();
      drafts.Remove(thread);
      recent.Remove(thread);
      SetPeers(null, false);
      Notice("好友关系有变化，请刷新好友列表。");
    }

    async System.Threading.Tasks.Task SendAsync() {
      Conversation room = active;
      AccountSession account = owner;
      AccountClient api = client;
      string body = input.Text.Trim();
      if (room == null || account == null || api == null || room.Sending ||
        body.Length == 0 || !CanRead()) return;
      // An unchanged trimmed body keeps the earlier nonce; otherwise a new one is built from 12
      // hex digits of Unix seconds plus 20 hex digits of a new GUID, 32 characters.
      if (room.Nonce == null || room.Draft != body) {
        room.Nonce = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString("x12") +
          Guid.NewGuid().ToString("N").Substring(0, 20);
      }
      room.Draft = body;
      string nonce = room.Nonce;
      string token = account.token;
      string thread = room.Contact.thread;
      CancellationToken cancellation = room.Lifetime.Token;
      room.Sending = true;
      Notice("正在发送…");
      try {
        await System.Threading.Tasks.Task.Run(() => api.SendFriendChat(thread, body, nonce, token, cancellation));
        if (!IsCurrent(room, account, token)) return;
        input.Clear();
        // Only success clears the pending attempt; failures keep Draft so a retry of the same text
        // sends the same nonce.
        room.Draft = room.Nonce = null;
        history.MoveToEnd();
        Notice("已发送。");
      } catch (SessionExpiredException) {
        if (IsCurrent(room, account, token)) expire(account);
      } catch (FriendStateChangedException) {
        if (IsCurrent(room, account, token)) Retire();
      } catch (FriendChatRetryExpiredException error) {
        if (IsCurrent(room, account, token)) {
          // Dropping the nonce makes the next attempt build a new one even for unchanged text.
          room.Nonce = null;
          Notice(error.Message);
        }
      } catch (System.IO.IOException error) {
        // Messages from this exception type are shown as they are; any other failure leaves the
        // outcome unknown and invites a retry.
        if (IsCurrent(room, account, token)) Notice(error.Message);
      } catch (Exception) {
        if (IsCurrent(room, account, token)) Notice("发送结果还没收到，可以重试。");
      } finally {
        room.Sending = false;
        if (IsCurrent(room, account, token)) {
          UpdateControls();
          FocusComposer();
        }
      }
      // After a successful send, a refresh fetches the sent message; if one is already running it
      // is flagged to run again when it ends.
      if (IsCurrent(room, account, token) && room.Draft == null) {
        if (room.Loading) room.RefreshAfterSend = true;
        else await RefreshAsync();
      }
    }
  }
}
