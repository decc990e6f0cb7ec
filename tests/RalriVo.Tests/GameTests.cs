/*
 * Drives the launcher window end to end against local release, package, account and game services,
 * one job per test, and checks labels, tooltips, saved preferences, files in the game folder and
 * the processes it starts. Most tests first reset the services and give the launcher fresh app
 * data, then do their steps inside Ui.Run. Helpers click named controls and wait for the form's
 * busy flag to clear, so each step finishes before the next assertion. Child processes are found
 * by scanning /proc, so the process checks need Linux, and the tests that start processes kill
 * them in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RalriVo.FirstInstall;
using Xunit;

namespace RalriVo.Tests {
    // The release channel and the game, from the window against the release, package and game stand-ins
    // (stubs/StandIns/Releases.cs, Official.cs, stubs/GameStandIn). Each test is one job as a student does it.
    public sealed class GameTests {
        /// <summary>
        /// The last part of the full-verify failure message, which
        /// FullVerifyPassesOnAGoodInstallAndFailsOnAChangedFile expects right after the fixed
        /// prefix.
        /// </summary>
        const string InstallNotice = "请先安装或修复游戏。已装过的玩家可以在游戏设置中选择原来的游戏目录。";

        // A game folder as a student picks it. One holding only the managed marker is a folder the launcher
        // installed into before (LauncherCore.Sync accepts it), so 安装 / 修复 fills it from the signed package.
        internal static string GameFolder(bool managed) {
            // Ten hex characters of a fresh GUID keep each test's folder apart from every other
            // run. The folder is not deleted afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "ralrivo-game-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(folder);
            // The marker file's name and first line are what mark the folder as managed, so an
            // install or repair may write into it.
            if (managed) File.WriteAllText(Path.Combine(folder, ".mc-english-managed"), "RalriVo managed client v1\n");
            return folder;
        }

        // What the folder picker's OK runs (Mono's FolderBrowserDialog can't be pointed at a folder from a test).
        static void ChooseFolder(LauncherForm form, string folder) {
            Ui.Call(form, "UseGameDirectory", folder);
        }

        // The release stand-in's control routes answer in plain text.
        internal static string Control(string route, object body = null) {
            using (var client = new WebClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // A null body is sent as an empty JSON object, so every control route gets a POST
                // with valid JSON. The reply is trimmed so that routes such as "publish" return a
                // bare version string that can be compared with InstalledVersion.
                return client.UploadString(StandIn.Releases + route, new JavaScriptSerializer().Serialize(body ?? new object())).Trim();
            }
        }

        static string ChannelFile(string name) {
            // Reads a named release-channel file as UTF-8 text, the same file the launcher reads,
            // so expected values such as the version come from the channel and are not written
            // into the test.
            using (var client = new WebClient { Encoding = Encoding.UTF8 }) return client.DownloadString("https://launcher.example/mc-access/" + name);
        }

        static void Click(LauncherForm form, string button) {
            Ui.Find<Button>(form, button).PerformClick();
        }

        static void Finish(LauncherForm form) {
            // Waits on the form's private busy flag, not on a label, because status text can
            // change several times during one operation. The two-minute limit leaves time for
            // package downloads.
            Ui.Until(() => !Ui.Get<bool>(form, "busy"), "the operation", 120000);
        }

        static string Text(LauncherForm form, string control) {
            return Ui.Find<Control>(form, control).Text;
        }

        static string Tip(LauncherForm form, string control) {
            // Reads the hint that the form's "tips" ToolTip holds for the control, which is where
            // block reasons and refusal details appear.
            return Ui.Get<ToolTip>(form, "tips").GetToolTip(Ui.Find<Control>(form, control));
        }

        // Fills a managed folder from the signed package with 安装 / 修复 in the settings view.
        static void Install(LauncherForm form, string folder) {
            // The folder is chosen first so that repair targets it. Finish must come before
            // backButton, because the main view's version label only says "已安装" once the repair
            // has ended.
            ChooseFolder(form, folder);
            Click(form, "settingsButton");
            Click(form, "repairButton");
            Finish(form);
            Click(form, "backButton");
            Assert.Equal("已安装", Text(form, "versionLabel"));
        }

        static string VersionOf(string manifest) {
            // DeserializeObject gives a Dictionary for a JSON object. The casts throw if the
            // manifest is not an object or its "version" is not a string, which fails the test.
            return (string)((System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(manifest))["version"];
        }

        static string InstalledVersion(string folder) {
            // The installed release is read from the record the install writes into the folder,
            // not from the window.
            return VersionOf(File.ReadAllText(Path.Combine(folder, ".installed-release.json")));
        }

        // The processes started from here (game stand-in, account tunnel, launcher update) whose command line holds `marker`.
        internal static int[] Started(string marker, bool childrenOnly = true) {
            // The process id is compared as text, because the /proc directory names are strings.
            string self = Process.GetCurrentProcess().Id.ToString();
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Where(pid => {
                try {
                    // The parent id is taken after the last ')' because the command name in
                    // parentheses may hold spaces. For "1234 (mono) S 1000 …" the rest is "S 1000
                    // …", so field 0 is the state and field 1 is the parent "1000".
                    string parent = File.ReadAllText("/proc/" + pid + "/stat").Split(')').Last().Trim().Split(' ')[1];
                    // cmdline arguments are separated by NUL bytes. Turning those into spaces lets
                    // a marker such as "--apply-update 42 …" match across several arguments.
                    return (!childrenOnly || parent == self) && pid != self && File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ').Contains(marker);
                } catch (IOException) { return false; }
            }).Select(int.Parse).ToArray();
        }

        internal static void Stop(string marker, bool childrenOnly = true) {
            // A process can end between the scan and GetProcessById, which then throws
            // ArgumentException, so that case is ignored. Each kill waits up to five seconds for
            // the process to end.
            foreach (int pid in Started(marker, childrenOnly))
                try { using (Process process = Process.GetProcessById(pid)) { process.Kill(); process.WaitForExit(5000); } } catch (ArgumentException) { }
        }

        // A platform sign-in's play time is read by the status timer's work (every 20 s); it is run here at once.
        static void SignIn(LauncherForm form, string student) {
            StandIn.SignIn(form, student);
            // The probe is called by hand so the play time from the sign-in shows at once, without
            // waiting 20 s for the status timer.
            Ui.Call(form, "ProbeServerAsync");
        }

        // Clicks a button that opens a modal window and hands that window to `act` (which closes it).
        static void ClickIntoDialog(LauncherForm form, string button, string title, Action<Form> act) {
            // The timer starts before the click because PerformClick does not return while the
            // modal dialog is open. A Windows Forms timer still ticks in the dialog's own message
            // loop, so the tick finds the window every 100 ms by matching its title.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible && open.Text == title);
                if (dialog == null) return;
                // The timer is stopped and disposed before act runs, so closing the dialog cannot
                // lead to a second tick calling act again.
                timer.Stop(); timer.Dispose();
                act(dialog);
            };
            timer.Start();
            Click(form, button);
        }

        [Fact]
        public void StartShowsTheSignedReleaseAndRefusesATamperedSignature() {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                // The tamper request goes in before the window exists, so the window's first
                // channel read is the one that gets the changed signature.
                Control("tamper-release-sig");
                SocialWebPackage.Register();
                using (var form = new LauncherForm(false)) {
                    // The start-up read gets a signature with one bit flipped; the server probe right after reads
                    // the channel again and gets the good one. What the window said in between is kept here.
                    string refused = null;
                    // Handles every text change on the label, so the refusal is caught even though
                    // the next probe soon replaces it with the online text.
                    Ui.Find<Control>(form, "serverLabel").TextChanged += delegate {
                        if (Text(form, "serverLabel") == "●  方块英语版本暂时不可用")
                            form.BeginInvoke(new Action(delegate { refused = Tip(form, "serverLabel") + " | " + Text(form, "notesBox"); }));
                    };
                    form.Show();
                    Ui.Until(() => Text(form, "serverLabel").StartsWith("●  服务器在线", StringComparison.Ordinal), "the signed release");
                    // If the refusal text never appeared, refused stays null and this assertion
                    // fails.
                    Assert.Equal("暂时连不上方块英语，请检查网络后重试。 | 启动器 1.4.30 · 游戏另外安装", refused);
                }
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    // The expected version comes from the channel's own release file, so these
                    // assertions hold for any version the service publishes.
                    string version = VersionOf(ChannelFile("release.json"));
                    Click(form, "settingsButton");
                    string shown = null;
                    // The diagnostics window's one text box is read and its one button clicked.
                    // Single throws if there is not exactly one of each.
                    ClickIntoDialog(form, "diagnosticsButton", "版本与诊断", dialog => {
                        shown = dialog.Controls.OfType<TextBox>().Single().Text;
                        dialog.Controls.OfType<Button>().Single().PerformClick();
                    });
                    // The diagnostics text uses "\r\n" line breaks. The package version and the
                    // server gameplay version both show the version read from the channel.
                    Assert.Contains("服务器玩法：" + version + "\r\n启动器版本：1.4.30\r\nMinecraft：26.3\r\n客户端安装包：" + version, shown);
                    Assert.Contains("方块英语 " + version + "（本机替身发布）：游戏 26.3，协议 777。", shown);
                    Assert.Equal(shown, Text(form, "notesBox"));
                }
            });
        }

        [Fact]
        public void ChoosingAFolderShowsItsState() {
            StandIn.Reset();
            Ui.FreshAppData();
            // Three folders: an empty one, an unmanaged one that is given first-install records
            // below, and a managed one that Install fills.
            string empty = GameFolder(false), prepared = GameFolder(false), installed = GameFolder(true);
            // A folder whose first-install files are in place keeps the signed split layout as its record.
            File.WriteAllText(Path.Combine(prepared, ".prepared-release.json"), ChannelFile("game-install-files.json"));
            File.WriteAllText(Path.Combine(prepared, ".prepared-release.sig"), ChannelFile("game-install-files.sig"));
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    ChooseFolder(form, empty);
                    // Four controls are compared as one array, so a failure shows the whole state
                    // of the view at once.
                    Assert.Equal(new[] { "尚未安装", "选游戏目录", "安装游戏", "这个目录没有已安装的游戏，仍可在此安装。" },
                        new[] { Text(form, "versionLabel"), Text(form, "installFolderLink"), Text(form, "syncButton"), Text(form, "statusLabel") });
                    ChooseFolder(form, prepared);
                    Assert.Equal(new[] { "游戏文件已装好", "更换目录…", "完成安装", "文件已下载。点「完成安装」继续，已下载的文件会保留。" },
                        new[] { Text(form, "versionLabel"), Text(form, "installFolderLink"), Text(form, "syncButton"), Text(form, "statusLabel") });
                    Install(form, installed);
                    // Switching to the empty folder and back checks that the installed state is
                    // read from the folder again, not carried over from before.
                    ChooseFolder(form, empty);
                    ChooseFolder(form, installed);
                    Assert.Equal(new[] { "已安装", "更换目录…", "已找到游戏，可以开始。" },
                        new[] { Text(form, "versionLabel"), Text(form, "installFolderLink"), Text(form, "statusLabel") });
                    Assert.True(Ui.Find<Button>(form, "playButton").Visible);
                    // One click of 检查更新 reads the game's release as well as the launcher's.
                    Control("publish");
                    Click(form, "checkUpdatesButton");
                    Finish(form);
                    Assert.Equal(new[] { "有游戏更新", "更新游戏", "发现启动器新版 1.4.31。点「更新启动器」。" },
                        new[] { Text(form, "versionLabel"), Text(form, "syncButton"), Text(form, "statusLabel") });
                }
            });
        }

        // On this machine the first install stops at LauncherCore.FirstInstallRoot's Windows drive rule;
        // the two tests after it follow it past that rule against the stand-in sources.
        [Fact]
        public void FirstInstallIntoAnEmptyFolderStopsAtTheWindowsDriveRule() {
            StandIn.Reset();
            string settings = Ui.FreshAppData();
            string folder = GameFolder(false);
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    ChooseFolder(form, folder);
                    Click(form, "settingsButton");
                    // Index 1 of the source box picks a first-install source other than the
                    // default one, and the assertion on preferences.json below checks that the
                    // change was saved at once.
                    Ui.Find<ComboBox>(form, "firstInstallSourceBox").SelectedIndex = 1;
                    Click(form, "backButton");
                    Assert.Equal("安装游戏", Text(form, "syncButton"));
                    Click(form, "syncButton");
                    Finish(form);
                    // The install stops before writing anything: the folder stays empty and the
                    // version label still says not installed.
                    Assert.Equal("安装未完成：请选一个短一些的本机游戏目录。", Text(form, "statusLabel"));
                    Assert.Contains("\"FirstInstallSource\":1", File.ReadAllText(Path.Combine(settings, "preferences.json")));
                    Assert.Empty(Directory.GetFileSystemEntries(folder));
                    Assert.Equal("尚未安装", Text(form, "versionLabel"));
                }
            });
        }

        // The first install past the drive rule, against the stand-in's signed files and official sources.
        [Fact]
        public void FirstInstallChecksTheServedPlanAndRefusesAChangedOne() {
            // The launcher core is used without a window, so these checks read the release and the
            // split-install job straight from the channel.
            var core = new LauncherCore();
            Release current = core.CheckRelease(CancellationToken.None);
            SplitInstallJob job = core.CheckSplitInstall(CancellationToken.None);
            Assert.Equal(current.version, job.Layout.version);
            Assert.Contains("runtime/bin/javaw.exe", job.Layout.files.Select(file => file.path));
            // The files under "game/" in the signed layout and the keys of the official-source
            // plan must be the same set. Both sides are sorted so that order does not matter.
            Assert.Equal(job.Layout.files.Where(file => file.path.StartsWith("game/", StringComparison.Ordinal)).Select(file => file.path).OrderBy(path => path),
                job.Plan.Vanilla.Keys.OrderBy(path => path));
            Assert.Equal(SourceFile.Temurin25().Url, job.Plan.Runtime.Url);

            byte[] plan = Encoding.UTF8.GetBytes(ChannelFile("game-install-files-sources.json"));
            byte[] contract = Encoding.UTF8.GetBytes(ChannelFile("game-install-files-contract.json"));
            byte[] signature = Convert.FromBase64String(ChannelFile("game-install-files-contract.sig"));
            string key = LauncherCore.PublicKey();
            // The contract, key, version, game version "26.3", protocol 777 and the last argument
            // 1 stay fixed. Only the plan bytes or the signature change, and the lambda returns
            // the message of the InvalidDataException it expects.
            Func<byte[], byte[], string> verify = (changedPlan, changedSignature) => Assert.Throws<InvalidDataException>(() =>
                SplitSourcePlan.Verify(changedPlan, contract, changedSignature, key, current.version, "26.3", 777, 1)).Message;
            byte[] changed = (byte[])plan.Clone();
            // The first ASCII '3' in the plan becomes '4'. The plan must hold a '3', or IndexOf
            // returns -1 and the write throws.
            changed[Array.IndexOf(changed, (byte)'3')] = (byte)'4';
            // A plan changed by one byte fails with the plan-and-signature mismatch message, while
            // a signature with one bit flipped fails with the bad-signature message below.
            Assert.Equal("首装来源清单与签名不一致。", verify(changed, signature));
            byte[] flipped = (byte[])signature.Clone();
            flipped[0] ^= 1;
            Assert.Equal("首装来源签名不正确，已停止下载。", verify(plan, flipped));
            // The untouched inputs pass, and the plan digest from the check matches the digest of
            // the job the core built.
            Assert.Equal(job.Plan.PlanDigest, SplitSourcePlan.Verify(plan, contract, signature, key, current.version, "26.3", 777, 1).PlanDigest);
        }

        [Fact]
        public void FirstInstallSourcesResumeWithARange() {
            SplitInstallJob job = new LauncherCore().CheckSplitInstall(CancellationToken.None);
            SourceFile client = job.Plan.Vanilla["game/versions/26.3/26.3.jar"];
            // From offset 0 the reply must be 200 with the whole length, and from a later offset
            // it must be 206. For a size of 1000 and offset 100 that means Content-Length "900"
            // and Content-Range "bytes 100-999/1000".
            Func<SourceFile, long, byte[]> read = (file, offset) => {
                using (BinaryReply reply = OfficialHttp.Open(file, offset, CancellationToken.None))
                using (var memory = new MemoryStream()) {
                    Assert.Equal(offset == 0 ? 200 : 206, reply.Status);
                    Assert.Equal((file.Size - offset).ToString(), reply.Headers["Content-Length"]);
                    if (offset > 0) Assert.Equal("bytes " + offset + "-" + (file.Size - 1) + "/" + file.Size, reply.Headers["Content-Range"]);
                    reply.Body.CopyTo(memory);
                    return memory.ToArray();
                }
            };
            byte[] whole = read(client, 0);
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
                Assert.Equal(client.Digest, BitConverter.ToString(sha1.ComputeHash(whole)).Replace("-", "").ToLowerInvariant());
            // A saved part continues from its length, from the main source (官方主源) or the backup (官方备用).
            Assert.Equal(whole.Skip(100), read(client, 100));
            Assert.Equal(whole.Skip(200), read(client.OfficialClientBackup(), 200));
            // 自动 measures both official sources of the client jar.
            Assert.NotNull(OfficialHttp.MeasureClientPrefix(client, CancellationToken.None));
            Assert.NotNull(OfficialHttp.MeasureClientPrefix(client.OfficialClientBackup(), CancellationToken.None));
        }

        [Fact]
        public void RepairResumesAnInterruptedDownloadAndUpdateBringsTheNewVersion() {
            StandIn.Reset();
            Ui.FreshAppData();
            string folder = GameFolder(true);
            Ui.Run(delegate {
                string version;
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    ChooseFolder(form, folder);
                    Assert.Equal("尚未安装", Text(form, "versionLabel"));
                    // The package service is told to cut the download after 3000 bytes, so the
                    // first repair fails partway and leaves a partial file.
                    Control("cut-package", new { bytes = 3000 });
                    Click(form, "settingsButton");
                    Click(form, "repairButton");
                    Finish(form);
                    Assert.StartsWith("安装 / 修复未完成：", Text(form, "statusLabel"));
                    // Exactly one ".zip.part" file must be left, with exactly the 3000 bytes
                    // received. That is the length the second repair resumes from.
                    Assert.Equal(3000, new FileInfo(Directory.GetFiles(Path.Combine(folder, ".download-cache"), "*.zip.part").Single()).Length);
                    Click(form, "repairButton");
                    Finish(form);
                    Assert.Equal("游戏准备好了。点击“开始游戏”进入服务器。", Text(form, "statusLabel"));
                    Assert.Equal("已安装", Text(form, "versionLabel"));
                    // After a successful repair the download cache is emptied and the runtime's
                    // javaw.exe is in place.
                    Assert.Empty(Directory.GetFiles(Path.Combine(folder, ".download-cache")));
                    Assert.True(File.Exists(Path.Combine(folder, "runtime", "bin", "javaw.exe")));
                    version = InstalledVersion(folder);
                }
                // "publish" returns the new version, which must differ from the installed one.
                string published = Control("publish");
                Assert.NotEqual(version, published);
                // At the next start the launcher reads the new release; the saved folder now has an update.
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    // The folder saved by the first window is read back by the second one, which
                    // reports an update without any folder being chosen again.
                    Assert.Equal(folder, Text(form, "directoryBox"));
                    Assert.Equal("有游戏更新", Text(form, "versionLabel"));
                    // This time the cut is at 2500 bytes. After the failed update the button still
                    // offers the update, and clicking it again finishes it.
                    Control("cut-package", new { bytes = 2500 });
                    Click(form, "syncButton");
                    Finish(form);
                    Assert.StartsWith("安装 / 修复未完成：", Text(form, "statusLabel"));
                    Assert.Equal("更新游戏", Text(form, "syncButton"));
                    Click(form, "syncButton");
                    Finish(form);
                    Assert.Equal("已安装", Text(form, "versionLabel"));
                    Assert.Equal(published, InstalledVersion(folder));
                    // The update keeps exactly one backup of the previous install record, found
                    // anywhere under ".backups".
                    Assert.Single(Directory.GetFiles(Path.Combine(folder, ".backups"), ".installed-release.json", SearchOption.AllDirectories));
                }
            });
        }

        [Fact]
        public void FullVerifyPassesOnAGoodInstallAndFailsOnAChangedFile() {
            StandIn.Reset();
            Ui.FreshAppData();
            string folder = GameFolder(true);
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    Install(form, folder);
                    Click(form, "settingsButton");
                    Click(form, "fullVerifyButton");
                    Finish(form);
                    Assert.Equal("完整校验通过。没有下载或改动文件。", Text(form, "statusLabel"));
                    string changed = Path.Combine(folder, "game", "libraries", "org", "lwjgl", "lwjgl", "3.3.3", "lwjgl-3.3.3.jar");
                    byte[] bytes = File.ReadAllBytes(changed);
                    // Flips one bit in the middle byte of a library jar, so its size stays the
                    // same and only its content differs.
                    bytes[bytes.Length / 2] ^= 1;
                    File.WriteAllBytes(changed, bytes);
                    Click(form, "fullVerifyButton");
                    Finish(form);
                    Assert.Equal("完整校验没有通过：" + InstallNotice, Text(form, "statusLabel"));
                    // 安装 / 修复 puts the signed file back.
                    Click(form, "repairButton");
                    Finish(form);
                    Click(form, "fullVerifyButton");
                    Finish(form);
                    Assert.Equal("完整校验通过。没有下载或改动文件。", Text(form, "statusLabel"));
                }
            });
        }

        [Fact]
        public void PlayWithTimeLeftStartsTheGameThroughTheAccountTunnel() {
            StandIn.Reset();
            Ui.FreshAppData();
            string folder = GameFolder(true);
            // The finally kills the game and tunnel processes even when an assertion fails, so
            // they do not outlive the test.
            try {
                Ui.Run(delegate {
                    using (LauncherForm form = StandIn.OpenLauncher()) {
                        Install(form, folder);
                        SignIn(form, "alice");
                        Click(form, "settingsButton");
                        // Both boxes are set to index 1. The launch record below shows these as a
                        // 2048 MB heap and the zh_cn game language.
                        Ui.Find<ComboBox>(form, "languageBox").SelectedIndex = 1;
                        Ui.Find<ComboBox>(form, "memoryBox").SelectedIndex = 1;
                        Click(form, "backButton");
                        Assert.True(Ui.Find<Button>(form, "playButton").Enabled);
                        Assert.Equal("开始游戏", Text(form, "playButton"));
                        Click(form, "playButton");
                        Finish(form);
                        Assert.Equal("游戏窗口正在打开。", Text(form, "statusLabel"));
                    }
                });
                string record = File.ReadAllText(Path.Combine(folder, "game", "launch-record.txt"));
                string response = Path.Combine(folder, ".launch-arguments.txt");
                // The launch goes through a response file passed with "@", and the record lists
                // that file's lines, starting with the heap options.
                Assert.StartsWith("arguments:\n@" + response + "\nresponse file " + response + ":\n\"-Xms512M\"\n\"-Xmx2048M\"\n", record);
                // The game is given a loopback quick-play address. Its port is read from the
                // record so the agent argument and the tunnel can be checked against it.
                int port = int.Parse(System.Text.RegularExpressions.Regex.Match(record, "\"--quickPlayMultiplayer\"\n\"127\\.0\\.0\\.1:([0-9]+)\"\n").Groups[1].Value);
                string agent = Path.Combine(folder, ".launcher-support", "disconnect-exit-agent.jar");
                Assert.Contains("\"-javaagent:" + agent + "=127.0.0.1:" + port + "\"", record);
                Assert.Contains("\"--username\"\n\"Alice_01\"", record);
                using (Stream resource = typeof(LauncherForm).Assembly.GetManifestResourceStream("RalriVo.DisconnectExitAgent.jar"))
                using (var memory = new MemoryStream()) { resource.CopyTo(memory); Assert.Equal(memory.ToArray(), File.ReadAllBytes(agent)); }
                Assert.Contains("lang:zh_cn", File.ReadAllLines(Path.Combine(folder, "game", "options.txt")));
                // The account tunnel this launcher started listens on the port the game was given.
                Assert.Single(Started("--account-tunnel"));
                // Connect throws if nothing is listening on the port, so this checks that the
                // tunnel is up, not just started.
                using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, port);
                Assert.Single(Started(Path.Combine(folder, "runtime", "bin", "javaw.exe")));
            } finally { Stop(folder); Stop("--account-tunnel"); }
        }

        [Fact]
        public void PlayWithTooLittleTimeShowsTheBlockReasonAndStartsNothing() {
            StandIn.Reset();
            Ui.FreshAppData();
            string folder = GameFolder(true);
            try {
                Ui.Run(delegate {
                    using (LauncherForm form = StandIn.OpenLauncher()) {
                        Install(form, folder);
                        SignIn(form, "bob");
                        // The player has 4 minutes left and needs 10 to enter, so the play button
                        // is disabled and the tooltip gives the reason.
                        string reason = "今日剩余 4 分钟，进游戏需要满 10 分钟。先答题攒积分，再用积分换时间。";
                        Assert.Equal("时间不足", Text(form, "playButton"));
                        Assert.False(Ui.Find<Button>(form, "playButton").Enabled);
                        Assert.Equal(reason, Tip(form, "playButton"));
                        Assert.Equal("今日剩余 4 分钟", Text(form, "timeLabel"));

                        // Alice had time when she signed in; the account service has none left when she starts.
                        SignIn(form, "alice");
                        Assert.True(Ui.Find<Button>(form, "playButton").Enabled);
                        // Alice's minutes are cut to 4 on the account service after she signed in,
                        // so the refusal shows that play checks the time again at start and does
                        // not use the value from sign-in.
                        StandIn.Post(StandIn.Accounts + "student", new { student = "alice", minutes = 4 });
                        Click(form, "playButton");
                        Finish(form);
                        Assert.Equal("游戏未能启动：" + reason, Text(form, "statusLabel"));
                        Assert.Equal("时间不足", Text(form, "playButton"));
                    }
                });
                // A refused start writes no launch record or response file and starts no tunnel.
                Assert.False(File.Exists(Path.Combine(folder, "game", "launch-record.txt")));
                Assert.False(File.Exists(Path.Combine(folder, ".launch-arguments.txt")));
                Assert.Empty(Started("--account-tunnel"));
            } finally { Stop(folder); Stop("--account-tunnel"); }
        }

        [Fact]
        public void ForceCloseSaysWhenNoGameRuns() {
            Ui.FreshAppData();
            string folder = GameFolder(true);
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    ChooseFolder(form, folder);
                    Click(form, "settingsButton");
                    Click(form, "closeGameButton");
                    // Closing the game is tracked by its own closingGame flag, not by busy, so the
                    // wait is on that flag.
                    Ui.Until(() => !Ui.Get<bool>(form, "closingGame"), "the close");
                    Assert.Equal("当前游戏目录没有正在运行的客户端。", Text(form, "statusLabel"));
                    Assert.Equal("强制关闭游戏", Text(form, "closeGameButton"));
                }
            });
        }

        [Fact]
        public void CheckUpdatesThenUpdateLauncherReplacesTheExeAndStartsIt() {
            string settings = Ui.FreshAppData();
            string launcher = typeof(LauncherForm).Assembly.Location;
            string verified = null;
            try {
                Ui.Run(delegate {
                    // The form is not in a using block, because the update closes and disposes it,
                    // and the wait below ends only then.
                    LauncherForm form = StandIn.OpenLauncher();
                    Click(form, "checkUpdatesButton");
                    Finish(form);
                    Assert.Equal("发现启动器新版 1.4.31。点「更新启动器」。", Text(form, "statusLabel"));
                    Assert.Equal("更新启动器", Text(form, "checkUpdatesButton"));
                    Click(form, "checkUpdatesButton");
                    // The verified new launcher is started to replace this one, and the window closes.
                    Ui.Until(() => form.IsDisposed, "the window to close for the update");
                });
                // The update process gets this process's id and the launcher's path as Base64 of
                // its UTF-8 bytes. Single requires exactly one such child.
                int updater = Started("--apply-update " + Process.GetCurrentProcess().Id + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(launcher))).Single();
                // The verified new launcher is the argument ending in ".exe" that lies under the
                // app data's "updates" folder.
                verified = File.ReadAllText("/proc/" + updater + "/cmdline").Split('\0').First(argument => argument.EndsWith(".exe", StringComparison.Ordinal) && argument.Contains(Path.Combine(settings, "updates")));
            } finally { Stop("--apply-update"); }

            // --apply-update on a copy of the built launcher in a temp folder, once the old launcher has ended.
            string folder = GameFolder(false), target = Path.Combine(folder, "RalriVo.exe");
            // "old launcher" is added to the built launcher's bytes so the old file differs from
            // the verified one and the replacement can be seen.
            byte[] old = File.ReadAllBytes(launcher).Concat(Encoding.ASCII.GetBytes("old launcher")).ToArray();
            File.WriteAllBytes(target, old);
            try {
                // This copy is run with --version and waited for, so the id given to
                // --apply-update belongs to a process that has already ended.
                using (Process ended = Process.Start(new ProcessStartInfo(target, "--version") { UseShellExecute = false, RedirectStandardOutput = true })) {
                    ended.WaitForExit();
                    using (Process apply = Process.Start(new ProcessStartInfo(verified, "--apply-update " + ended.Id + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(target))) { UseShellExecute = false })) {
                        Assert.True(apply.WaitForExit(60000));
                        Assert.Equal(0, apply.ExitCode);
                    }
                }
                // The old bytes are kept as ".previous" and the target now holds the verified
                // launcher's bytes.
                Assert.Equal(old, File.ReadAllBytes(target + ".previous"));
                Assert.Equal(File.ReadAllBytes(verified), File.ReadAllBytes(target));
                // childrenOnly is false because the updated launcher is started by the update
                // process, not by this test.
                Ui.Until(() => Started(target, false).Length == 1, "the updated launcher to start");
            } finally { Stop(target, false); }
        }

        [Fact]
        public void SettingsAreSavedAndReadBackAtTheNextStart() {
            string settings = Ui.FreshAppData();
            string folder = GameFolder(false);
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    ChooseFolder(form, folder);
                    Click(form, "settingsButton");
                    Ui.Find<ComboBox>(form, "languageBox").SelectedIndex = 1;
                    // Memory index 3 is saved as 6144 and shown as "6 GB". Source index 2 is shown
                    // as the official backup for the game only.
                    Ui.Find<ComboBox>(form, "memoryBox").SelectedIndex = 3;
                    Ui.Find<ComboBox>(form, "firstInstallSourceBox").SelectedIndex = 2;
                    // Closing the form is the only save step in this test, and the file is read
                    // right after the using block.
                    form.Close();
                }
                var saved = new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(Path.Combine(settings, "preferences.json")));
                // Folder, language code, memory in MB and source index are compared as one array
                // against the saved preferences.
                Assert.Equal(new object[] { folder, "zh_cn", 6144, 2 }, new object[] { saved.GameDirectory, saved.Language, saved.MemoryMb, saved.FirstInstallSource });
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    Assert.Equal(folder, Text(form, "directoryBox"));
                    Assert.Equal("简体中文", Text(form, "languageBox"));
                    Assert.Equal("6 GB", Text(form, "memoryBox"));
                    Assert.Equal("官方备用（仅游戏本体）", Text(form, "firstInstallSourceBox"));
                }
            });
        }
    }
}
