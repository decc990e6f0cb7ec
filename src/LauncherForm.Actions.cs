/*
 * Runs the launcher's button handlers and the friends-panel refresh. RefreshFriendsAsync can first
 * apply a friend action. It then reads the friend board on a worker task and sends the result to
 * the friends panel, the chat view, the badges and the web state. Before each UI update it checks
 * that the owner, client and epoch captured at its start are still current. The click handlers
 * pass work to the selected game's action delegates or to async helpers, and several close the
 * settings view first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Privovex.Launcher;

namespace RalriVo
{
    public sealed partial class LauncherForm
    {
        async Task RefreshFriendsAsync(FriendAction? action, string account, bool fromPoll)
        {
            // A refresh that carries an action needs the Friends dock view. In smoke mode without
            // a ChangeFriendForTest hook, it also needs a launcher-platform account client.
            if (friends == null || IsDisposed || Disposing || busy || closingGame || loginDialogOpen
                || action.HasValue && (dockView != DockView.Friends
                    || smoke && ChangeFriendForTest == null
                        && (accountClient == null || !accountClient.IsLauncherPlatform)))
                return;
            // Identity is synced before owner, client and epoch are captured. That snapshot is
            // what later decides whether results are stale.
            SyncFriendIdentity();
            var owner = friendsOwner;
            var client = friendsClient;
            var epoch = friendsEpoch;
            // While the service is marked unavailable, manual refreshes stop here. Polls still
            // run, so a poll is what notices that the service has recovered.
            if (owner == null || friendBusy || friendUnavailable && !fromPoll) return;
            string token = owner.token;
            // The finally block uses sameIdentity without the dispose check. Every other UI write
            // uses stillCurrent.
            Func<bool> sameIdentity = () => friendsOwner == owner && friendsClient == client && friendsEpoch == epoch;
            Func<bool> stillCurrent = () => !IsDisposed && sameIdentity();
            // Only manual refreshes lock the panel. Polls run without setting friendBusy.
            if (!fromPoll)
            {
                friendBusy = true;
                friends.SetBusy(true);
                PostSocialState();
            }
            string notice = null;
            try
            {
                // A manual refresh silences and awaits any poll already running, so two board
                // reads never race. Identity is checked again after the wait.
                if (!fromPoll && friendBoardPoll != null && !friendBoardPoll.IsCompleted)
                {
                    silenceFriendBoardPoll = true;
                    await friendBoardPoll;
                    if (!stillCurrent()) return;
                }
                if (action.HasValue)
                {
                    FriendAction selected = action.Value;
                    friends.Notice(selected == FriendAction.Find ? "正在查找…"
                        : selected == FriendAction.Request ? "正在发邀请…"
                        : selected == FriendAction.Remove ? "正在移除好友…" : "正在处理邀请…");
                    try
                    {
                        FriendChange change;
                        // In smoke mode a test hook can replace the client call. Otherwise the
                        // blocking client call runs on the thread pool.
                        if (smoke && ChangeFriendForTest != null)
                            change = await ChangeFriendForTest(selected, account, token);
                        else
                            change = await Task.Run(() => client.Change(selected, account, token));
                        if (!stillCurrent()) return;
                        // A Find only shows the match and returns without reading the board. The
                        // finally block still clears the busy state.
                        if (selected == FriendAction.Find)
                        {
                            friends.ShowInviteMatch(account, change);
                            ShowWebMatch(account, change);
                            return;
                        }
                        notice = FriendChangeNotice(selected, change);
                        if (selected == FriendAction.Request)
                        {
                            friends.CompleteInvite(change.state);
                            webOutcome = change.state;
                        }
                    }
                    catch (FriendStateChangedException error)
                    {
                        // A state-changed error becomes the notice, and the board is still reread
                        // below.
                        notice = error.Message;
                    }
                    if (!stillCurrent()) return;
                    friends.Notice(notice);
                    // webStatus mirrors the notice and becomes an empty string when the notice is
                    // null.
                    webStatus = notice ?? "";
                }
                FriendBoard board;
                if (smoke && ReadFriendsForTest != null)
                    board = await ReadFriendsForTest(token);
                else
                    board = await Task.Run(() => client.ReadBoard(token));
                if (stillCurrent())
                {
                    friends.ShowBoard(board, notice, fromPoll);
                    // The presence timer restarts only when at least one contact reports an online
                    // state.
                    if (board.contacts.Any(contact => contact.Online.HasValue)) friendPresenceAge.Restart();
                    else friendPresenceAge.Reset();
                    friendUnavailable = false;
                    // The web status is cleared only on the first board of a refresh that carries
                    // no action.
                    if (webBoard == null && !action.HasValue) webStatus = "";
                    webBoard = board;
                    friendChat.ShowBoard(board);
                    // Pending invites count the contacts whose state is exactly "incoming".
                    pendingFriendInvites = board.contacts.Count(contact => contact.state == "incoming");
                    unreadFriendMessages = board.unread;
                    UpdateSocialBadges();
                    ObserveFriendUnread(board, fromPoll);
                    // After a poll, or when the timer is off its normal interval, polling is
                    // rescheduled as a success.
                    if (fromPoll || friendBoardTimer.Interval != FriendBoardPollMilliseconds)
                        RescheduleFriendPoll(true);
                }
            }
            catch (SessionExpiredException)
            {
                if (stillCurrent()) ExpireSession(owner);
            }
            catch (FriendServiceUnavailableException)
            {
                if (stillCurrent())
                {
                    RescheduleFriendPoll(false);
                    // On a repeated unavailable result only the poll is rescheduled, so the
                    // clearing below runs once per outage.
                    if (friendUnavailable) return;
                    friendUnavailable = true;
                    friendPresenceAge.Reset();
                    friendUnreadAlerts.Reset();
                    pendingFriendInvites = unreadFriendMessages = 0;
                    UpdateSocialBadges();
                    friends.Clear("好友服务暂未开放。", true);
                    friendChat.ClearContacts("好友服务暂未开放。");
                    webBoard = null;
                    webStatus = "好友服务暂未开放。";
                }
            }
            catch (Exception error)
            {
                if (stillCurrent())
                {
                    RescheduleFriendPoll(false);
                    ForgetFriendPresence();
                    // Poll failures stay silent. For manual refreshes, an earlier action notice
                    // gets a later-refresh suffix instead of the raw error message.
                    if (fromPoll) return;
                    string message = notice != null ? notice + " 列表稍后刷新。" : error.Message;
                    friends.Notice(message);
                    webStatus = message;
                }
            }
            finally
            {
                // Busy state is released only when the identity still matches. Polls queue web
                // state, while manual refreshes post social state.
                if (sameIdentity())
                {
                    if (!fromPoll)
                    {
                        friendBusy = false;
                        friends.SetBusy(false);
                    }
                    if (fromPoll) QueueWebState();
                    else PostSocialState();
                }
            }
        }

        /// <summary>
        /// Returns a handler that captures the given cost for ExchangeAsync.
        /// </summary>
        EventHandler ExchangeClick(int cost)
        {
            return async delegate { await ExchangeAsync(cost); };
        }

        async void OpenPracticeClick(object sender, EventArgs e)
        {
            await OpenStudyAsync(StudyPage.Practice);
        }

        async void OpenExamClick(object sender, EventArgs e)
        {
            await OpenStudyAsync(StudyPage.Exam);
        }

        async void StartGameClick(object sender, EventArgs e)
        {
            await StartSelectedGameAsync();
        }

        async void DockStartGameClick(object sender, EventArgs e)
        {
            await StartSelectedGameAsync();
        }

        async void InstallGameClick(object sender, EventArgs e)
        {
            ShowSettings(false);
            GameActions actions = SelectedGameActions;
            // Install is ignored while the launcher is busy or no game is selected.
            if (actions == null || busy) return;
            await actions.Install();
        }

        async void VerifyGameClick(object sender, EventArgs e)
        {
            GameActions actions = SelectedGameActions;
            // Verify is optional. When it is missing, the settings view stays open and nothing
            // happens.
            if (actions == null || actions.Verify == null) return;
            ShowSettings(false);
            await actions.Verify();
        }

        async void UpdateLauncherClick(object sender, EventArgs e)
        {
            ShowSettings(false);
            await UpdateLauncherAsync();
        }

        async void CloseGameClick(object sender, EventArgs e)
        {
            GameActions actions = SelectedGameActions;
            // Close is optional, like Verify.
            if (actions == null || actions.Close == null) return;
            // Smoke mode skips the confirmation. Otherwise the dialog defaults to No, and anything
            // other than Yes cancels.
            if (!smoke && MessageBox.Show(this, "仅在游戏卡住时使用。确定强制关闭当前游戏吗？", "强制关闭游戏",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            ShowSettings(false);
            await actions.Close();
        }
    }
}
