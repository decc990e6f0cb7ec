using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriVo {
  public sealed partial class LauncherForm : Form {
    /// <summary>
    /// Each Begin/Show/Apply wrapper is async void, so a caller starts the awaited task without
    /// getting it back and cannot await it.
    /// </summary>
    private async void BeginInitialCheck() {
      await RunStartupAsync();
    }

    private async void BeginBackgroundWork() {
      // Probing and account maintenance run concurrently; the await finishes only when both tasks
      // have finished.
      await Task.WhenAll(new Task[]{ ProbeServerAsync(), MaintainAccountAsync() });
    }

    private async void BeginUpdateCheck() {
      await CheckUpdatesAsync();
    }

    private async void BeginLogin() {
      // The friends refresh starts only after login has completed.
      await LoginAccountAsync();
      await RefreshFriendsAsync(null, null);
    }

    private async void ShowFriendsDock() {
      await ToggleDockAsync(DockView.Friends);
    }

    private async void ShowMessagesDock() {
      await ToggleDockAsync(DockView.Messages);
    }

    private async void BeginFriendsRefresh() {
      await RefreshFriendsAsync(null, null);
    }

    private async void BeginAddFriend() {
      await OpenAddFriendAsync();
    }

    private async void ApplyFriendAction(FriendAction action, string account) {
      await RefreshFriendsAsync(action, account);
    }

    private async void BeginFriendsReload() {
      await ReloadFriendsAsync();
    }

    private async void BeginFriendChat(FriendContact contact) {
      await OpenFriendChatAsync(contact);
    }

    private async Task ToggleDockAsync(DockView view) {
      // Requests are ignored while busy, while the game is closing, or when there is no dock.
      if (busy || closingGame || chatDock == null) return;
      // The friends view is left before any change, since the dock then either closes or switches.
      if (dockView == DockView.Friends) friends.LeaveView();
      // Picking the open view closes the dock; picking another view switches to it. With Friends
      // open, Friends gives Closed and Messages gives Messages.
      dockView = dockView == view ? DockView.Closed : view;
      UpdateChatLayout();
      if (dockView == DockView.Closed) return;
      await ReloadFriendsAsync();
    }

    private async Task OpenAddFriendAsync() {
      if (busy || closingGame || loginDialogOpen) return;
      dockView = DockView.Friends;
      UpdateChatLayout();
      await ReloadFriendsAsync();
      // The dock may have changed or the form been disposed while reloading, so both are
      // rechecked.
      if (dockView == DockView.Friends && !IsDisposed) friends.OpenAdd();
    }

    private async Task OpenFriendChatAsync(FriendContact contact) {
      // Chat opens only from the friends view.
      if (busy || closingGame || loginDialogOpen || dockView != DockView.Friends) return;
      if (!friendChat.TryOpen(contact.thread)) {
        friends.Notice("等当前发送结束，或刷新好友后再打开聊天。");
        return;
      }
      friends.LeaveView();
      dockView = DockView.Messages;
      UpdateChatLayout();
      // The composer gets focus before the reload, so typing can begin at once.
      friendChat.FocusComposer();
      await ReloadFriendsAsync();
    }
  }
}
