/*
 * Wraps a LauncherCore instance for a single game: it classifies an install directory into an
 * InstallPhase, decides whether a managed install is needed, checks release versions, prepares
 * files and starts the game. Inspect reads the installed version, and reads the prepared version
 * only when the directory holds no install, then builds an Installation from both. Launching runs
 * from LaunchPrepared to LaunchWithGameAccess. That method reads the account afresh, finds the
 * role with the requested id that the account owns, and passes a start delegate to
 * LaunchAdmission.StartVerified. The delegate opens a tunnel and starts the game against a
 * loopback port. Every instance method shares the one core.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Privovex.Launcher;

namespace RalriVo {
    internal sealed class BlockEnglishGame {
        /// <summary>
        /// Derives the phase from two version strings. With no installed version the phase is
        /// Missing or Prepared, depending on whether a prepared version exists. Otherwise it is
        /// Update when the current release carries a different version, and Ready in every other
        /// case. For example, installed "1.2" with current "1.3" gives Update, and installed "1.2"
        /// with a null current gives Ready.
        /// </summary>
        internal sealed class Installation {
            internal readonly InstallPhase Phase;
            internal readonly string InstalledVersion;
            /// <summary>
            /// Prepared and Missing do not count as installed, even though Prepared has files on
            /// disk.
            /// </summary>
            internal bool IsInstalled {
                get { return Phase==InstallPhase.Ready || Phase==InstallPhase.Update; }
            }

            internal Installation(string version,string prepared,Release current) {
                // The placeholder string is treated exactly like a null or empty version.
                InstalledVersion=string.IsNullOrEmpty(version) || version=="尚未安装" ?
                    null : version;
                if(InstalledVersion==null) {
                    Phase=string.IsNullOrEmpty(prepared) ? InstallPhase.Missing
                        : InstallPhase.Prepared;
                    return;
                }
                // This is plain string inequality, not an ordering, so an older current release
                // also yields Update, and "1.2" against "1.2.0" does too.
                Phase=current!=null && !string.IsNullOrEmpty(current.version) &&
                    InstalledVersion!=current.version ? InstallPhase.Update
                    : InstallPhase.Ready;
            }
        }

        private readonly LauncherCore core=new LauncherCore();
        internal const string PreparedNotice=
            "文件已下载。点「完成安装」继续，已下载的文件会保留。";
        internal const string InstallNotice=
            "请先安装或修复游戏。已装过的玩家可以在游戏设置中选择原来的游戏目录。";
        internal const string PurchaseUrl=
            "https://www.minecraft.net/zh-hans/store/minecraft-java-bedrock-edition-pc";
        internal static string DefaultDirectory(string appData) {
            return Path.Combine(appData,"client");
        }
        internal Installation Inspect(string directory,Release current) {
            string version=LauncherCore.InstalledVersion(directory);
            // The prepared version is read only for the placeholder result, so a null or empty
            // installed version leaves prepared null and always ends as Missing.
            string prepared=version=="尚未安装" ?
                LauncherCore.PreparedGameVersion(directory) : null;
            return new Installation(version,prepared,current);
        }
        /// <summary>
        /// A managed install is required for Prepared, or for Missing when the directory has no
        /// managed install history. Ready and Update never require it.
        /// </summary>
        internal bool RequiresManagedInstall(InstallPhase phase,string directory) {
            return phase==InstallPhase.Prepared ||
                (phase==InstallPhase.Missing &&
                !LauncherCore.HasManagedInstallHistory(directory));
        }
        internal Release ReadRelease(CancellationToken token) {
            return core.CheckRelease(token);
        }
        internal Release ReadInstallRelease(CancellationToken token){return core.CheckInstallRelease(token);}
        internal bool IsRunning(string directory) {
            return core.IsGameRunning(directory);
        }
        internal CloseGameResult ForceClose(string directory) {
            return core.ForceCloseGame(directory);
        }
        internal string InstallManaged(string directory,Release chosen,
                Action<ProgressInfo> report,Action commit,CancellationToken token) {
            return core.InstallManagedFirstGame(directory,chosen,report,commit,token);
        }
        internal void Verify(string directory,Action<ProgressInfo> report,CancellationToken token) {
            LauncherCore.VerifyInstalledFully(directory,report,token);
        }
        internal void EnsureCurrentInstall(Release install,Release current) {
            // The comparison uses System.Version, so "1.10" ranks above "1.9", and an unparsable
            // version string throws. It throws only when current is strictly newer; an equal or
            // older current passes. The install argument must not be null.
            if(current!=null && new Version(current.version)>new Version(install.version))
                throw new FirstInstallUnavailable("游戏刚有新版，请重新点安装。");
        }
        internal void Prepare(string directory,Release release,
                Action<ProgressInfo> report,CancellationToken token) {
            // The running check happens before any file work. The cancellation checks before and
            // after PrepareGame make a cancel during preparation surface as
            // OperationCanceledException, even if PrepareGame returns normally.
            if(core.IsGameRunning(directory))
                throw new InvalidOperationException(
                    "此目录的游戏正在运行，请先退出游戏再安装或启动。");
            token.ThrowIfCancellationRequested();
            core.PrepareGame(directory,release,report,token);
            token.ThrowIfCancellationRequested();
        }
        internal static bool IsRole(GameRole role) {
            return role!=null && role.game=="mc";
        }
        internal static bool HasPlatformRole(StudentAccount account) {
            // Both conditions must hold on the same role: game "mc" and instance "nas-mc".
            return account!=null && account.roles!=null &&
                account.roles.Any(role=>IsRole(role) && role.instance=="nas-mc");
        }
        internal static bool IsValidNickname(string nickname) {
            // Accepts 1 to 16 ASCII letters, digits or underscores. \A and \z anchor the whole
            // string, so a trailing newline fails, and null becomes "" and fails the length
            // minimum.
            return Regex.IsMatch(nickname??"","\\A[A-Za-z0-9_]{1,16}\\z");
        }
        internal LauncherState ReadAdmission(AccountClient client,string token) {
            return client.GetLauncherState(token);
        }
        internal void LaunchPrepared(Preferences options,Release release,
                AccountClient client,string session,string roleId,
                Action<ProgressInfo> report,CancellationToken token) {
            report(new ProgressInfo{ Message="快检完成，核实角色后启动…",Percent=100 });
            LaunchWithGameAccess(roleId,
                () => client.Me(session),
                () => ReadAdmission(client,session),
                owned => {
                    // Runs only when StartVerified invokes the start delegate. The tunnel is
                    // opened for the owned role's id, and the game is pointed at the returned
                    // local port.
                    int port=client.StartTunnel(session,owned.id);
                    return core.StartGame(options.GameDirectory,owned.name,
                        options.MemoryMb,options.Language,release,
                        "127.0.0.1:"+port,token);
                },
                token);
        }
        /// <summary>
        /// Ownership is checked against a freshly read account, not against anything the caller
        /// holds. A null account, null roles or no role with the given id throws IOException before
        /// any admission read or start takes place.
        /// </summary>
        internal static void LaunchWithGameAccess(string roleId,
                Func<StudentAccount> readRoles,Func<LauncherState> readAdmission,
                Func<GameRole,System.Diagnostics.Process> start,CancellationToken token) {
            token.ThrowIfCancellationRequested();
            StudentAccount account=readRoles();
            GameRole owned=account==null || account.roles==null ? null : account.roles.FirstOrDefault(
                role=>IsRole(role) && role.id==roleId);
            if(owned==null) throw new IOException("当前角色不属于此登录账号。");
            LaunchAdmission.StartVerified(readAdmission,
                () => { token.ThrowIfCancellationRequested(); return start(owned); });
        }
        internal static ServerStatus Probe(Release release) {
            // A null release passes a null account, and CancellationToken.None means the probe
            // cannot be cancelled.
            return LauncherCore.ProbeServer(release==null ? null : release.account,CancellationToken.None);
        }
    }
}
