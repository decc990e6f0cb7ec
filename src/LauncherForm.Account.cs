/*
 * Holds the launcher's account work: trading quiz credits for play time, a dialog-driven role
 * setup, probing the launcher platform route, periodic session upkeep and friend polling, plus a
 * helper that serves the WebView2 assemblies and native loader from compressed embedded resources.
 * The async methods capture accountSession before awaiting and compare it by reference afterwards,
 * so a result is dropped if the user signed out or switched accounts meanwhile. Flags such as
 * exchanging, maintainingAccount, friendBusy and loginDialogOpen stop overlapping runs and are
 * cleared in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalriVo {
    public sealed partial class LauncherForm : Form {
        private enum DockView { Closed, Messages, Friends }
        /// <summary>
        /// Sequential layout keeps the field order fixed for native marshaling, so fields must not
        /// be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct FlashInfo { internal uint Size; internal IntPtr Window; internal uint Flags; internal uint Count; internal uint Timeout; }
        [StructLayout(LayoutKind.Sequential)] private struct MinMaxInfo { internal Point Reserved; internal Point MaxSize; internal Point MaxPosition; internal Point MinTrackSize; internal Point MaxTrackSize; }

        /// <summary>
        /// Spends the given number of credits for the same number of minutes. With 20 credits
        /// available and 30 requested, it shows the shortage message and makes no request.
        /// </summary>
        private async Task ExchangeAsync(int minutes) {
            Func<ExchangeResult> work = null;
            // Client and session are captured before the await; the exchange always uses this
            // token even if the form state changes.
            var requestedClient = CurrentGameClient(); var requestedSession = accountSession;
            LauncherState originalState = quizState;
            if (requestedClient == null) return;
            if (busy || exchanging || originalState == null || originalState.credits == null || quizRefreshFailed) return;
            if (originalState.credits.available < minutes) { SetStatus("可用积分不足，先答题攒积分。", MutedColor); return; }
            exchanging = true; RefreshExchangeControls();
            try {
                ExchangeResult result = await Task.Run(work ?? (work = () => requestedClient.Exchange(requestedSession.token, minutes)));
                if (IsDisposed || !ReferenceEquals(accountSession, requestedSession)) return;
                // Credits are copied from the pre-exchange state and are stale until the silent
                // refresh below replaces quizState.
                if (result != null) quizState = new LauncherState {
                    remaining_seconds = result.remaining_seconds, quiz_types = originalState.quiz_types,
                    level = originalState.level, entry = result.entry, credits = originalState.credits };
                ApplyQuizInfo();
                SetStatus("已用 " + minutes + " 积分换 " + minutes + " 分钟游戏时间。", GoodColor);
                await RefreshQuizStateSilentAsync();
            } catch (SessionExpiredException) {
                // On the launcher platform with an unchanged session, the account is kept and a
                // retry message is shown; otherwise that specific session is expired.
                if (ReferenceEquals(accountSession, requestedSession) && UsesLauncherPlatform) SetStatus("方块英语暂时无法验证账号，请稍后重试。", ErrorColor);
                else ExpireSession(requestedSession);
            } catch (Exception ex) { if (ReferenceEquals(accountSession, requestedSession)) SetStatus(ex.Message, ErrorColor); }
            finally { exchanging = false; RefreshExchangeControls(); }
        }

        /// <summary>
        /// Opens a login dialog in role-setup mode for a launcher-platform session, then logs out
        /// the temporary session the dialog produced and re-reads the profile.
        /// </summary>
        private async Task PrepareBlockEnglishRoleAsync() {
            var current = accountSession;
            if (!NeedsBlockEnglishRole || loginDialogOpen ||
                !AccountClient.IsLauncherPlatformToken(current.token)) return;
            Func<CancellationToken, Task<AccountClient>> prepare;
            const AccountClient fixture = null;
            Func<SiteLoginDialog, DialogResult> show = null; WebsiteLoginClient verifier = null; Action<Uri> navigation = null;
            // fixture is a null constant, so in smoke mode this always returns before any dialog
            // appears.
            if (smoke && (fixture == null || show == null)) return;
            AccountClient game = null; AccountSession confirmation = null;
            BeginAccountLogin();
            try {
                // Runs inside the dialog. It prefers the cached release when it has a verified
                // login route, otherwise it fetches the public release, and fails with IOException
                // if neither has one.
                prepare = async cancellation => {
                    AccountClient service = fixture;
                    if (service == null) {
                        Release publicLatest = HasVerifiedLoginRoute(latestRelease) ? latestRelease : await GetPublicReleaseAsync();
                        cancellation.ThrowIfCancellationRequested();
                        if (!HasVerifiedLoginRoute(publicLatest))
                            throw new IOException("暂时无法读取方块英语的登录入口，请稍后再试。");
                        service = new AccountClient(publicLatest.account);
                    }
                    // Stored in game so the confirmation session can later be logged out through
                    // the same client.
                    game = service.ForBlockEnglishRoleSetup(current.token);
                    return game;
                };
                using (var dialog = new SiteLoginDialog(prepare, null, "", verifier, navigation, null)) {
                    dialog.UseGameRoleSetup();
                    // A session is taken only on OK; cancel or close leaves confirmation null and
                    // ends the method.
                    if ((show == null ? dialog.ShowDialog(this) : show(dialog)) == DialogResult.OK) confirmation = dialog.Session;
                }
            } finally { loginDialogOpen = false; if (!IsDisposed && !Disposing) RefreshButtons(); }
            if (confirmation == null) return;
            // An IOException during logout is swallowed so the profile refresh and status update
            // still run.
            try { await Task.Run(() => game.Logout(confirmation.token)); }
            catch (IOException) { }
            if (IsDisposed || Disposing || !ReferenceEquals(accountSession, current)) return;
            await RefreshWebsiteProfileAsync();
            // The status reflects NeedsBlockEnglishRole after the refresh: still set means the
            // role could not be confirmed yet.
            if (!IsDisposed && ReferenceEquals(accountSession, current))
                SetStatus(NeedsBlockEnglishRole ? "暂时无法确认角色，启动器会自动刷新。" : "方块英语角色已就绪。",
                    NeedsBlockEnglishRole ? MutedColor : GoodColor);
        }

        /// <summary>
        /// Returns the platform client only when its availability check, run on the thread pool,
        /// reports true; returns null in smoke mode or when unavailable.
        /// </summary>
        private async Task<AccountClient> OpenPlatformAccountRouteAsync(CancellationToken token = default) {
            if (smoke) return null;
            AccountClient launcherPlatform = AccountClient.ForLauncherPlatform();
            return await Task.Run(() => launcherPlatform.LauncherPlatformAvailable(token)) ? launcherPlatform : null;
        }

        /// <summary>
        /// Order matters: restore a missing session (only if not expired and past
        /// nextSessionRestore), then renew, then refresh the profile using whatever session
        /// resulted.
        /// </summary>
        private async Task MaintainAccountAsync() {
            if (smoke || maintainingAccount || IsDisposed || Disposing) return;
            maintainingAccount = true;
            try {
                if (accountSession == null && !sessionExpired && DateTime.UtcNow >= nextSessionRestore) await TryRestoreSessionAsync();
                await RenewSessionAsync();
                await RefreshWebsiteProfileAsync();
            } finally { maintainingAccount = false; }
        }

        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await.
        /// </summary>
        private async void PollFriends() {
            await PollFriendsAsync();
        }
        private async Task PollFriendsAsync() {
            // Stale presence is cleared even when the poll below is skipped.
            if (friendPresenceAge.ElapsedMilliseconds >= FriendPresenceStaleMilliseconds) ForgetFriendPresence();
            // Skips while friends are busy or the previous board poll is still running, so at most
            // one board poll is in flight.
            if (friendBusy || (friendBoardPoll != null && !friendBoardPoll.IsCompleted)) return;
            silenceFriendBoardPoll = false;
            friendBoardPoll = RefreshFriendsAsync(null, null, true);
            await friendBoardPoll;
        }
    }
    /// <summary>
    /// Serves the two WebView2 managed assemblies and the native loader from gzip resources
    /// embedded in this assembly.
    /// </summary>
    internal static class SocialWebPackage {
        private const string Core = "Microsoft.Web.WebView2.Core";
        private const string Forms = "Microsoft.Web.WebView2.WinForms";
        private const string Loader = "WebView2Loader.dll";
        private static bool registered;

        /// <summary>
        /// Adds the resolver once per process. It answers only for the WebView2 Core and WinForms
        /// names; returning null lets other names resolve normally.
        /// </summary>
        internal static void Register() {
            if (registered) return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                string name = new AssemblyName(args.Name).Name;
                if (name != Core && name != Forms) return null;
                // Cached per simple name because each Assembly.Load of raw bytes creates a
                // separate assembly instance, which would break type identity.
                lock (LoadedAssemblies) {
                    Assembly loaded;
                    if (LoadedAssemblies.TryGetValue(name, out loaded)) return loaded;
                    loaded = Assembly.Load(ReadCompressed(name + ".dll"));
                    LoadedAssemblies.Add(name, loaded);
                    return loaded;
                }
            };
        }
        /// <summary>
        /// Resources are looked up as "RalriVo.Web." plus the name; a missing resource raises
        /// IOException.
        /// </summary>
        internal static byte[] Read(string name) {
            using (var stream = typeof(SocialWebPackage).Assembly.GetManifestResourceStream("RalriVo.Web." + name)) {
                if (stream == null) throw new IOException("启动器网页组件缺少文件。");
                using (var output = new MemoryStream()) { stream.CopyTo(output); return output.ToArray(); }
            }
        }
        private static byte[] ReadCompressed(string name) {
            using (var input = new MemoryStream(Read(name + ".gz")))
            using (var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
            using (var output = new MemoryStream()) { gzip.CopyTo(output); return output.ToArray(); }
        }
        /// <summary>
        /// Extracts the loader into a folder named by the SHA-256 hex of its decompressed bytes, so
        /// each distinct loader gets its own folder and an existing copy is reused. The path is
        /// checked with RejectLinks before and after writing.
        /// </summary>
        internal static string PrepareLoader(string root) {
            byte[] expected = ReadCompressed(Loader), actual;
            using (var hash = SHA256.Create()) actual = hash.ComputeHash(expected);
            string digest = WebsiteLoginClient.Hex(actual), directory = Path.Combine(root, "loader", digest);
            string path = Path.Combine(directory, Loader);
            LauncherCore.RejectLinks(path);
            Directory.CreateDirectory(directory);
            if (!File.Exists(path)) LauncherCore.AtomicWrite(path, expected);
            LauncherCore.RejectLinks(path);
            // Full byte comparison: an existing file with other contents raises IOException
            // instead of being overwritten.
            if (!File.ReadAllBytes(path).SequenceEqual(expected)) throw new IOException("启动器网页组件校验失败。");
            return directory;
        }
        /// <summary>
        /// Ordinal keys match the exact simple names tested in the resolver.
        /// </summary>
        private static readonly Dictionary<string, Assembly> LoadedAssemblies = new Dictionary<string, Assembly>(StringComparer.Ordinal);
    }
}
