/*
 * Runs the launcher form's account login, background profile refresh and launcher self-update.
 * Each async method checks form flags such as busy, exchanging and loginDialogOpen before
 * starting. It snapshots the account session and client it started with. After every await it
 * compares those snapshots with the live fields, so stale results are dropped and a newer session
 * is never overwritten. Blocking network and disk work runs in Task.Run, while form state is only
 * changed back on the calling context.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace RalriVo {
  public sealed partial class LauncherForm : Form {
    async Task LoginAccountAsync() {
      Func<SiteLoginDialog, DialogResult> showLogin = null;
      Action<CancellationToken> guardSwitch = null;
      Func<CancellationToken, Task<AccountClient>> prepare = null;
      AccountClient fixtureAccount = null;
      SiteLoginDialog dialog = null;
      WebsiteLoginClient loginClient = null;
      Action<Uri> visitChanged = null;
      Action<string> requestComplete = null;
      if (smoke && ShowLoginForTest == null && showLogin == null) return;
      // Only one login or long operation may run at a time, so the method returns at once if any
      // of these flags is set.
      if (busy || closingGame || exchanging || loginDialogOpen) return;
      string directory = directoryBox.Text;
      // These snapshots let later steps tell whether another path replaced the session while the
      // dialog was open.
      AccountSession previous = accountSession;
      AccountClient previousClient = accountClient;
      Release authenticatedRelease = null;
      guardSwitch = delegate(CancellationToken cancellation) {
        GuardAccountSwitch(previousClient, cancellation);
      };
      // Called by the dialog before signing in. If an account is already signed in, it first
      // checks off the UI thread that the old account's game has exited. A platform account route,
      // when one is returned, takes priority. Otherwise it uses the cached release if its login
      // route is verified, or fetches the public one, and remembers that release for the checks
      // after the dialog closes.
      prepare = async delegate(CancellationToken cancellation) {
        if (previous != null) {
          await Task.Run(delegate { GuardAccountSwitch(previousClient, cancellation); });
        }
        AccountClient client = fixtureAccount ?? await OpenPlatformAccountRouteAsync(cancellation);
        if (client != null) return client;
        Release release = HasVerifiedLoginRoute(latestRelease)
          ? latestRelease
          : await GetPublicReleaseAsync();
        cancellation.ThrowIfCancellationRequested();
        if (!HasVerifiedLoginRoute(release)) throw new IOException("还没取得已验证的登录入口，请稍后重试。");
        authenticatedRelease = release;
        return new AccountClient(release.account);
      };
      BeginAccountLogin();
      try {
        Func<string, string, bool, bool, Task<AccountSession>> signIn = null;
        AccountClient client = null;
        AccountSession session;
        // The smoke path drives the older dialog through the ShowLoginForTest hook instead of
        // showing a window.
        if (smoke && showLogin == null) {
          signIn = async delegate(string name, string password, bool first, bool remember) {
            client = await prepare(CancellationToken.None);
            return await Task.Run(delegate { return client.Login(name, password, false, remember); });
          };
          using (var old = new StudentLoginDialog(signIn, suggestedAccount, false)) {
            if (ShowLoginForTest(old) != DialogResult.OK) return;
            session = old.Session;
          }
        } else {
          using (dialog = new SiteLoginDialog(prepare,
            previous != null ? guardSwitch : null,
            suggestedAccount, loginClient, visitChanged, requestComplete)) {
            if (showLogin == null) dialog.UseSingleEntry();
            DialogResult result = showLogin != null ? showLogin(dialog) : dialog.ShowDialog(this);
            if (result != DialogResult.OK) return;
            session = dialog.Session;
            client = dialog.Client;
          }
        }
        // The result is dropped if it is incomplete or the form is closing. It is also dropped if
        // the session was replaced by a different non-null one during the dialog. A session
        // cleared to null does not block it.
        if (session == null || session.account == null || client == null
            || IsDisposed || Disposing
            || (accountSession != null && !ReferenceEquals(accountSession, previous))) return;
        // For non-platform logins, the release the client authenticated against must still be
        // verified. If the current release is unverified or routes to another account service, it
        // is replaced. The match is then checked again, and the login is discarded if it still
        // fails.
        if (fixtureAccount == null && !client.IsLauncherPlatform) {
          if (!HasVerifiedLoginRoute(authenticatedRelease)) return;
          if (!HasVerifiedLoginRoute(latestRelease) || !client.Matches(latestRelease.account)) {
            SetRelease(authenticatedRelease);
          }
          if (!client.Matches(latestRelease.account)) {
            return;
          }
        }
        // When the old session is still current and a new token was issued, the old token is
        // logged out in the background and any error is ignored. The state is then checked again,
        // because the await let other code run.
        if (ReferenceEquals(accountSession, previous) && previous != null && previousClient != null
            && !string.Equals(previous.token, session.token, StringComparison.Ordinal)) {
          try { await Task.Run(delegate { previousClient.LogoutBestEffort(previous.token); }); } catch {}
          if (IsDisposed || Disposing || (accountSession != null && !ReferenceEquals(accountSession, previous))) return;
        }
        accountClient = client;
        gameAccountClient = null;
        accountSession = session;
        sessionExpired = false;
        // 账号身份刚确认后，立刻让所有旧账号的异步回访失效。如果旧回访单独
        // 再清一次缓存，慢速登录成功不久后就会冲掉新学生的挑战状态。
        quizStateEpoch++;
        quizState = null;
        quizRefreshFailed = false;
        nextSessionRenew = DateTime.MinValue;
        suggestedAccount = accountSession.account.login;
        RefreshAccountControls(accountSession.account);
        // The updated preferences are kept in memory even when saving them to disk fails or is
        // skipped in smoke mode.
        bootPreferences = CurrentPreferences();
        if (!smoke) {
          try { LauncherCore.SavePreferences(bootPreferences); }
          catch {}
        }
        SetStatus(SignedInStatus(false), GoodColor);
        if (!client.IsLauncherPlatform) await RefreshQuizStateAsync();
      } catch (Exception error) {
        if (!IsDisposed && !Disposing) ShowFailure("登录未完成", error);
      } finally {
        loginDialogOpen = false;
        if (!IsDisposed && !Disposing) RefreshButtons();
      }
    }
    // 换账号前确认上一个账号的游戏已退出；在后台线程运行，只读取已保存的设置。
    void GuardAccountSwitch(AccountClient previous, CancellationToken cancellation) {
      cancellation.ThrowIfCancellationRequested();
      // The running-game check uses the saved game directory, not the text currently in the
      // directory box.
      if (previous != null && bootPreferences != null && blockEnglishGame.IsRunning(bootPreferences.GameDirectory))
        throw new IOException("游戏还在运行，请先退出游戏再切换账号。");
    }
    async Task RefreshWebsiteProfileAsync() {
      AccountSession session = accountSession;
      AccountClient client = accountClient;
      if (IsDisposed || Disposing || loginDialogOpen || !SessionRouteReady
          || session == null || client == null || !session.IsWebsite) return;
      // Run after the await to confirm that the session, client and route captured at the start
      // are still the live ones.
      Func<bool> current = delegate {
        return !IsDisposed && !Disposing && !loginDialogOpen
          && ReferenceEquals(accountSession, session)
          && ReferenceEquals(accountClient, client)
          && SessionRouteReady;
      };
      try {
        StudentAccount account = await Task.Run(() => client.Me(session.token));
        // A profile belonging to a different account id is ignored.
        if (!current() || account == null || account.id != session.account.id) return;
        // Only the site profile is copied, and only when SiteProfile.Safe accepts it.
        if (SiteProfile.Safe(account.site_profile) == null) return;
        session.account.site_profile = account.site_profile;
        if (client.IsLauncherPlatform) UpdatePlatformRoles(session, account);
        UpdateAccountChrome();
      } catch (SessionExpiredException) {
        // An expired token ends the session only if that session is still the current one.
        if (current()) ExpireSession(session);
      }
      catch {
        // 账户资料是可选增强，出错时不影响原本的登录状态。
      }
    }
    async Task CheckUpdatesAsync() {
      if (smoke || busy || closingGame || exchanging || loginDialogOpen) return;
      // Once an update has been offered, this action installs it instead of checking again.
      if (launcherUpdateOffered) {
        await UpdateLauncherAsync();
        return;
      }
      BeginOperation("正在检查启动器更新…");
      CancellationToken token = operationCancellation.Token;
      try {
        // The game release fetch starts before the launcher check, so the two requests overlap.
        Task<Release> gameRelease = GetPublicReleaseAsync();
        LauncherUpdateClient.Update update = await Task.Run(delegate {
          return new LauncherUpdateClient().Check(token);
        });
        if (IsDisposed || Disposing) return;
        // Cancellation is checked before any state is applied, so a cancelled check changes
        // neither the release nor the offer.
        token.ThrowIfCancellationRequested();
        SetRelease(await gameRelease);
        SetLauncherUpdateOffer(update);
        SetStatus(launcherUpdateOffered
          ? "发现启动器新版 " + update.Version + "。点「更新启动器」。"
          : "启动器已是最新版。", GoodColor);
      }
      catch (OperationCanceledException) { SetStatus("已取消检查更新。", MutedColor); }
      catch (Exception e) { ShowFailure("检查启动器更新未完成", e); }
      finally { FinishOperation(false); }
    }
    async Task UpdateLauncherAsync() {
      if (smoke || busy || closingGame || exchanging || loginDialogOpen) return;
      BeginOperation("正在检查启动器更新…");
      CancellationToken token = operationCancellation.Token;
      try {
        var updater = new LauncherUpdateClient();
        // Checking and preparing the update happen in one background call, which returns the
        // release and the path of the prepared package.
        var work = await Task.Run(delegate {
          LauncherUpdateClient.Update update = updater.Check(token);
          string zip = updater.Prepare(update, token);
          return new { Release = update, Prepared = zip };
        });
        if (IsDisposed || Disposing) return;
        token.ThrowIfCancellationRequested();
        var release = work.Release;
        var prepared = work.Prepared;
        SetLauncherUpdateOffer(release);
        // An empty package path means there is nothing to install.
        if (String.IsNullOrEmpty(prepared)) {
          SetStatus("启动器已经是最新版。", GoodColor);
          return;
        }
        SetStatus("新版已验证，正在更新启动器…", GoodColor);
        // The preferences are saved before the updater starts, so the replacement launcher finds
        // the current settings on disk.
        LauncherCore.SavePreferences(CurrentPreferences());
        updater.Launch(release, prepared);
        // The flag is set before Close, so it is already set while the form closes.
        applyingSelfUpdate = true;
        Close();
      } catch (OperationCanceledException) {
        SetStatus("已取消启动器更新。", MutedColor);
      } catch (Exception error) {
        ShowFailure("启动器更新未完成", error);
      } finally {
        FinishOperation(false);
      }
    }
  }
}
