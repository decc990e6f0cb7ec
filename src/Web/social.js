// 鼓捣启动器的游戏库、好友和消息页面。由 SocialWebView 在 WebView2 里加载：
// 收到 LauncherForm.PostSocialState 的 "state" 就整页按它重画，发出的动作由
// LauncherForm.Social.cs OnSocialMessage 和 LauncherForm.Library.cs HandleLibraryCommandAsync 处理。
(function () {
  "use strict";
  var webview = window.chrome.webview;
  var $ = function (id) { return document.getElementById(id); };
  var state = null;          // 最近一次 "state"
  var removing = null;       // 等待确认移除的好友 key
  var pendingSend = null;    // {key, value}：已发出、还没收到 send-result
  var localNotice = "";
  var readContext = "", readSent = "";
  var drawn = {};            // 列表上次画出的内容，不变就不重建（保留滚动位置）

  function post(action, value, key) {
    var message = { action: action };
    if (key !== undefined) message.key = String(key);
    if (value !== undefined) message.value = String(value);
    if ((message.value || "").length > 512 || (message.key || "").length > 90) return;
    webview.postMessage(message);
  }

  function el(tag, className, text) {
    var node = document.createElement(tag);
    if (className) node.className = className;
    if (text !== undefined) node.textContent = text;
    return node;
  }

  function button(text, className, enabled, onClick) {
    var node = el("button", className, text);
    node.type = "button";
    node.disabled = !enabled;
    node.addEventListener("click", function () { if (!node.disabled) onClick(); });
    return node;
  }

  function show(node, visible) { node.hidden = !visible; }

  function firstChar(name) { return Array.from((name || "").trim())[0] || ""; }

  // avatar_rgb：空，或 600 个小写十六进制字符 = 10×10 RGB 像素头像；否则显示首字。
  function fillAvatar(holder, rgb, name) {
    holder.textContent = "";
    if (typeof rgb === "string" && /^[0-9a-f]{600}$/.test(rgb)) {
      var canvas = el("canvas");
      canvas.width = canvas.height = 10;
      var context = canvas.getContext("2d");
      var image = context.createImageData(10, 10);
      for (var i = 0; i < 100; i++) {
        image.data[i * 4] = parseInt(rgb.substr(i * 6, 2), 16);
        image.data[i * 4 + 1] = parseInt(rgb.substr(i * 6 + 2, 2), 16);
        image.data[i * 4 + 2] = parseInt(rgb.substr(i * 6 + 4, 2), 16);
        image.data[i * 4 + 3] = 255;
      }
      context.putImageData(image, 0, 0);
      holder.appendChild(canvas);
    } else {
      holder.textContent = firstChar(name);
    }
    show(holder, !!holder.firstChild);
  }

  function avatar(rgb, name) { var holder = el("span", "avatar"); fillAvatar(holder, rgb, name); return holder; }

  function isThread(value) { return typeof value === "string" && /^[0-9a-f]{24}$/.test(value); }

  // 与 SiteProfile.IsSafeName 相同：非空白，至多 80 个字符，没有控制、分隔和双向嵌入字符。
  function isSafeName(value) {
    var chars = Array.from(value);
    return value.trim().length > 0 && chars.length <= 80 &&
      !/[\u0000-\u001f\u007f-\u009f\u2028\u2029\u202a-\u202e\u2066-\u2069]/.test(value);
  }

  // 与 FriendChatDrawer.SendFromWebAsync 相同：不超过 300 个字符，没有控制字符、行/段分隔符和 §。
  function canSendText(value) {
    return value.trim().length > 0 && value.length <= 300 &&
      !/[\u0000-\u001f\u007f-\u009f\u2028\u2029\u00a7]/.test(value);
  }

  function stamp(created) {
    var date = new Date(Math.floor(created) * 1000), now = new Date();
    var two = function (n) { return (n < 10 ? "0" : "") + n; };
    var time = two(date.getHours()) + ":" + two(date.getMinutes());
    return date.toDateString() === now.toDateString() ? time : two(date.getMonth() + 1) + "-" + two(date.getDate()) + " " + time;
  }

  function changed(name, value) {
    var text = JSON.stringify(value);
    if (drawn[name] === text) return false;
    drawn[name] = text;
    return true;
  }

  // ---- 顶栏和游戏库 ----
  function renderLibrary(s) {
    var lib = s.library || {};
    var enabled = s.enabled && !lib.busy;
    $("server").textContent = lib.server || "";
    $("refresh-library").disabled = !s.enabled;
    $("check-updates").textContent = lib.updateText || "检查更新";
    $("check-updates").disabled = !lib.updateEnabled;
    fillAvatar($("account-avatar"), lib.signedIn ? lib.avatarRgb : null, lib.initial);
    $("nickname").textContent = lib.signedIn ? lib.nickname || "" : "";
    $("avatar-status").textContent = lib.avatarStatus || "";
    $("account").textContent = lib.accountText || "登录";
    $("account").disabled = !lib.accountEnabled;

    var games = lib.games || [];
    if (changed("games", [games, enabled])) {
      var list = $("games");
      list.textContent = "";
      games.forEach(function (game) {
        var tile = button("", "tile" + (game.selected ? " selected" : ""), enabled && !game.selected, function () { post("choose-game", game.id); });
        tile.appendChild(el("strong", "", game.name));
        tile.appendChild(el("small", "muted", game.kind));
        list.appendChild(tile);
      });
    }
    var selected = games.filter(function (game) { return game.id === lib.selectedGame; })[0] || {};
    $("game-name").textContent = selected.name || "";
    $("game-kind").textContent = selected.kind || "";
    $("installation").textContent = lib.installation || "";
    $("choose-directory").textContent = lib.directoryText || "";
    $("choose-directory").disabled = !lib.directoryEnabled;
    $("gameplay-version").textContent = lib.gameplayVersion || "";
    show($("game-settings"), !!lib.showsWebsiteLinks);
    $("game-settings").disabled = !lib.settingsEnabled;

    var roles = lib.roles || [], select = $("roles");
    show($("roles-row"), !!lib.showsRoles);
    if (changed("roles", roles)) {
      select.textContent = "";
      roles.forEach(function (name, index) { var option = el("option", "", name); option.value = String(index); select.appendChild(option); });
    }
    select.selectedIndex = lib.roleIndex >= 0 && lib.roleIndex < roles.length ? lib.roleIndex : -1;
    select.disabled = !lib.rolesEnabled || roles.length === 0;

    $("play-game").textContent = lib.primaryText || "";
    $("play-game").disabled = !lib.primaryEnabled;
    $("time").textContent = lib.time || "";
    $("exchange-hint").textContent = lib.exchangeHint || "";
    show($("exchange"), !!lib.showsWebsiteLinks);
    Array.prototype.forEach.call($("exchange").querySelectorAll("button"), function (node, index) {
      node.disabled = !(lib.buyEnabled && lib.buyEnabled[index]);
    });
    show($("website"), !!lib.showsWebsiteLinks);
    $("open-quiz").textContent = lib.quizText || "答题赚积分";
    $("open-quiz").disabled = !lib.quizEnabled;
    $("open-study").textContent = lib.studyText || "去学习";
    $("open-study").disabled = !lib.studyEnabled;
    $("open-points-shop").disabled = !lib.pointsShopEnabled;
    $("status").textContent = lib.status || "";
    show($("progress-row"), !!lib.busy || !!lib.transfer);
    if (lib.progress >= 0) $("progress").value = lib.progress; else $("progress").removeAttribute("value");
    $("transfer").textContent = lib.transfer || "";
  }

  // ---- 好友 ----
  function renderFriends(s) {
    var ready = s.signedIn && s.enabled && !s.busy;
    show($("signin"), !s.signedIn);
    show($("friends-body"), !!s.signedIn);
    $("login").disabled = !s.enabled;
    show($("code-hint"), !s.hasFriendCode);
    show($("copy"), !!s.hasFriendCode);
    $("copy").disabled = !ready;
    $("query").disabled = $("find").disabled = !(ready && s.hasFriendCode);
    var match = s.match;
    show($("match"), !!match);
    if (match) {
      fillAvatar($("match-avatar"), null, match.name);
      $("match-name").textContent = match.name;
      var outcome = match.outcome;
      $("invite").textContent = outcome === "outgoing" ? "已发送" : outcome === "friend" ? "已添加" : outcome === "incoming" ? "有邀请" : "发邀请";
      $("invite").disabled = !ready || outcome != null;
    }
    var contacts = s.contacts || [];
    if (!contacts.some(function (c) { return c.key === removing && c.state === "friend"; })) removing = null;
    if (!changed("contacts", [contacts, ready, s.enabled, removing])) return;
    var list = $("contacts");
    list.textContent = "";
    [["incoming", "收到的邀请"], ["outgoing", "等待对方接受"], ["friend", "我的好友"]].forEach(function (group) {
      var rows = contacts.filter(function (c) { return c.state === group[0]; });
      if (rows.length === 0) return;
      list.appendChild(el("h4", "", group[1]));
      rows.forEach(function (c) {
        var row = el("div", "card row contact");
        row.appendChild(avatar(c.avatar, c.name));
        var text = el("span", "grow name");
        text.appendChild(el("strong", "", c.name));
        if (c.unread > 0) text.appendChild(el("span", "badge", c.unread > 99 ? "99+" : String(c.unread)));
        if (c.online === true || c.online === false) text.appendChild(el("small", c.online ? "online" : "muted", c.online ? "在线" : "离线"));
        row.appendChild(text);
        var act = function (action) { return function () { post(action, c.key); }; };
        if (c.state === "incoming") {
          row.appendChild(button("拒绝", "quiet", ready, act("decline")));
          row.appendChild(button("接受", "primary", ready, act("accept")));
        } else if (c.state === "outgoing") {
          row.appendChild(button("撤回", "quiet", ready, act("cancel")));
        } else if (removing === c.key) {
          row.appendChild(button("取消", "quiet", true, function () { removing = null; render(); }));
          row.appendChild(button("确认移除", "danger", ready, function () { removing = null; post("remove", c.key); render(); }));
        } else {
          if (isThread(c.thread)) row.appendChild(button("聊天", "quiet", s.enabled, function () { post("chat", c.thread); }));
          row.appendChild(button("移除", "link", ready, function () { removing = c.key; render(); }));
        }
        list.appendChild(row);
      });
    });
    if (contacts.length === 0 && !s.busy) list.appendChild(el("p", "muted empty", "还没有好友。查找对方的昵称或好友码，发邀请吧。"));
  }

  // ---- 消息 ----
  function renderMessages(s) {
    var chat = s.chat || {}, messages = chat.messages || [];
    var friends = (s.contacts || []).filter(function (c) { return c.state === "friend" && isThread(c.thread); });
    var canSwitch = s.enabled && !chat.sending && !pendingSend;
    if (changed("threads", [friends, chat.thread, canSwitch])) {
      var list = $("threads");
      list.textContent = "";
      friends.forEach(function (c) {
        var row = button("", "thread row" + (c.thread === chat.thread ? " selected" : ""), canSwitch && c.thread !== chat.thread, function () { post("chat", c.thread); });
        row.appendChild(avatar(c.avatar, c.name));
        row.appendChild(el("span", "grow name", c.name));
        if (c.unread > 0) row.appendChild(el("span", "badge", c.unread > 99 ? "99+" : String(c.unread)));
        list.appendChild(row);
      });
    }
    $("add-friend").disabled = !s.enabled;

    var open = isThread(chat.thread);
    fillAvatar($("peer-avatar"), open ? chat.avatarRgb : null, open ? chat.peer : "");
    $("peer").textContent = open ? chat.peer || "" : "";
    var transcript = $("transcript");
    var atEnd = transcript.scrollHeight - transcript.scrollTop - transcript.clientHeight < 4;
    show(transcript, open && messages.length > 0);
    if (changed("transcript", [chat.thread, messages])) {
      var sameThread = drawn.transcriptThread === chat.thread;
      drawn.transcriptThread = chat.thread;
      transcript.textContent = "";
      messages.forEach(function (m) {
        var bubble = el("div", "bubble " + (m.incoming ? "in" : "out"));
        bubble.dataset.id = m.id;
        bubble.appendChild(el("div", "body", m.body));
        bubble.appendChild(el("small", "muted", stamp(m.created)));
        transcript.appendChild(bubble);
      });
      if (!sameThread || atEnd) transcript.scrollTop = transcript.scrollHeight;
    }
    var empty = !open ? (!s.signedIn ? "登录后可以和好友聊天。" : friends.length === 0 ? "添加好友后就能聊天。" : "选一位好友开始聊天。")
      : chat.loadingInitial ? "正在读取消息…" : messages.length === 0 ? "发条消息打个招呼。" : "";
    $("chat-empty").textContent = empty;
    show($("chat-empty"), empty !== "");
    $("chat-notice").textContent = chat.notice || localNotice;
    show($("chat-notice"), !!(chat.notice || localNotice));
    show($("composer"), open);
    var input = $("message");
    input.disabled = !s.enabled || !!chat.sending || !!pendingSend;
    $("send").disabled = input.disabled || input.value.trim() === "";
    updateReading();
  }

  // 对话停在哪里：最后一条完整显示过的消息 id 通过 "read" 告诉启动器，由它标记已读。
  function updateReading() {
    var s = state, transcript = $("transcript");
    if (!s) return;
    var chat = s.chat || {};
    var context = [s.view, s.enabled, chat.thread].join("|");
    if (context !== readContext) { readContext = context; readSent = ""; }
    var nodes = transcript.children;
    var atEnd = transcript.scrollHeight - transcript.scrollTop - transcript.clientHeight < 4;
    show($("latest"), !transcript.hidden && nodes.length > 0 && !atEnd);
    if (s.view !== "messages" || !s.enabled || !isThread(chat.thread) || transcript.hidden) return;
    var bottom = transcript.scrollTop + transcript.clientHeight + 2, last = "";
    for (var i = nodes.length - 1; i >= 0; i--) {
      if (nodes[i].offsetTop + nodes[i].offsetHeight <= bottom) { last = nodes[i].dataset.id; break; }
    }
    if (last === "" || !/^\d+$/.test(last)) return;
    if (readSent !== "" && (last.length < readSent.length || last.length === readSent.length && last <= readSent)) return;
    readSent = last;
    post("read", last, chat.thread);
  }

  function render() {
    var s = state;
    if (!s) return;
    document.body.classList.add("loaded");
    var messagesView = s.view === "messages";
    $("tab-friends").classList.toggle("active", !messagesView);
    $("tab-messages").classList.toggle("active", messagesView);
    $("tab-friends").disabled = $("tab-messages").disabled = !s.enabled;
    show($("highlight"), !!s.highlight);
    $("refresh").disabled = !s.enabled || !s.signedIn;
    $("social-status").textContent = s.status || "";
    show($("social-status"), !!s.status);
    show($("friends-view"), !messagesView);
    show($("messages-view"), messagesView);
    renderLibrary(s);
    renderFriends(s);
    renderMessages(s);
  }

  function clearSocial() {
    removing = null; pendingSend = null; localNotice = "";
    readContext = readSent = "";
    $("query").value = ""; $("message").value = "";
    drawn = {};
    if (state) {
      state.contacts = []; state.match = null; state.status = "";
      state.chat = { thread: null, peer: "", avatarRgb: null, loadingInitial: false, sending: false, notice: "", messages: [] };
    }
    render();
  }

  webview.addEventListener("message", function (event) {
    var data = event.data;
    if (!data || typeof data !== "object") return;
    if (data.type === "state") {
      var chat = data.chat || {};
      if (state && state.chat && state.chat.thread !== chat.thread) { localNotice = ""; $("message").value = ""; }
      // 没有 send-result 的情形（切走了、退出了、发送已结束）不再挡住输入框。
      if (pendingSend && (data.view !== "messages" || !data.signedIn || chat.thread !== pendingSend.key || pendingSend.sawSending && !chat.sending)) pendingSend = null;
      if (pendingSend && chat.sending) pendingSend.sawSending = true;
      state = data;
      render();
    } else if (data.type === "reset") {
      clearSocial();
    } else if (data.type === "send-result" && state && state.chat && data.key === state.chat.thread) {
      if (pendingSend && data.key === pendingSend.key) pendingSend = null;
      if (data.sent) {
        if ($("message").value.trim() === data.value) $("message").value = "";
        localNotice = "";
      } else {
        localNotice = "消息没有发出，可以重试。";
      }
      render();
    }
  });

  // ---- 控件 ----
  function on(id, action, value) {
    $(id).addEventListener("click", function () { if (!$(id).disabled) post(action, value); });
  }
  on("refresh-library", "refresh-library");
  on("check-updates", "check-updates");
  on("account", "account");
  on("choose-directory", "choose-directory");
  on("game-settings", "game-settings");
  on("play-game", "play-game");
  on("open-quiz", "open-quiz");
  on("open-study", "open-study");
  on("open-points-shop", "open-points-shop");
  on("refresh", "refresh");
  on("login", "login");
  on("copy", "copy");
  on("tab-friends", "tab", "friends");
  on("tab-messages", "tab", "messages");
  on("add-friend", "tab", "friends");
  Array.prototype.forEach.call($("exchange").querySelectorAll("button"), function (node) {
    node.addEventListener("click", function () { if (!node.disabled) post("exchange", node.dataset.minutes); });
  });
  $("roles").addEventListener("change", function () {
    var select = $("roles"), roles = state && state.library && state.library.roles || [];
    var index = select.selectedIndex;
    if (index >= 0 && index < roles.length) post("choose-role", String(index), roles[index]);
  });
  $("invite").addEventListener("click", function () {
    if (!$("invite").disabled && state && state.match) post("invite", state.match.query);
  });
  $("lookup").addEventListener("submit", function (event) {
    event.preventDefault();
    var query = $("query").value.trim();
    if ($("find").disabled) return;
    if (!isSafeName(query)) { $("social-status").textContent = "输入对方的昵称或好友码。"; show($("social-status"), true); return; }
    post("lookup", query);
  });
  $("composer").addEventListener("submit", function (event) {
    event.preventDefault();
    var chat = state && state.chat || {}, text = $("message").value.trim();
    if ($("send").disabled || !isThread(chat.thread)) return;
    if (!canSendText(text)) { localNotice = "消息里有不能发送的字符，或超过 300 字。"; render(); return; }
    pendingSend = { key: chat.thread, value: text };
    localNotice = "";
    post("send", text, chat.thread);
    render();
  });
  $("message").addEventListener("input", function () {
    $("send").disabled = $("message").disabled || $("message").value.trim() === "";
  });
  $("transcript").addEventListener("scroll", updateReading);
  $("latest").addEventListener("click", function () {
    $("transcript").scrollTop = $("transcript").scrollHeight;
    updateReading();
  });
  window.addEventListener("resize", updateReading);

  post("ready");
}());
