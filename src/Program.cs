/*
 * Declares the data shapes for preferences, release manifests, progress and server status, plus
 * the process entry point and desktop-shortcut creation. Main checks command-line modes first:
 * version print, account tunnel, quiz preview and self-update each run without any window and
 * return an exit code. Otherwise a per-session mutex keeps a single launcher open, and the form
 * runs under it. On a plain launch with no arguments, shortcuts are created on a background STA
 * thread after the window shows. Each shortcut is staged in a random folder and renamed into
 * place, so an existing entry is never overwritten.
 */
using System;
using System.IO;
using System.Net.Cache;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalriVo
{
    /// <summary>
    /// Field initialisers give defaults: English language, 2048 MB of memory, empty strings for
    /// identity and session fields.
    /// </summary>
    public sealed class Preferences
    {
        public string GameDirectory;
        public string Nickname = "";
        public string AccountLogin = "";
        public bool SessionRemembered;
        public long SessionExpiresUtc;
        public string Language = "en_us";
        public int MemoryMb = 2048;
        public bool MinimizeToTray;
        public bool NewMessageSound;
        public string SessionToken = "";
        public string ProtectedSessionToken = "";
        public string SessionProvider = "";
        public string SelectedRoleId = "";
        public int FirstInstallSource;
    }

    public sealed class PackageInfo
    {
        public string url;
        public string sha256;
        public long size;
    }

    public sealed class LauncherInfo
    {
        public string version;
        public string url;
        public string sha256;
        public long size;
    }

    public sealed class FileEntry
    {
        public string path;
        public string sha256;
        public long size;
    }

    public sealed class LaunchProfile
    {
        public string javaPath;
        public string[] classpath;
        public string mainClass;
        public string assetIndex;
        public string[] jvmArgs;
        public string[] gameArgs;
    }

    public sealed class Release
    {
        public int schema;
        public string version;
        public string gameVersion;
        public int protocol;
        public string serverHost;
        public int serverPort;
        public AccountPlatform account;
        public string notes;
        public string serverGameplayVersion;
        public PackageInfo package;
        public LauncherInfo launcher;
        public FileEntry[] files;
        public LaunchProfile launch;
        public string splitPlanSha256;
        public int splitSequence;

        /// <summary>
        /// Internal members hold data alongside the public manifest fields: where the release came
        /// from and its raw bytes and signature.
        /// </summary>
        internal ReleaseOrigin Origin;
        internal byte[] Raw;
        internal byte[] Signature;
    }

    public sealed class ProgressInfo
    {
        public string Message;
        public int Percent;
        public long Bytes;
        public long TotalBytes;
    }

    public sealed class ServerStatus
    {
        public bool Online;
        public string Version;
        public int Players;
        public int MaxPlayers;
        public int Protocol;
        public string Error;
    }

    public sealed class CloseGameResult
    {
        public int Stopped;
        public int Failed;
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Each mode requires an exact argument count; any other combination falls through to
            // the normal UI.
            if (args.Length == 1 && args[0] == "--version")
            {
                Console.WriteLine(LauncherCore.AppVersion);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--account-tunnel")
            {
                return AccountTunnel.Run();
            }
            if (args.Length == 2 && args[0] == "--quiz-preview")
            {
                return QuizPreview.Run(args[1]);
            }
            // --apply-update takes exactly two arguments; a nonzero result is shown to the user
            // and returned as the exit code.
            if (args.Length == 3 && args[0] == "--apply-update")
            {
                int updateResult = LauncherCore.ApplySelfUpdate(args[1], args[2]);
                if (updateResult != 0)
                {
                    MessageBox.Show("启动器更新没有完成（代码 " + updateResult + "）。原程序或 .previous 备份仍在，请重新打开原启动器或从下载页下载最新版。",
                        "鼓捣启动器 · 更新");
                }
                return updateResult;
            }
            bool created;
            // The Local\ prefix scopes the mutex to the current session; it stays held until
            // Application.Run returns and the using block ends.
            using (var instance = new Mutex(true, @"Local\RalriVoLauncher", out created))
            {
                if (!created)
                {
                    MessageBox.Show("鼓捣启动器已经打开，请切回原窗口。", "鼓捣启动器");
                    return 0;
                }
                SocialWebPackage.Register();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // UI-thread exceptions become a warning box, and the message loop keeps running
                // instead of the process ending.
                Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
                {
                    MessageBox.Show(e.Exception.Message, "操作未完成",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                };
                using (var form = new LauncherForm(false))
                {
                    // Only a plain launch registers shortcuts; Shown fires after the window is
                    // first displayed, so creation doesn't delay startup.
                    if (args.Length == 0)
                    {
                        form.Shown += delegate { LauncherShortcuts.RegisterAfterShowingWindow(Application.ExecutablePath); };
                    }
                    Application.Run(form);
                }
                return 0;
            }
        }
    }

    /// <summary>
    /// COM class for the Windows shell link object; new ShellLink() creates the COM instance.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }

    static partial class LauncherShortcuts
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void SHChangeNotify(int eventId, uint flags,
            string path, IntPtr item);

        /// <summary>
        /// Method order must match the native IShellLinkW vtable exactly, since calls bind by slot;
        /// reordering or removing a member calls the wrong function.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
                int capacity, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idl);
            void SetIDList(IntPtr idl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int capacity);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int capacity);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int capacity);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
            void GetHotkey(out short key);
            void SetHotkey(short key);
            void GetShowCmd(out int command);
            void SetShowCmd(int command);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
                int capacity, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
            void Resolve(IntPtr window, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
        }

        internal static void RegisterAfterShowingWindow(string executable)
        {
            // STA apartment suits the shell COM objects; background status keeps the thread from
            // holding the process open after the form closes.
            var worker = new Thread(delegate()
            {
                RegisterInKnownFolder(Environment.SpecialFolder.Programs, executable);
                RegisterInKnownFolder(Environment.SpecialFolder.DesktopDirectory, executable);
            });
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        private static void RegisterInKnownFolder(Environment.SpecialFolder knownFolder, string executable)
        {
            // Swallowing these lets one failing folder leave the other untouched and keeps an
            // exception from ending the process through the worker thread.
            try { TryCreateShortcut(Environment.GetFolderPath(knownFolder), executable); }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        internal static bool TryCreateShortcut(string folder, string executable)
        {
            // Preconditions: an existing folder and an absolute path to an existing .exe;
            // otherwise nothing is touched.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
                || string.IsNullOrEmpty(executable) || !Path.IsPathRooted(executable)
                || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(executable))
            {
                return false;
            }
            var finalPath = Path.Combine(folder, "鼓捣启动器.lnk");
            // An existing file or folder with the shortcut name is left alone, so a user's own
            // shortcut is never replaced.
            if (File.Exists(finalPath) || Directory.Exists(finalPath))
            {
                return false;
            }
            // Staging inside the destination folder keeps File.Move a same-volume rename.
            var temporaryFolder = Path.Combine(folder,
                ".privovex-shortcut-" + Guid.NewGuid().ToString("N"));
            var temporaryPath = Path.Combine(temporaryFolder, "shortcut.lnk");
            bool folderCreated = false;
            object shell = null;
            try
            {
                Directory.CreateDirectory(temporaryFolder);
                // Set only after creation succeeds, so cleanup never deletes a folder this call
                // didn't make.
                folderCreated = true;
                shell = new ShellLink();
                var link = (IShellLinkW)shell;
                link.SetPath(executable);
                link.SetDescription("鼓捣启动器");
                link.SetWorkingDirectory(Path.GetDirectoryName(executable));
                link.SetIconLocation(executable, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Save(temporaryPath, false);
                // Do not overwrite or follow a path that another process created
                // in the same directory while we were preparing the link.
                File.Move(temporaryPath, finalPath);
                // Reached only when the move succeeded; if finalPath appeared meanwhile, File.Move
                // throws IOException and the result is false. The notification tells the shell a
                // new item exists at finalPath.
                SHChangeNotify(0x00000002, 0x00000005, finalPath, IntPtr.Zero);
                return true;
            }
            catch (COMException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (SecurityException) { return false; }
            finally
            {
                // Releases the COM reference deterministically rather than waiting for
                // finalisation.
                if (shell != null
                    && Marshal.IsComObject(shell))
                {
                    Marshal.ReleaseComObject(shell);
                }
                if (folderCreated)
                {
                    // Cleanup is deliberately confined to our randomly
                    // named staging path, never the user's destination.
                    try
                    {
                        // The staging file remains only if the move didn't happen;
                        // Directory.Delete needs an empty folder, and any failure here is ignored.
                        if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                        Directory.Delete(temporaryFolder);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (SecurityException) { }
                }
            }
        }
    }
}
