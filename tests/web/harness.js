// Does WebView2's part for src/Web/index.html in a plain Chromium, and no more:
// window.chrome.webview (postMessage records, addEventListener delivers) and serving the
// page's files (markup, social.css, social.js, the three images SocialWebView maps to
// src/Resources). Then it feeds state messages like LauncherForm.PostSocialState, clicks
// a few controls and writes what the page sent into <pre id="harness-sent">, one JSON
// message per line, and CSP violations into <pre id="harness-csp">.
// harness.html#friends stops after the first state (for a screenshot of the friends view).
(function () {
  "use strict";
  var sent = [], listeners = [], violations = [];
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (message) { sent.push(JSON.stringify(message)); },
    addEventListener: function (type, listener) { if (type === "message") listeners.push(listener); },
    removeEventListener: function (type, listener) { listeners = listeners.filter(function (l) { return l !== listener; }); }
  };
  function deliver(message) {
    var json = JSON.stringify(message);
    listeners.forEach(function (listener) { listener({ data: JSON.parse(json) }); });
  }
  document.addEventListener("securitypolicyviolation", function (e) {
    violations.push(e.violatedDirective + " " + e.blockedURI);
    write();
  });

  var pageRoot = new URL("../../src/Web/", location.href);
  var images = { "launcher-cover.jpg": "Cover.jpg", "launcher-logo.png": "Logo.png", "privovex-launcher.png": "PlatformLogo.png" };

  function output(id, lines) {
    var pre = document.getElementById(id);
    if (!pre) { pre = document.createElement("pre"); pre.id = id; pre.hidden = true; document.documentElement.appendChild(pre); }
    pre.textContent = lines.join("\n");
  }
  function write() { output("harness-sent", sent); output("harness-csp", violations); }

  document.addEventListener("DOMContentLoaded", function () {
    var request = new XMLHttpRequest();
    request.open("GET", new URL("index.html", pageRoot).href, false);
    request.send();
    var page = new DOMParser().parseFromString(request.responseText, "text/html");
    document.title = page.title;
    Array.prototype.forEach.call(page.querySelectorAll("link[rel=stylesheet]"), function (link) {
      var copy = document.createElement("link");
      copy.rel = "stylesheet";
      copy.href = new URL(link.getAttribute("href"), pageRoot).href;
      document.head.appendChild(copy);
    });
    var scripts = [];
    Array.prototype.forEach.call(page.body.children, function (node) {
      if (node.tagName === "SCRIPT") { scripts.push(node.getAttribute("src")); return; }
      document.body.appendChild(document.importNode(node, true));
    });
    Array.prototype.forEach.call(document.body.querySelectorAll("img[src]"), function (img) {
      var name = img.getAttribute("src");
      img.src = images[name] ? new URL("../Resources/" + images[name], pageRoot).href : "about:invalid";
    });
    var script = document.createElement("script");
    script.src = new URL(scripts[0], pageRoot).href;
    script.onload = function () { run(); write(); };
    document.body.appendChild(script);
  });

  // ---- a realistic state, as PostSocialState would send it ----
  function pixels(seed) {
    var text = "";
    for (var i = 0; i < 100; i++) {
      var x = i % 10, y = Math.floor(i / 10), on = (x * 7 + y * 3 + seed) % 5 < 2 || y === 0 || y === 9;
      text += on ? "f0b748" : seed % 2 ? "2b6cb0" : "1d7a5f";
    }
    return text;
  }
  var FRIEND = "5f1c2a9b0d3e4f5a6b7c8d9e", OTHER = "0123456789abcdef01234567", INVITE = "a1b2c3d4e5f60718293a4b5c";
  function library() {
    return {
      nickname: "小明", avatarStatus: "方块英语角色 Steve_Ming", initial: "小", avatarRgb: pixels(3), signedIn: true,
      accountText: "切换账号", accountEnabled: true, updateText: "检查更新", updateEnabled: true,
      server: "●  服务器在线  ·  12 人", roles: ["Steve_Ming", "Alex_Ming"], roleIndex: 0, rolesEnabled: true, showsRoles: true,
      installation: "已安装", directoryText: "更换目录…", directoryEnabled: true, settingsEnabled: true,
      primaryText: "开始游戏", primaryEnabled: true, time: "今日剩余 25 分钟", exchangeHint: "可用 12 积分",
      buyEnabled: [true, true, true, false], quizText: "答题赚积分", quizEnabled: true, studyText: "去学习", studyEnabled: true,
      pointsShopEnabled: true, showsWebsiteLinks: true, status: "已找到游戏，可以开始。", gameplayVersion: "玩法 2026.10.15",
      busy: false, games: [{ id: "block-english", name: "方块英语", synthetic: false, selected: true, kind: "Minecraft Java 版" }],
      selectedGame: "block-english", progress: 0, transfer: ""
    };
  }
  function contacts() {
    return [
      { key: "relation/" + INVITE, thread: null, name: "王子涵", state: "incoming", unread: 0, online: null, avatar: null },
      { key: "chen_yiming", thread: null, name: "陈一鸣", state: "outgoing", unread: 0, online: null, avatar: null },
      { key: "relation/" + FRIEND, thread: FRIEND, name: "林小雨", state: "friend", unread: 2, online: true, avatar: pixels(4) },
      { key: "relation/" + OTHER, thread: OTHER, name: "赵可", state: "friend", unread: 0, online: false, avatar: "" }
    ];
  }
  function state(view, chat) {
    return {
      type: "state", view: view, signedIn: true, hasFriendCode: true, busy: false, enabled: true, status: "",
      highlight: true, match: view === "friends" ? { name: "周思远", query: "周思远", outcome: null } : null,
      contacts: contacts(), chat: chat, library: library()
    };
  }
  var NO_CHAT = { thread: null, peer: "", avatarRgb: null, loadingInitial: false, sending: false, notice: "", messages: [] };
  var base = Math.floor(Date.now() / 1000) - 3600;
  var CHAT = { thread: FRIEND, peer: "林小雨", avatarRgb: pixels(4), loadingInitial: false, sending: false, notice: "", messages: [
    { id: "101", body: "今天的单词题你答了吗？", incoming: true, created: base },
    { id: "102", body: "答了，换了 10 分钟游戏时间。", incoming: false, created: base + 60 },
    { id: "103", body: "晚上一起去村庄找 Mara 做委托吧", incoming: true, created: base + 120 },
    { id: "104", body: "好呀，七点见", incoming: true, created: base + 180 }
  ] };

  function buttonIn(selector, text) {
    return Array.prototype.filter.call(document.querySelectorAll(selector + " button"), function (b) {
      return b.textContent === text;
    })[0];
  }
  function rowOf(name) {
    return Array.prototype.filter.call(document.querySelectorAll("#contacts .contact"), function (row) {
      return row.textContent.indexOf(name) >= 0;
    })[0];
  }

  function run() {
    deliver(state("friends", NO_CHAT));
    if (location.hash === "#friends") return;
    rowOf("王子涵").querySelector("button.primary").click();          // accept the invite
    buttonIn("#exchange", "+5 分钟").click();                          // exchange 5
    buttonIn("#exchange", "+30 分钟").click();                         // disabled: sends nothing
    var roles = document.getElementById("roles");
    roles.selectedIndex = 1;
    roles.dispatchEvent(new Event("change"));                          // choose-role
    buttonIn("#contacts", "聊天").click();                              // chat with 林小雨
    deliver(state("messages", CHAT));                                  // the launcher opened the chat
    var input = document.getElementById("message");
    input.value = "明天一起练单词吧";
    input.dispatchEvent(new Event("input"));
    document.getElementById("send").click();
    deliver({ type: "send-result", key: FRIEND, value: "明天一起练单词吧", sent: true });
  }
}());
