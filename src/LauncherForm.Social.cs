/*
 * Receives commands from the embedded web social panel, routes them, and starts that panel.
 * OnSocialMessage first drops oversized input and ignores commands while the panel is hidden or
 * blocked. It then routes commands in tiers: library commands, then tab, login and refresh, which
 * need no account, then read, send and chat, which need a signed-in owner, and finally
 * friend-board actions in the Friends view. The account is captured on entry and compared after
 * awaits, so a late result is not posted for a different account. StartLibrarySurfaceAsync
 * subscribes OnSocialMessage only after the WebView has started.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriVo
{
    public sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// async void event handler; exceptions after the owner snapshot land in the catch below
        /// instead of escaping.
        /// </summary>
        private async void OnSocialMessage(string action, string value, string key)
        {
            // "ready" is handled ahead of every other check, so the page gets its state queued
            // even while hidden or busy.
            if (action == "ready")
            {
                QueueWebState();
                return;
            }
            // Over-long input (value above 512 chars or key above 90) is dropped silently, with no
            // send-result reply.
            if (value.Length > 512 || key.Length > 90)
            {
                return;
            }
            // While blocked, a "send" still gets an explicit sent=false reply so the page can
            // settle that message; other actions are simply dropped.
            if (!WebSocialVisible || loginDialogOpen || closingGame)
            {
                if (action == "send" && webSocial != null)
                {
                    webSocial.Send(new { type = "send-result", key = key, value = value, sent = false }, false);
                }
                return;
            }
            // Snapshot compared by reference after awaits to detect that the signed-in account
            // changed meanwhile.
            AccountSession owner = friendsOwner;
            try
            {
                // Library commands take priority and still run while busy; true means the command
                // was consumed.
                if (await HandleLibraryCommandAsync(action, value, key))
                {
                    return;
                }
                if (busy)
                {
                    if (action == "send")
                    {
                        webSocial.Send(new { type = "send-result", key = key, value = value, sent = false }, false);
                    }
                    return;
                }
                switch (action)
                {
                    case "tab":
                        // ToggleDockAsync is only called when the requested view differs, so
                        // repeating the current tab does nothing.
                        if (value == "friends" && dockView != DockView.Friends)
                        {
                            await ToggleDockAsync(DockView.Friends);
                        }
                        if (value == "messages" && dockView != DockView.Messages)
                        {
                            await ToggleDockAsync(DockView.Messages);
                        }
                        return;
                    case "login":
                        // Login runs only with no signed-in account and outside smoke mode, then
                        // reloads friends for the new session.
                        if (owner == null && !smoke)
                        {
                            await LoginAccountAsync();
                            await ReloadFriendsAsync();
                        }
                        return;
                    case "refresh":
                        await ReloadFriendsAsync();
                        return;
                    case "refresh-library":
                        // Both reloads run concurrently; a failure in either reaches the catch
                        // below.
                        await Task.WhenAll(new Task[2] { ReloadFriendsAsync(), ProbeServerAsync() });
                        return;
                }
                // Everything past here needs a signed-in account.
                if (owner == null)
                {
                    return;
                }
                if (action == "read")
                {
                    if (dockView == DockView.Messages)
                    {
                        friendChat.DisplayedThrough(key, value);
                    }
                    return;
                }
                if (action == "send")
                {
                    if (dockView != DockView.Messages)
                    {
                        return;
                    }
                    // The awaited send may outlive the form or the session, hence the re-check
                    // before replying.
                    bool sent = await friendChat.SendFromWebAsync(key, value);
                    if (!IsDisposed && ReferenceEquals(friendsOwner, owner) && webSocial != null)
                    {
                        webSocial.Send(new { type = "send-result", key = key, value = value, sent = sent }, false);
                    }
                    return;
                }
                if (action == "chat")
                {
                    // The thread must both look valid and belong to a contact on the current
                    // board.
                    if (!AccountClient.IsFriendThread(value))
                    {
                        return;
                    }
                    FriendContact contact = webBoard != null ? webBoard.contacts.FirstOrDefault(c => c.thread == value) : null;
                    if (contact == null)
                    {
                        return;
                    }
                    // From Friends this opens the chat; in Messages the switch can be refused
                    // while a message is still sending, and the status asks the user to wait.
                    if (dockView == DockView.Friends)
                    {
                        await OpenFriendChatAsync(contact);
                    }
                    else if (!friendChat.TryOpen(value))
                    {
                        webStatus = "等这条消息发完再切换。";
                    }
                    PostSocialState();
                    return;
                }
                // Board actions need the Friends view, no friend operation in flight, and a loaded
                // board.
                if (dockView != DockView.Friends || friendBusy || webBoard == null)
                {
                    return;
                }
                // Clipboard failures surface as ExternalException and become a retry status
                // instead of an error.
                if (action == "copy" && AccountClient.IsFriendCode(webBoard.my_friend_code))
                {
                    try
                    {
                        Clipboard.SetText(webBoard.my_friend_code);
                        webStatus = "好友码已复制。";
                    }
                    catch (ExternalException)
                    {
                        webStatus = "复制失败，请重试。";
                    }
                    PostSocialState();
                    return;
                }
                // A new lookup clears the previous match and outcome first, so a stale result
                // can't be invited.
                if (action == "lookup" && AccountClient.IsFriendCode(webBoard.my_friend_code) && SiteProfile.IsSafeName(value.Trim()))
                {
                    webQuery = value.Trim();
                    webMatch = null;
                    webOutcome = null;
                    webStatus = "正在查找…";
                    await RefreshFriendsAsync(FriendAction.Find, webQuery);
                    return;
                }
                // Invite only follows a successful lookup whose query equals the trimmed value; it
                // sends the match's code, not the typed text.
                if (action == "invite" && webMatch != null && webOutcome == null && value.Trim() == webQuery)
                {
                    webStatus = "正在发邀请…";
                    await RefreshFriendsAsync(FriendAction.Request, webMatch.code);
                    return;
                }
                // Remaining actions target a contact by ActionKey, and each runs only in its
                // matching state: accept and decline need incoming, cancel needs outgoing, remove
                // needs friend.
                FriendContact target = webBoard.contacts.FirstOrDefault(c => c.ActionKey == value);
                if (target == null)
                {
                    return;
                }
                if (action == "accept" && target.state == "incoming")
                {
                    await RefreshFriendsAsync(FriendAction.Accept, value);
                }
                if (action == "decline" && target.state == "incoming")
                {
                    await RefreshFriendsAsync(FriendAction.Decline, value);
                }
                if (action == "cancel" && target.state == "outgoing")
                {
                    await RefreshFriendsAsync(FriendAction.Cancel, value);
                }
                if (action == "remove" && target.state == "friend")
                {
                    await RefreshFriendsAsync(FriendAction.Remove, value);
                }
            }
            catch (Exception)
            {
                // The failure status is shown only if the same account's panel is still visible.
                if (WebSocialVisible && ReferenceEquals(friendsOwner, owner))
                {
                    webStatus = "操作暂时没完成，请重试。";
                    PostSocialState();
                }
            }
        }

        private async void StartSocialView()
        {
            // Profile data lives under LocalApplicationData\RalriVo\SocialView; smoke mode skips
            // the web surface entirely.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriVo", "SocialView");
            if (!smoke)
            {
                await StartLibrarySurfaceAsync(folder);
            }
        }

        // WebView2 起不来时（未安装运行时）保持原生界面，不提示错误。
        private async Task StartLibrarySurfaceAsync(string folder)
        {
            // Host starts hidden; RenderSocialSurface decides later whether to show it.
            webSocialHost = new Panel { Name = "webSocialHost", Dock = DockStyle.Fill, Visible = false, BackColor = Shell };
            Controls.Add(webSocialHost);
            SocialWebView view = new SocialWebView(webSocialHost);
            // The delegate reads state on each call, so it reflects the current view, not the one
            // at startup.
            webConversationIsVisible = () => WebSocialVisible && dockView == DockView.Messages;
            // On failure, or if the form was disposed during the await, everything is torn down
            // and webSocial stays null, which callers check.
            if (!await view.StartAsync(folder) || IsDisposed)
            {
                view.Dispose();
                Controls.Remove(webSocialHost);
                webSocialHost.Dispose();
                webSocialHost = null;
                return;
            }
            webSocial = view;
            // Subscribing only after a successful start means commands arrive only from a running
            // view.
            webSocial.Command += OnSocialMessage;
            RenderSocialSurface();
        }

        /// <summary>
        /// Constant false; no caller here reads it.
        /// </summary>
        private static bool HiddenWebConversation()
        {
            return false;
        }
    }
}
