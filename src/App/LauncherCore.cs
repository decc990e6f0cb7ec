/*
 * Installs, checks, updates and launches a Java game client from RSA-signed JSON manifests, and
 * replaces the launcher itself. Remote manifests are fetched over HTTP with size and time caps and
 * verified by ParseRelease against an embedded public key. They then drive one of two install
 * routes. In the split first install, sources are cached by PreparedSourceBatch, assembled into a
 * staged tree, checked whole and moved onto an empty target. In the package route, a zip is
 * downloaded, extracted into a stage and committed in place with backups. Relative paths go
 * through SafeRelative and Resolve, and files are written to temporary names and verified before
 * being moved into place, while a named mutex per root keeps two first installs off one directory.
 * The static AccountConfig, set by CheckRelease, feeds ProbeServer, and StartGame writes a quoted
 * argument response file and starts the runtime's Java with its output logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using RalriVo.FirstInstall;

namespace RalriVo {
/// <summary>
/// Holds no instance fields; apart from the file system and named mutexes, the only shared state is
/// the static AccountConfig written by CheckRelease.
/// </summary>
public sealed class LauncherCore {
    /// <summary>
    /// Names of the five split-install discovery files; Request accepts them only for the
    /// SplitInstall origin and serves them from PublicBase.
    /// </summary>
    private const string SplitLayoutPath = "game-install-files.json";
    private const string SplitLayoutSignature = "game-install-files.sig";
    private const string SplitPlanPath = "game-install-files-sources.json";
    private const string SplitContractPath = "game-install-files-contract.json";
    private const string SplitContractSignature = "game-install-files-contract.sig";
    /// <summary>
    /// Lowest split sequence SplitSourcePlan.Verify will accept; VerifySplitInstall also requires
    /// the plan's sequence to equal the layout's splitSequence, which ParseRelease already forces
    /// above zero.
    /// </summary>
    private const int MinimumSplitSequence = 1;
    /// <summary>
    /// Byte cap for a split layout, both when fetched and when read back from a prepared tree's
    /// record; MaxPlan caps the fetched source plan.
    /// </summary>
    private const int MaxLayout = 8 * 1024 * 1024;
    private const int MaxPlan = 4 * 1024 * 1024;
    /// <summary>
    /// Record files written into the root of a completed split preparation: the raw signed layout
    /// and its base64 signature. Their presence is what PreparedGameVersion and
    /// VerifyInstalledFully look for.
    /// </summary>
    private const string PreparedManifest = ".prepared-release.json";
    private const string PreparedSignature = ".prepared-release.sig";

    public const string AppTitle = "鼓捣启动器";
    public const string AppVersion = "1.4.30";
    internal const string PreparedFilesNotice = "文件已下载。点「完成安装」继续，已下载的文件会保留。";
    internal const string GameInstallNotice = "请先安装或修复游戏。已装过的玩家可以在游戏设置中选择原来的游戏目录。";
    /// <summary>
    /// Request serves discovery manifests and the launcher executable from PublicBase and only
    /// hash-named game zips from GameContentBase.
    /// </summary>
    private const string PublicBase = "https://launcher.example/mc-access/";
    private const string GameContentBase = "https://media.launcher.example/private-install-pilot/";
    /// <summary>
    /// Relative path of the launcher executable; ParseRelease requires the public manifest's
    /// launcher URL to equal it exactly.
    /// </summary>
    internal const string LauncherPath = "downloads/RalriVoLauncher.exe";
    private const string InstallManifestPath = "game-install.json";
    private const string InstallSignaturePath = "game-install.sig";
    /// <summary>
    /// Written by SyncGameFiles into every root it manages; its presence lets SyncGameFiles work on
    /// a non-empty root and makes HasManagedInstallHistory report an earlier install.
    /// </summary>
    private const string Marker = ".mc-english-managed";
    // A short ceiling keeps a blocked or dead endpoint from stalling discovery for the default WebRequest timeout.
    private const int PublicDiscoveryTimeout = 10000;
    /// <summary>
    /// Byte cap for a fetched release manifest; signatures are fetched with a separate 8192-byte
    /// cap.
    /// </summary>
    internal const int ManifestLimit = 16 * 1024 * 1024;
    /// <summary>
    /// Shared serializer with a 16 MiB JSON length and a recursion depth of 64, used for manifests
    /// and for the preferences round trip.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 };
    /// <summary>
    /// Set by each successful CheckRelease to the public manifest's account profile and read by the
    /// parameterless ProbeServer; it stays null until a check succeeds.
    /// </summary>
    internal static AccountPlatform AccountConfig;
    /// <summary>
    /// Matches only game/assets/objects/&lt;2 hex&gt;/&lt;40 hex&gt; in lowercase hex;
    /// IsOrdinaryAsset adds the rule that the name begins with its folder.
    /// </summary>
    private static readonly Regex GameAssetObject = new Regex("\\Agame/assets/objects/([a-f0-9]{2})/([a-f0-9]{40})\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Binds the embedded key and a GameInstall-origin download of the signed zip to the overload
    /// below, which takes both as parameters.
    /// </summary>
    internal string InstallManagedFirstGame(string directory, Release install, Action<ProgressInfo> progress, Action enterCommit, CancellationToken token) {
        return InstallManagedFirstGame(directory, install, PublicKey(), delegate(PackageInfo pkg, string zip, Action<ProgressInfo> report, CancellationToken cancel) { Download(ReleaseOrigin.GameInstall, pkg.url, zip, pkg.sha256, pkg.size, report, cancel); }, progress, enterCommit, token);
    }
    /// <summary>
    /// Assembles the package in a private stage under a work folder beside the root and only then
    /// moves it to the target. An empty root is filled in place, while a verified split preparation
    /// is rebuilt into a new sibling whose path is returned.
    /// </summary>
    private string InstallManagedFirstGame(string directory, Release install, string key, Action<PackageInfo, string, Action<ProgressInfo>, CancellationToken> download, Action<ProgressInfo> progress, Action enterCommit, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if (install == null || install.Origin != ReleaseOrigin.GameInstall) throw new FirstInstallUnavailable("暂时拿不到可玩的签名安装包。已下载的文件会保留。");
        // VerifyRelease re-parses the raw bytes against the key, so fields changed on the Release
        // object after parsing are discarded.
        install = VerifyRelease(install, key);
        var root = ValidateRoot(directory);
        // Fail before any transfer rather than finding after a long download that Windows cannot start the staged client.
        if (!IsLocalDrivePath(root) || root.Length > 170) throw new FirstInstallUnavailable("请使用本机较短的游戏目录。");
        string identity, proof;
        using (var hash = SHA256.Create()) {
            // Upper-casing before hashing gives case variants of the same path one identity, so
            // they share one mutex and one work folder.
            identity = Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
            var manifest = Hex(hash.ComputeHash(install.Raw));
            // Bind the transaction to the complete signed package, not only its version.
            proof = Hex(hash.ComputeHash(Encoding.ASCII.GetBytes(identity + "\n" + manifest)));
        }
        // The root hash avoids Mutex's name limit while preserving per-directory install serialization.
        using (var named = new Mutex(false, "Local\\RalriVoFirstInstall-" + identity)) {
        bool locked;
        // WaitOne(0) does not block, so a second installer on the same root fails at once. An
        // abandoned mutex is still acquired by this thread, so an earlier holder that died does
        // not lock the directory forever.
        try { locked = named.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
        if (!locked) throw new FirstInstallUnavailable("这个目录正在安装，请稍等。");
        try {
            // A managed marker or installed manifest means a package install already owns the
            // directory, so first install refuses it. It also refuses a root whose runtime is
            // running.
            if (IsGameRunning(root) || HasManagedInstallHistory(root)) throw new FirstInstallUnavailable("此目录已经有旧版安装或游戏正在运行，未修改。");
            Release preserved = null;
            if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) {
                // A non-empty directory is accepted only from a prior verified split preparation.
                if (PreparedGameVersion(root) == null) throw new FirstInstallUnavailable("选择的目录有其他文件，未修改。");
                // The prepared tree's signed layout becomes the reuse baseline; reading it again
                // here throws if the record changed since the PreparedGameVersion check.
                preserved = ReadPreparedFiles(root, PublicKey());
            } else {
                CheckEmptyInstallTarget(root);
            }
            var parent = Path.GetDirectoryName(root);
            // The work folder name comes from the proof. A retry for the same root and the same
            // signed manifest finds the same folder and whatever an interrupted run staged there,
            // while a different manifest gets a different folder.
            var work = Resolve(parent, ".mc-managed-" + proof.Substring(0, 16));
            var stage = Resolve(work, "game");
            // Rebuild into a fresh sibling instead of overwriting a prepared tree in place.
            var target = preserved == null ? root : Resolve(parent, "mc-game-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            var updateStage = Resolve(stage, ".update-stage");
            // Each signed path must fit within 243 characters both in the stage's update area and
            // at the target; for a preserved tree the random sibling must not already exist.
            if ((preserved != null && ExistsEntry(target)) || install.files.Any(f => Path.Combine(updateStage, f.path).Length > 243 || Path.Combine(target, f.path).Length > 243)) throw new FirstInstallUnavailable("安装路径太长或已被占用，未修改原目录。");
            var marker = Resolve(work, ".first-install-stage");
            // The proof marker is written only when the work folder is newly created, and WriteNew
            // uses CreateNew. An existing folder without an identical marker is refused rather
            // than adopted.
            if (!ExistsEntry(work)) { Directory.CreateDirectory(work); WriteNew(marker, Encoding.ASCII.GetBytes(proof)); }
            if (!File.Exists(marker) || new FileInfo(marker).Length != proof.Length || File.ReadAllText(marker, Encoding.ASCII) != proof) {
                throw new FirstInstallUnavailable("安装临时目录未通过核对，原目录已保留。");
            }
            Action reuse = null;
            // Unchanged bytes are copied only at their exact signed path, SHA-256 and length across the two verified trees.
            if (preserved != null) {
                // Baseline entries are keyed by exact, case-sensitive path; ValidateGameFiles
                // already rejected duplicate paths in the preserved layout.
                var known = preserved.files.ToDictionary(f => f.path, StringComparer.Ordinal);
                // SyncGameFiles runs this after taking its lock and before its scan. Copied files
                // are then seen as already matching and are neither downloaded nor extracted.
                reuse = delegate {
                    int reused = 0;
                    foreach (var @new in install.files) {
                        token.ThrowIfCancellationRequested();
                        FileEntry old;
                        // A file is reused only if the baseline lists it at the same path with
                        // equal size and hash and nothing is staged there yet; anything else is
                        // left to the package.
                        if (!known.TryGetValue(@new.path, out old) || old.size != @new.size || old.sha256 != @new.sha256 || ExistsEntry(Resolve(stage, @new.path))) continue;
                        var source = Resolve(root, @new.path);
                        // The live file is hashed again because the baseline only says what it
                        // should contain; a changed file is skipped, not copied.
                        if (!Matches(source, @new)) continue;
                        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) CopyVerified(input, stage, @new, token);
                        reused++;
                    }
                    Report(progress, "已复用 " + reused + " 个文件，正在准备剩余文件…", -1, 0, 0);
                };
            }
            // SyncGameFiles treats the stage as a fresh root: it creates it, writes the managed
            // marker, installs every file and writes the installed manifest there.
            SyncGameFiles(stage, install, key, download, progress, token, reuse);
            var loaded = LoadInstalled(stage, key);
            // Comparing raw bytes confirms that the stage's installed manifest is exactly the
            // requested package, not just one that parses and verifies.
            if (!loaded.Raw.SequenceEqual(install.Raw)) throw new InvalidDataException("安装结果与签名清单不一致。");
            token.ThrowIfCancellationRequested();
            // The callback marks the switch to the commit phase; cancellation is checked
            // immediately before and after it.
            if (enterCommit != null) enterCommit();
            token.ThrowIfCancellationRequested();
            if (preserved == null) {
                // Emptiness is checked again just before promotion, since the folder may have been
                // filled during the long download.
                CheckEmptyInstallTarget(target);
                PromoteFirstInstall(target, stage, token);
            } else {
                // The random sibling must still be absent and free of links; Directory.Move then
                // leaves the prepared tree at root untouched.
                RejectLinks(target);
                if (ExistsEntry(target)) throw new IOException("目标目录已被占用，未修改原目录。");
                Directory.Move(stage, target);
            }
            // The work folder is removed only when nothing but the marker is left in it; otherwise
            // it stays for inspection or a later retry.
            try { if (Directory.EnumerateFileSystemEntries(work).SequenceEqual(new[] { marker })) { File.Delete(marker); Directory.Delete(work); } }
            catch (IOException) { /* Cleanup must not report a completed promotion as failed. */ }
            catch (UnauthorizedAccessException) { /* Same guarded cleanup. */ }
            // The returned path is root for a fresh install and the new sibling when a prepared
            // tree was rebuilt.
            return target;
        } finally { named.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Returns the signed layout's version when the directory holds a verifiable prepared record,
    /// and null when there is no record or any read, parse or signature step fails.
    /// </summary>
    internal static string PreparedGameVersion(string directory) { return PreparedGameVersion(directory, null); }
    internal static string PreparedGameVersion(string directory, string trustedKey) {
        try {
            var root = ValidateRoot(directory);
            if (!File.Exists(Resolve(root, PreparedManifest))) return null;
            // A null trustedKey falls back to the embedded release key.
            return ReadPreparedFiles(root, trustedKey ?? PublicKey()).version;
        } catch (IOException) { return null; }
        catch (InvalidDataException) { return null; }
        catch (CryptographicException) { return null; }
        catch (ArgumentException) { return null; }
        catch (FormatException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Both record files are size-checked before reading, so an oversized file is refused without
    /// loading it; the signature is base64 text decoded by Detached.
    /// </summary>
    private static Release ReadPreparedFiles(string root, string trustedKey) {
        var manifest = Resolve(root, PreparedManifest);
        var signature = Resolve(root, PreparedSignature);
        if (new FileInfo(manifest).Length > MaxLayout || new FileInfo(signature).Length > 8192) throw new InvalidDataException("游戏文件清单无效。");
        return ParseRelease(File.ReadAllBytes(manifest), Detached(File.ReadAllBytes(signature)), trustedKey, ReleaseOrigin.SplitInstall);
    }
    // A prepared first-install manifest may serve as a transaction baseline, never as a launch authorizer.
    internal static Release ReadVerifiedPreparation(string directory) {
        var root = ValidateRoot(directory);
        var prepared = ReadPreparedFiles(root, PublicKey());
        if (prepared.Origin != ReleaseOrigin.SplitInstall || prepared.launch != null) throw new InvalidDataException("首装清单不能当作启动许可。");
        return prepared;
    }
    /// <summary>
    /// The first non-null entry with exactly this path decides; a missing path or a null release
    /// returns false rather than throwing.
    /// </summary>
    internal static bool PreparedFileMatches(string root, Release release, string path) {
        if (release == null || release.files == null) return false;
        foreach (var f in release.files) if (f != null && f.path == path) return Matches(Resolve(root, path), f);
        return false;
    }

    /// <summary>
    /// Any of the three files counts as history; IO and argument failures, including a rejected
    /// root, report false.
    /// </summary>
    internal static bool HasManagedInstallHistory(string directory) {
        try {
            var root = ValidateRoot(directory);
            return File.Exists(Resolve(root, Marker)) || File.Exists(Resolve(root, ".installed-release.json")) || File.Exists(Resolve(root, ".installed-release.sig"));
        } catch (IOException) { return false; } catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Normalizes and checks a first-install target: a local drive, at most 170 characters, no
    /// links, and missing or empty.
    /// </summary>
    internal static string FirstInstallRoot(string target) { var root = ValidateRoot(target); if (root.Length > 170 || !IsLocalDrivePath(root)) throw new FirstInstallUnavailable("请选一个短一些的本机游戏目录。"); CheckEmptyInstallTarget(root); return root; }
    /// <summary>
    /// Requires a letter, a colon, a backslash and at least one more character: C:\games passes,
    /// while C:\ alone and UNC paths fail.
    /// </summary>
    private static bool IsLocalDrivePath(string root) { return root.Length > 3 && root[1] == ':' && root[2] == '\\' && Char.IsLetter(root[0]); }
    /// <summary>
    /// GetAttributes succeeds for files and folders alike, so this reports either kind; errors
    /// other than not-found, such as access denied, propagate.
    /// </summary>
    private static bool ExistsEntry(string path) { try { File.GetAttributes(path); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } }
    /// <summary>
    /// Links anywhere on the path are refused first. A missing target passes, while an existing
    /// file or a folder with any entry fails.
    /// </summary>
    private static void CheckEmptyInstallTarget(string root) { RejectLinks(root); if (ExistsEntry(root) && (!Directory.Exists(root) || Directory.EnumerateFileSystemEntries(root).Any())) throw new FirstInstallUnavailable("首次安装请选择空文件夹。以前装过的游戏，请在设置里选原来的目录。"); }
    // Validate every signed source first. The returned plan has a stable identity that later work must pass back.
    internal SplitInstallJob CheckSplitInstall(CancellationToken token) {
        // CheckRelease first supplies the public profile that the split layout must match.
        var current = CheckRelease(token);
        var key = PublicKey();
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            // The linked source puts a 20-second cap on all five fetches together, on top of each
            // request's own 10-second timeout; the outer token still cancels everything.
            deadline.CancelAfter(20000);
            // Every fetch uses the linked deadline token, which FetchSmall registers to abort its
            // request.
            Func<string, int, byte[]> fetch = delegate(string name, int limit) { return FetchSmall(ReleaseOrigin.SplitInstall, name, limit, PublicDiscoveryTimeout, deadline.Token); };
            try {
                var layout = fetch(SplitLayoutPath, MaxLayout);
                var signature = Detached(fetch(SplitLayoutSignature, 8192));
                // The layout is checked against the public profile here, before the plan, contract
                // and contract signature are fetched.
                RequireSplitLayout(current, ParseRelease(layout, signature, key, ReleaseOrigin.SplitInstall));
                // VerifySplitInstall parses the layout again from the same bytes and then binds
                // the plan to it.
                return VerifySplitInstall(current, layout, signature, fetch(SplitPlanPath, MaxPlan), fetch(SplitContractPath, 16384), Detached(fetch(SplitContractSignature, 8192)), key);
            } catch (Exception e) when (deadline.IsCancellationRequested && (e is WebException || e is IOException)) {
                // The deadline aborts a request or read in progress; that is the timeout, not a lost connection.
                token.ThrowIfCancellationRequested();
                // Reached only when the caller did not cancel, so the deadline alone fired.
                throw new FirstInstallUnavailable("获取首装文件清单超时，请稍后再试。");
            } catch (WebException e) {
                // A server error status arrives as a WebException with a response; the status
                // picks the message, and the response is closed either way.
                var response = e.Response as HttpWebResponse;
                var status = (int)(response == null ? 0 : response.StatusCode);
                if (e.Response != null) e.Response.Close();
                token.ThrowIfCancellationRequested();
                // A 404 on any of the files means the split route is reported as not open yet;
                // other statuses and transport errors give a generic message.
                if (status == 404) throw new FirstInstallUnavailable("首次安装还没开放。已经装过的，可以在设置里选择原目录。");
                throw new FirstInstallUnavailable("暂时连不上首装服务，请稍后再试。");
            } catch (OperationCanceledException) {
                token.ThrowIfCancellationRequested();
                throw new FirstInstallUnavailable("获取首装文件清单超时，请稍后再试。");
            }
        }
    }
    // The release carries a detached base64 RSA-SHA256 signature; decode it to the raw bytes the verifier expects.
    private static byte[] Detached(byte[] bytes) {
        // Surrounding whitespace such as a trailing newline is trimmed before base64 decoding; bad
        // base64 becomes FirstInstallUnavailable.
        try { return Convert.FromBase64String(Encoding.ASCII.GetString(bytes).Trim()); }
        catch (FormatException) { throw new FirstInstallUnavailable("首装签名格式不正确，已停止下载。"); }
    }
    /// <summary>
    /// Version, game version and protocol must be equal between a Public current release and a
    /// SplitInstall layout.
    /// </summary>
    private static void RequireSplitLayout(Release current, Release layout) {
        // A signed split layout must be paired with the public signed profile it serves.
        if (current == null || current.Origin != ReleaseOrigin.Public || layout.Origin != ReleaseOrigin.SplitInstall || current.version != layout.version || current.gameVersion != layout.gameVersion || current.protocol != layout.protocol) throw new FirstInstallUnavailable("首装文件与当前游戏版本不一致，请稍后再试。");
    }
    // Pure verification: no IO happens here. It also records the exact raw layout digest.
    internal static SplitInstallJob VerifySplitInstall(Release current, byte[] layoutBytes, byte[] layoutSignature, byte[] planBytes, byte[] contract, byte[] signature, string key) {
        // Empty or oversized layout bytes are refused before the signature check, and the
        // signature must have one of exactly two byte lengths.
        if (layoutBytes == null || layoutBytes.Length == 0 || layoutBytes.Length > MaxLayout || layoutSignature == null || (layoutSignature.Length != 384 && layoutSignature.Length != 512)) throw new InvalidDataException("首装清单格式不正确。");
        Release layoutRelease = ParseRelease(layoutBytes, layoutSignature, key, ReleaseOrigin.SplitInstall);
        RequireSplitLayout(current, layoutRelease);
        // SplitSourcePlan.Verify checks the plan and contract against the same key and the public
        // profile's identity.
        var plan = SplitSourcePlan.Verify(planBytes, contract, signature, key, current.version, current.gameVersion, current.protocol, MinimumSplitSequence);
        // The layout names the plan's digest and sequence, so a layout signed for one plan cannot
        // be combined with another.
        if (plan.PlanDigest != layoutRelease.splitPlanSha256 || plan.Sequence != layoutRelease.splitSequence) throw new InvalidDataException("首装来源与安装清单不一致。");
        var files = layoutRelease.files.ToDictionary(f => f.path, StringComparer.Ordinal);
        foreach (var vanilla in plan.Vanilla) {
            FileEntry file;
            // Each vanilla source must land on a layout entry of equal size; hashes are checked
            // later when the bytes are copied.
            if (!files.TryGetValue(vanilla.Key, out file) || file.size != vanilla.Value.Size) throw new InvalidDataException("安装清单未包含对应的原版文件。");
        }
        // This route owns only the public vanilla files plus the pinned Java runtime.
        var paths = new HashSet<string>(files.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var path in files.Keys) {
            // Every layout file must come either from the runtime archive or from a vanilla
            // source.
            if (!path.StartsWith("runtime/", StringComparison.Ordinal) && !plan.Vanilla.ContainsKey(path)) throw new InvalidDataException("安装清单含未知文件来源。");
            // Walks each ancestor of the path and refuses one that is itself a listed file,
            // compared without case. For runtime/bin/java.exe it checks runtime/bin and then
            // runtime.
            for (int parent = path.LastIndexOf('/'); parent >= 0; parent = parent == 0 ? -1 : path.LastIndexOf('/', parent - 1)) { if (paths.Contains(path.Substring(0, parent))) throw new InvalidDataException("安装清单文件与文件夹重名。"); }
        }
        // The digest covers the exact layout bytes, which PrepareFirstGameWithSource uses to tie
        // its work folder to this layout.
        string digest; using (var hash = SHA256.Create()) digest = Hex(hash.ComputeHash(layoutBytes));
        return new SplitInstallJob(current, layoutRelease, plan, digest);
    }
    /// <summary>
    /// Uses source mode 0 and forwards the opener, which the next method refuses unless it is null.
    /// </summary>
    internal void PrepareFirstGame(string directory, SplitInstallJob job, Action<ProgressInfo> progress, Action enterCommit, CancellationToken token, Func<SourceFile, long, CancellationToken, BinaryReply> open = null) {
        PrepareFirstGameWithSource(directory, job, progress, enterCommit, token, 0, open);
    }
    /// <summary>
    /// Downloads the plan's sources through PreparedSourceBatch, copies the vanilla files and
    /// extracts the runtime into a stage, then checks the whole tree. It then writes the prepared
    /// records and moves the stage onto the empty target, holding the same per-directory mutex as
    /// InstallManagedFirstGame throughout.
    /// </summary>
    internal void PrepareFirstGameWithSource(string directory, SplitInstallJob job, Action<ProgressInfo> progress, Action enterCommit, CancellationToken token, int sourceMode, Func<SourceFile, long, CancellationToken, BinaryReply> open = null) {
        token.ThrowIfCancellationRequested();
        if (job == null) throw new FirstInstallUnavailable("没有取得签名的首装文件清单。");
        // A non-null opener is refused, so PreparedSourceBatch.Download is always given null here.
        if (open != null) throw new InvalidOperationException("Only official first-install sources are allowed.");
        var target = FirstInstallRoot(directory);
        var parent = Path.GetDirectoryName(target);
        string identity, proof;
        using (var hash = SHA256.Create()) {
            identity = Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(target.ToUpperInvariant())));
            // The proof binds root, layout digest and plan digest, so a changed layout or plan
            // yields a new work folder instead of reusing old staging.
            proof = Hex(hash.ComputeHash(Encoding.ASCII.GetBytes(identity + "\n" + job.LayoutDigest + "\n" + job.Plan.PlanDigest)));
        }
        using (var scope = new Mutex(false, "Local\\RalriVoFirstInstall-" + identity)) {
        bool locked; try { locked = scope.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
        if (!locked) throw new FirstInstallUnavailable("这个目录正在安装，请稍等。");
        try {
            CheckEmptyInstallTarget(target); token.ThrowIfCancellationRequested();
            var files = job.Layout.files.ToDictionary(f => f.path, StringComparer.Ordinal);
            // required counts the source downloads, the unpacked layout and 16 MiB more. With 1
            // GiB of sources and 1.5 GiB of files it is about 2.52 GiB, which the message rounds
            // up to 3 GB.
            long known = job.Plan.Vanilla.Values.Sum(v => v.Size) + job.Plan.Runtime.Size, required = known + files.Values.Sum(f => f.size) + 16L * 1024 * 1024;
            if (new DriveInfo(Path.GetPathRoot(target)).AvailableFreeSpace < required) throw new FirstInstallUnavailable("磁盘空间不够，请至少预留 " + Math.Ceiling(required / 1024d / 1024 / 1024).ToString(CultureInfo.InvariantCulture) + " GB。");
            Directory.CreateDirectory(parent);
            // The first 24 hex characters of the proof name the work folder beside the target.
            var work = Resolve(parent, ".mc-first-install-" + proof.Substring(0, 24));
            // The whole staging tree is later moved to the chosen target, so its paths must stay short.
            if (work.Length >= 109) throw new FirstInstallUnavailable("请选择路径更短的游戏文件夹，再试一次。");
            var marker = Resolve(work, ".first-install-stage");
            if (!ExistsEntry(work)) { Directory.CreateDirectory(work); WriteNew(marker, Encoding.ASCII.GetBytes(proof)); }
            // As in the package route, an existing work folder must carry an identical marker or
            // it is refused.
            if (!File.Exists(marker) || new FileInfo(marker).Length != proof.Length || File.ReadAllText(marker, Encoding.ASCII) != proof) throw new FirstInstallUnavailable("首装临时目录未通过核对，未改动原目录。");
            // Each staged path must fit in 243 characters.
            var stage = Resolve(work, "staged-game"); if (files.Keys.Any(key => Path.Combine(stage, key).Length > 243)) throw new FirstInstallUnavailable("请选择路径更短的游戏文件夹，再试一次。");
            // Download progress is scaled into 0 to 90 percent, so 45 of 100 bytes reports 40.
            // Blobs maps each source key to its cached file.
            var batch = PreparedSourceBatch.Download(work, job.Plan.PlanDigest, job.Plan.Vanilla.Values.Concat(new[] { job.Plan.Runtime }), open, delegate(long done, long total) { Report(progress, "正在从官方下载游戏文件…", (int)(done * 90 / Math.Max(1, total)), done, total); }, token, sourceMode);
            Directory.CreateDirectory(stage);
            // After the verified sources are cached, the signed layout defines the entire tree.
            Report(progress, "正在解包并校验游戏文件…", 91, known, known);
            // Vanilla sources are copied in ordinal path order, and each blob is verified against
            // the layout entry for its path; a file already matching from an earlier run is kept.
            foreach (var item in job.Plan.Vanilla.OrderBy(p => p.Key, StringComparer.Ordinal)) { token.ThrowIfCancellationRequested(); using (var input = File.OpenRead(batch.Blobs[item.Value.Key])) CopyVerified(input, stage, files[item.Key], token); }
            // Only layout entries under runtime/ are passed, and the archive must supply each of
            // them exactly once.
            ExtractSplitJava(batch.Blobs[job.Plan.Runtime.Key], stage, files.Values.Where(f => f.path.StartsWith("runtime/", StringComparison.Ordinal)).ToArray(), token);
            // Keep the exact signed layout in the completed tree as its preparation record.
            var metadata = new Dictionary<string, byte[]>(StringComparer.Ordinal) { { PreparedManifest, job.Layout.Raw }, { PreparedSignature, Encoding.ASCII.GetBytes(Convert.ToBase64String(job.Layout.Signature)) } };
            // The records are not on disk yet; passing them as metadata allows them only where an
            // earlier run already wrote identical bytes.
            VerifyStagedTree(stage, job.Layout.files, metadata, token);
            token.ThrowIfCancellationRequested(); if (enterCommit != null) enterCommit();
            token.ThrowIfCancellationRequested(); CheckEmptyInstallTarget(target);
            // WriteOrMatch accepts records left by an interrupted earlier run when their bytes are
            // identical and refuses any that differ.
            foreach (var m in metadata) WriteOrMatch(Resolve(stage, m.Key), m.Value);
            PromoteFirstInstall(target, stage, token); Report(progress, "游戏文件已装好。", 100, known, known);
            // Cache and work cleanup runs after promotion and swallows IO and access failures.
            ClearFinishedSourceCache(batch, work, marker);
        } finally { scope.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// The archive must have a single top folder. That folder name is swapped for runtime/ to find
    /// each entry's layout path, so top/bin/java.exe maps to runtime/bin/java.exe.
    /// </summary>
    private static void ExtractSplitJava(string source, string target, FileEntry[] expected, CancellationToken token) {
        var files = expected.ToDictionary(f => f.path, StringComparer.Ordinal); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); string top = null;
        using (ZipArchive zip = ZipFile.OpenRead(source)) {
            // More than 16000 entries are refused before any is read.
            if (zip.Entries.Count > 16000) throw new InvalidDataException("Java 安装档包含太多文件。");
            foreach (var entry in zip.Entries) {
                token.ThrowIfCancellationRequested(); bool dir = entry.FullName.EndsWith("/", StringComparison.Ordinal);
                string path = SafeRelative(dir ? entry.FullName.Substring(0, entry.FullName.Length - 1) : entry.FullName);
                int slash = path.IndexOf('/'); string root = slash < 0 ? path : path.Substring(0, slash);
                // Every entry must share the first entry's top folder, and paths may not repeat,
                // compared without case.
                if (top == null) top = root; if (top != root || !seen.Add(path)) throw new InvalidDataException("Java 安装档路径不符合清单。");
                // Folder entries are checked only for path rules; folders are created as files are
                // copied.
                if (dir) continue;
                // Files directly at the archive root, files missing from the layout, and files
                // whose declared length differs are all refused.
                FileEntry file; if (slash < 0 || !files.TryGetValue("runtime/" + path.Substring(slash + 1), out file) || entry.Length != file.size) throw new InvalidDataException("Java 安装档与签名文件清单不一致。");
                // Each matched entry is removed from the map, so a second entry mapping to the
                // same path fails the lookup.
                using (var input = entry.Open()) CopyVerified(input, target, file, token); files.Remove(file.path);
            }
        }
        // Any runtime file in the layout left unmatched means the archive is incomplete.
        if (files.Count != 0) throw new InvalidDataException("Java 安装档缺少文件。");
    }
    // Copies into a fresh temporary file, checks length and hash, then moves it into place; an existing wrong file is never overwritten.
    private static void CopyVerified(Stream input, string root, FileEntry file, CancellationToken token) {
        var target = Resolve(root, file.path);
        // A target that already matches is kept, so reruns skip finished files.
        if (Matches(target, file)) return;
        if (ExistsEntry(target)) throw new InvalidDataException("已有首装临时文件未通过校验，未覆盖。");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // The temporary name sits in the target's own folder with 8 random hex characters, so the
        // final move stays within that folder.
        var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        bool created = false;
        try {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                created = true;
                var buffer = new byte[64 * 1024]; long written = 0;
                while (true) {
                    token.ThrowIfCancellationRequested();
                    // Asks for at most one byte beyond what remains, so an overlong stream is
                    // caught after one extra byte: for size 10 with 8 written, it reads up to 3.
                    int count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, file.size - written + 1));
                    if (count == 0) break;
                    written += count; if (written > file.size) throw new InvalidDataException("待安装文件超过清单长度。");
                    output.Write(buffer, 0, count);
                }
                if (written != file.size) throw new InvalidDataException("待安装文件长度不正确。");
                // Flush(true) also flushes the operating system's buffers to disk before the hash
                // check and the rename.
                output.Flush(true);
            }
            // The temporary file is hashed from disk after closing, so the file that gets moved is
            // the one that was verified.
            if (!Matches(temporary, file)) throw new InvalidDataException("待安装文件校验失败，未写入游戏目录。");
            token.ThrowIfCancellationRequested();
            // File.Move fails if the target appeared meanwhile; the finally block then removes the
            // temporary file.
            File.Move(temporary, target);
        } finally { if (created && File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// CreateNew makes this fail when the path exists, so it never overwrites anything.
    /// </summary>
    private static void WriteNew(string path, byte[] bytes) {
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
    }
    /// <summary>
    /// Writes the bytes if the path is absent; an existing file passes only with identical length
    /// and content.
    /// </summary>
    private static void WriteOrMatch(string path, byte[] bytes) {
        if (!ExistsEntry(path)) { WriteNew(path, bytes); return; }
        if (new FileInfo(path).Length != bytes.Length || !File.ReadAllBytes(path).SequenceEqual(bytes)) throw new InvalidDataException("已有安装记录未通过校验，未覆盖。");
    }
    // The staged tree must hold exactly the signed files, their folders and the given metadata records.
    private static void VerifyStagedTree(string root, FileEntry[] expected, IDictionary<string, byte[]> metadata, CancellationToken token) {
        // remaining starts as every expected path, and each file found is removed from it.
        var remaining = new HashSet<string>(expected.Select(f => f.path), StringComparer.Ordinal);
        var folders = new HashSet<string>(StringComparer.Ordinal);
        // Collects every ancestor folder of every expected path, using the same walk as
        // VerifySplitInstall.
        foreach (var path in remaining)
            for (int slash = path.LastIndexOf('/'); slash >= 0; slash = slash == 0 ? -1 : path.LastIndexOf('/', slash - 1)) folders.Add(path.Substring(0, slash));
        // An iterative depth-first walk with an explicit stack.
        var pending = new Stack<string>(); pending.Push(root);
        while (pending.Count != 0) {
            foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop())) {
                token.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(entry);
                // Any link, whether file or folder, fails the whole check before it is followed.
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("首装临时目录含链接。");
                // Relative paths use forward slashes and exact case to match the layout.
                var relative = entry.Substring(root.Length + 1).Replace('\\', '/');
                if ((attributes & FileAttributes.Directory) != 0) {
                    if (!folders.Contains(relative)) throw new InvalidDataException("安装目录包含清单之外的文件夹。");
                    pending.Push(entry);
                } else if (!remaining.Remove(relative)) {
                    byte[] bytes;
                    if (!metadata.TryGetValue(relative, out bytes) || new FileInfo(entry).Length != bytes.Length || !File.ReadAllBytes(entry).SequenceEqual(bytes)) throw new InvalidDataException("安装目录包含清单之外的文件。");
                }
            }
        }
        // After the walk, any expected file not found fails, and then every expected file is
        // hashed.
        if (remaining.Count != 0) throw new InvalidDataException("安装目录缺少文件。");
        foreach (var file in expected) {
            token.ThrowIfCancellationRequested();
            if (!Matches(Resolve(root, file.path), file)) throw new InvalidDataException("完整校验未通过，未写入游戏目录。");
        }
    }
    // Moves an existing empty target aside, moves the ready tree into place, and restores the target on failure.
    private static void PromoteFirstInstall(string root, string ready, CancellationToken token) {
        string aside = null;
        try {
            token.ThrowIfCancellationRequested();
            if (Directory.Exists(root)) {
                // The aside name is a fresh GUID in the folder that holds the ready tree.
                aside = Resolve(Path.GetDirectoryName(ready), "original-empty-" + Guid.NewGuid().ToString("N"));
                Directory.Move(root, aside);
                // The target is checked again after the move, since content may have arrived after
                // the earlier emptiness check.
                if (Directory.EnumerateFileSystemEntries(aside).Any()) throw new IOException("选择的文件夹已有内容，已停止安装。");
            }
            token.ThrowIfCancellationRequested();
            Directory.Move(ready, root);
        } catch {
            // The original folder is moved back only if root is still free, so a completed move of
            // the ready tree is never undone.
            if (aside != null && Directory.Exists(aside) && !ExistsEntry(root)) Directory.Move(aside, root);
            throw;
        }
        // The empty original is deleted after success; a failure to delete it is ignored and
        // leaves it beside the ready tree's former location.
        if (aside != null) { try { Directory.Delete(aside); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Removes each source cache that holds only its own blobs and two known helper files, then the
    /// work folder if only the marker is left; IO and access errors stop the cleanup quietly.
    /// </summary>
    private static void ClearFinishedSourceCache(PreparedSourceBatch batch, string work, string mark) {
        try {
            var known = new HashSet<string>(batch.Blobs.Values, StringComparer.OrdinalIgnoreCase);
            foreach (var cache in batch.Caches) {
                known.Add(Path.Combine(cache.Root, ".fixture"));
                known.Add(Path.Combine(cache.Root, ".transfer-lock"));
                var entries = Directory.GetFileSystemEntries(cache.Root);
                // Only a cache holding nothing but known regular files is removed.
                if (!entries.Any(name => !known.Contains(name) || (File.GetAttributes(name) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)) {
                    foreach (var name in entries) File.Delete(name);
                    Directory.Delete(cache.Root);
                }
            }
            if (Directory.EnumerateFileSystemEntries(work).SequenceEqual(new[] { mark })) { File.Delete(mark); Directory.Delete(work); }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// The per-user local application data folder; preferences, the default game folder and
    /// launcher updates live under it.
    /// </summary>
    internal static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriVo");

    public static Preferences LoadPreferences() { return LoadPreferences(AppData); }
    /// <summary>
    /// Any read or parse failure yields defaults, and out-of-range fields are normalized. A missing
    /// folder becomes appData\client, memory outside 1024 to 8192 becomes 2048, and any language
    /// other than zh_cn becomes en_us.
    /// </summary>
    internal static Preferences LoadPreferences(string appData) {
        Preferences p = null;
        try { p = DecodePreferences(File.ReadAllText(Path.Combine(appData, "preferences.json"), Encoding.UTF8)); } catch { }
        if (p == null) p = new Preferences();
        if (String.IsNullOrWhiteSpace(p.GameDirectory)) p.GameDirectory = Path.Combine(appData, "client");
        if (p.MemoryMb < 1024 || p.MemoryMb > 8192) p.MemoryMb = 2048;
        if (p.Language != "zh_cn") p.Language = "en_us";
        if (p.Nickname == null) p.Nickname = "";
        return p;
    }
    /// <summary>
    /// Prefers the stored account login; when it is blank, falls back to the nickname, or to an
    /// empty string when that is null.
    /// </summary>
    internal static string SuggestedAccount(Preferences preferences) {
        if (preferences == null) return "";
        return String.IsNullOrWhiteSpace(preferences.AccountLogin) ? preferences.Nickname ?? "" : preferences.AccountLogin;
    }

    // The session token is stored encrypted with the user's own DPAPI key. A DPAPI failure
    // degrades to a plain login rather than failing the load.
    private static readonly byte[] TokenScope = Encoding.UTF8.GetBytes("RalriVo.Session.v1");
    /// <summary>
    /// Serializing and deserializing makes a copy, so the caller's object keeps its plain token
    /// while the saved JSON holds only the DPAPI-protected base64 form.
    /// </summary>
    internal static string EncodePreferences(Preferences preferences) {
        var stored = Json.Deserialize<Preferences>(Json.Serialize(preferences));
        stored.ProtectedSessionToken = string.IsNullOrEmpty(preferences.SessionToken) ? "" :
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(preferences.SessionToken), TokenScope, DataProtectionScope.CurrentUser));
        stored.SessionToken = "";
        return Json.Serialize(stored);
    }
    internal static Preferences DecodePreferences(string json) {
        var p = Json.Deserialize<Preferences>(json); if (p == null) return null;
        // A token that cannot be decoded clears both the token and its expiry.
        if (!string.IsNullOrEmpty(p.ProtectedSessionToken)) {
            try { p.SessionToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(p.ProtectedSessionToken), TokenScope, DataProtectionScope.CurrentUser)); }
            catch (CryptographicException) { p.SessionToken = ""; p.SessionExpiresUtc = 0; }
            catch (FormatException) { p.SessionToken = ""; p.SessionExpiresUtc = 0; }
        }
        // The protected form is not kept on the returned object after decoding.
        p.ProtectedSessionToken = ""; return p;
    }
    public static void SavePreferences(Preferences preferences) { SavePreferences(AppData, preferences); }
    /// <summary>
    /// AtomicWrite replaces the file through a temporary, so a failed write leaves the old
    /// preferences intact.
    /// </summary>
    internal static void SavePreferences(string appData, Preferences preferences) {
        Directory.CreateDirectory(appData);
        AtomicWrite(Path.Combine(appData, "preferences.json"), Encoding.UTF8.GetBytes(EncodePreferences(preferences)));
    }

    /// <summary>
    /// The release public key is an RSA key in XML form embedded as a resource; a missing resource
    /// throws.
    /// </summary>
    internal static string PublicKey() {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalriVo.PublicKey.xml")) {
            if (stream == null) throw new InvalidDataException("启动器缺少发布公钥。");
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }
    /// <summary>
    /// VerifyData with the SHA-256 OID checks a PKCS#1 v1.5 signature over the whole content;
    /// PersistKeyInCsp set to false keeps the imported key out of the key store.
    /// </summary>
    internal static bool Verify(byte[] content, byte[] signature, string publicKey) {
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); return rsa.VerifyData(content, CryptoConfig.MapNameToOID("SHA256"), signature); }
    }
    // Parser is separated behind signature verification so every accepted origin is explicit.
    internal static Release ParseRelease(byte[] raw, byte[] signature, string publicKey, ReleaseOrigin origin = ReleaseOrigin.Lan) {
        // Do not infer schema from Release.files == null; the schema number decides the file-list contract.
        var split = origin == ReleaseOrigin.SplitInstall;
        // Only four origins are accepted; SplitInstall uses schema 3, the others schema 1.
        if (!split && origin != ReleaseOrigin.Lan && origin != ReleaseOrigin.Public && origin != ReleaseOrigin.GameInstall) throw new ArgumentOutOfRangeException("origin");
        // The signature is checked on the raw bytes before any JSON is deserialized.
        if (!Verify(raw, signature, publicKey)) throw new InvalidDataException("更新清单签名不正确，已停止更新。");
        var r = (Release)Json.Deserialize(Encoding.UTF8.GetString(raw), typeof(Release));
        // Non-split manifests may not carry split fields, so a schema-1 manifest cannot pass as a
        // split layout.
        if (r == null || r.schema != (split ? 3 : 1) || (!split && (!String.IsNullOrEmpty(r.splitPlanSha256) || r.splitSequence != 0))) throw new InvalidDataException("更新清单格式不支持。");
        Version parsed;
        // Every origin must name a parseable version along with exactly this game version and
        // protocol.
        if (!Version.TryParse(r.version, out parsed) || r.gameVersion != "26.3" || r.protocol != 777) throw new InvalidDataException("更新清单的游戏版本不匹配。");
        // An optional gameplay version is three numbers of 1 to 4 digits with an optional short
        // suffix: 1.2.3 and 1.2.3-beta.1 pass, while 1.2 fails.
        if (!String.IsNullOrEmpty(r.serverGameplayVersion) && !Regex.IsMatch(r.serverGameplayVersion, "\\A[0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4}(?:-[A-Za-z0-9][A-Za-z0-9.-]{0,31})?\\z")) throw new InvalidDataException("服务器玩法版本格式不正确。");
        // Public and LAN manifests must name a launcher update with a valid version, path, hash
        // and size.
        if (origin != ReleaseOrigin.GameInstall && !split) {
            if (r.launcher == null || !Version.TryParse(r.launcher.version, out parsed)) throw new InvalidDataException("缺少启动器版本。");
            ValidateDownload(r.launcher.url, r.launcher.sha256, r.launcher.size);
        }
        if (origin == ReleaseOrigin.Public) {
            // The public manifest carries no game files and only the preset server address.
            if (r.account == null || !r.account.IsPublicProfile || r.launcher.url != LauncherPath || ((!String.IsNullOrEmpty(r.serverHost) || r.serverPort != 0) && (r.serverHost != "mc.launcher.example" || r.serverPort != 25567)) || (r.package != null || (r.files != null && r.files.Length != 0) || r.launch != null)) throw new InvalidDataException("外网发布清单与预设地址不匹配，或包含游戏安装资料。");
        } else if (origin == ReleaseOrigin.GameInstall) {
            // Game data is metadata only. Reject accidentally copied account or launcher-update fields.
            if (r.account != null || r.launcher != null || !String.IsNullOrEmpty(r.serverHost) || r.serverPort != 0) throw new InvalidDataException("游戏安装清单不得包含登录或启动器配置。");
            // The package path must be games/<version>/<package hash>.zip, so version 1.4 with
            // hash h must be exactly games/1.4/h.zip.
            if (r.package == null || !IsGameDownloadPath(r.package.url) || r.package.url != "games/" + r.version + "/" + r.package.sha256 + ".zip") throw new InvalidDataException("游戏安装包位置无效。");
            ValidateGameFiles(r);
        } else if (split) {
            // A split layout is metadata only. It must carry a plan digest and a positive
            // sequence, and no account, launcher, package, launch or server data.
            if (r.account != null || r.launcher != null || r.package != null || r.launch != null || !String.IsNullOrEmpty(r.serverHost) || r.serverPort != 0 || !IsHash(r.splitPlanSha256) || r.splitSequence <= 0) throw new InvalidDataException("首装清单内容不正确。");
            ValidateGameFiles(r, false);
        } else {
            // The LAN branch requires its fixed preset server and, when its account is enabled, a
            // LAN profile.
            if (r.serverHost != "192.168.10.187" || r.serverPort != 25565 || (r.account != null && r.account.enabled && !r.account.IsLanProfile)) throw new InvalidDataException("原安装清单与预设地址不匹配。");
            ValidateGameFiles(r);
        }
        // Origin, raw bytes and signature are attached only after all checks pass, so
        // VerifyRelease can re-parse them later.
        r.Origin = origin; r.Raw = raw; r.Signature = signature; return r;
    }
    private static void ValidateGameFiles(Release release, bool packaged = true) {
        // Packaged manifests may list up to 100000 files and split layouts up to 20000; an empty
        // list is refused.
        if (release.files == null || release.files.Length == 0 || release.files.Length > (packaged ? 100000 : 20000)) throw new InvalidDataException("更新清单格式不支持。");
        if (packaged) ValidateDownload(release.package == null ? null : release.package.url, release.package == null ? null : release.package.sha256, release.package == null ? 0 : release.package.size);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var f in release.files) {
            // Paths must be managed and unique without regard to case, hashes must be lowercase
            // hex, and each file may be at most 2 GiB.
            if (f == null || !IsManagedPath(f.path) || !paths.Add(f.path) || !IsHash(f.sha256) || f.size < 0 || f.size > 2147483648L) throw new InvalidDataException("更新清单包含重复或不安全的文件。");
            // Checked arithmetic turns an overflowing sum into OverflowException.
            total = checked(total + f.size);
        }
        // The total size of all files is capped at 8 GiB.
        if (total > 8589934592L) throw new InvalidDataException("更新文件超出允许大小。");
        // A split layout must include both Java launchers and the core game jar, version manifest
        // and asset index files.
        if (!packaged && !new[] { "runtime/bin/java.exe", "runtime/bin/javaw.exe", "game/versions/26.3/26.3.jar", "game/versions/26.3/26.3.json", "game/assets/indexes/34.json" }.All(paths.Contains)) throw new InvalidDataException("首装清单缺少游戏或 Java 文件。");
        if (!packaged) return;
        var launch = release.launch;
        // A packaged manifest's launch block must name the fixed main class, the runtime's javaw
        // as a listed file, non-null argument lists and asset index 34.
        if (launch == null || launch.mainClass != "net.minecraft.client.main.Main" || launch.javaPath != "runtime/bin/javaw.exe" || !paths.Contains(launch.javaPath) || launch.classpath == null || launch.classpath.Length == 0 || launch.jvmArgs == null || launch.gameArgs == null || launch.assetIndex != "34") throw new InvalidDataException("客户端启动资料不完整。");
        // Every classpath entry must be a listed .jar file.
        foreach (var p in launch.classpath) {
            if (!paths.Contains(p) || !p.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("启动依赖不在已签名文件中。");
        }
    }

    public Release CheckRelease() { return CheckRelease(CancellationToken.None); }
    /// <summary>
    /// Reads only the public channel; a missing or rejected public manifest throws IOException
    /// rather than falling back to another origin.
    /// </summary>
    internal Release CheckRelease(CancellationToken token) {
        var key = PublicKey();
        // Fail closed without a LAN fallback.
        var latest = SelectRelease(delegate(ReleaseOrigin origin) { return TryReadRelease(origin, key, token); });
        token.ThrowIfCancellationRequested();
        if (latest == null) throw new IOException("暂时连不上方块英语，请检查网络后重试。");
        // As a side effect, the account profile becomes the static AccountConfig.
        AccountConfig = latest.account; return latest;
    }
    // The verified public manifest owns account and server identity. Fail closed if it is unavailable.
    internal static Release SelectRelease(Func<ReleaseOrigin, Release> read) {
        // read returns null on failure, and the release must also really be Public with a public
        // account profile.
        var publicRelease = read(ReleaseOrigin.Public);
        if (publicRelease == null || publicRelease.Origin != ReleaseOrigin.Public || publicRelease.account == null || !publicRelease.account.IsPublicProfile) return null;
        return publicRelease;
    }
    internal Release CheckInstallRelease(CancellationToken token) {
        // Always use the public verification manifest for version identity, then its signed game package.
        var publicRelease = CheckRelease(token);
        // A failed install fetch yields null, which SelectInstallRelease turns into
        // FirstInstallUnavailable.
        var install = TryReadRelease(ReleaseOrigin.GameInstall, PublicKey(), token);
        token.ThrowIfCancellationRequested();
        return SelectInstallRelease(publicRelease, install);
    }
    /// <summary>
    /// Requires matching version, game version and protocol between the install package and the
    /// public release.
    /// </summary>
    internal static Release SelectInstallRelease(Release current, Release install) {
        if (install == null || install.Origin != ReleaseOrigin.GameInstall) throw new FirstInstallUnavailable("暂时拿不到可玩的签名安装包。已下载的文件会保留。");
        // The public profile is the source of truth; the install package must match it exactly.
        if (current == null || current.Origin != ReleaseOrigin.Public || install.version != current.version || install.gameVersion != current.gameVersion || install.protocol != current.protocol) throw new IOException("安装包与当前服务器版本不一致，请稍后重试。");
        return install;
    }
    /// <summary>
    /// Reads the public manifest only, without cancellation and without updating AccountConfig.
    /// </summary>
    internal static Release CheckCloudRelease() {
        var latest = TryReadRelease(ReleaseOrigin.Public, PublicKey(), CancellationToken.None);
        if (latest == null) throw new IOException("未能验证外网签名清单。");
        return latest;
    }
    // Returns null when the channel is unavailable or its data fails signature or identity checks.
    private static Release TryReadRelease(ReleaseOrigin origin, string key, CancellationToken token) {
        // One 10-second value serves both as the per-request timeout and as the overall deadline
        // for the manifest and its signature.
        int timeout = PublicDiscoveryTimeout;
        var manifestName = origin == ReleaseOrigin.GameInstall ? InstallManifestPath : "release.json";
        var signatureName = origin == ReleaseOrigin.GameInstall ? InstallSignaturePath : "release.sig";
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            deadline.CancelAfter(timeout);
            try {
                var bytes = FetchSmall(origin, manifestName, ManifestLimit, timeout, deadline.Token);
                // The signature file is base64 text, decoded after trimming.
                var sig = Convert.FromBase64String(Encoding.ASCII.GetString(FetchSmall(origin, signatureName, 8192, timeout, deadline.Token)).Trim());
                deadline.Token.ThrowIfCancellationRequested();
                return ParseRelease(bytes, sig, key, origin);
            }
            // Non-2xx responses arrive as WebException with a Response stream; close it deterministically.
            catch (WebException e) { if (e.Response != null) e.Response.Close(); }
            catch (OperationCanceledException) { /* this channel supplied no discovery data */ }
            catch (InvalidDataException) { /* unsigned, malformed, or identity-mismatched discovery data */ }
            catch (IOException) { /* timeout/transport exceptions are not normalized into WebException */ }
            catch (ArgumentException) { /* malformed path or data */ }
            catch (InvalidOperationException) { /* rejected transport setup */ }
            catch (FormatException) { /* invalid base64 signature bytes from remote discovery data */ }
            catch (OverflowException) { /* pathologically large length fields in otherwise valid JSON */ }
            catch (CryptographicException) { /* signature key or verification failure */ }
            // Caller cancellation is rethrown; any other swallowed failure returns null.
            token.ThrowIfCancellationRequested(); return null;
        }
    }
    /// <summary>
    /// Shows the signed gameplay version, or a placeholder when the release or the field is
    /// missing.
    /// </summary>
    internal static string GameplayVersionText(Release release) {
        return "服务器玩法：" + (release == null || String.IsNullOrEmpty(release.serverGameplayVersion) ? "未确认" : release.serverGameplayVersion);
    }
    /// <summary>
    /// Only 64 lowercase hex characters pass, matching what Hex produces.
    /// </summary>
    internal static bool IsHash(string value) { return value != null && Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z"); }
    internal static string SafeRelative(string path) {
        // Refuses empty paths, paths over 220 characters, backslashes, a leading slash, colons and
        // NUL, so only forward-slash relative paths pass.
        if (String.IsNullOrEmpty(path) || path.Length > 220 || path.Contains("\\") || path.StartsWith("/") || path.Contains(":") || path.IndexOf('\0') >= 0) throw new InvalidDataException("不安全的更新文件路径。");
        foreach (var segment in path.Split('/')) {
            // NTFS ignores or rewrites trailing dots/spaces. Reject those and device names of any case.
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(".") || segment.EndsWith(" ") || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(segment, "\\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|\\z)", RegexOptions.IgnoreCase)) throw new InvalidDataException("不安全的更新文件路径。");
        }
        // Returns the path unchanged, so callers can check and use it in one expression. Examples
        // refused by the segment rules: a/../b, a//b, x/file. and lpt1.log.
        return path;
    }
    /// <summary>
    /// Checks the path first, then accepts only the runtime, the assets, the libraries and this
    /// game version's folder.
    /// </summary>
    internal static bool IsManagedPath(string path) { SafeRelative(path); return path.StartsWith("runtime/", StringComparison.Ordinal) || path.StartsWith("game/assets/", StringComparison.Ordinal) || path.StartsWith("game/libraries/", StringComparison.Ordinal) || path.StartsWith("game/versions/26.3/", StringComparison.Ordinal); }
    /// <summary>
    /// A download entry needs a valid path, a hash, and a size from 1 byte to 4 GiB.
    /// </summary>
    internal static void ValidateDownload(string path, string hash, long size) { SafeRelative(path); if (!IsHash(hash) || size <= 0 || size > 4294967296L) throw new InvalidDataException("下载文件信息无效。"); }
    internal static void RejectLinks(string path) {
        // Walks from the full path up through every ancestor to the drive root; a link on any
        // existing part fails, while missing parts are skipped.
        for (string cur = Path.GetFullPath(path); !String.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur)) {
            if ((File.Exists(cur) || Directory.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new IOException("安装路径含目录链接，请选普通文件夹。");
        }
    }
    internal static string Resolve(string root, string relative) {
        // Turns / into \ and checks that the result still starts with root plus a separator,
        // compared without case. C:\g with a/b gives C:\g\a\b, and the separator keeps C:\gx from
        // passing as inside C:\g. Links on the result are then refused.
        SafeRelative(relative); var full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, relative.Replace('/', Path.DirectorySeparatorChar))); if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("更新路径超出游戏目录。"); RejectLinks(full); return full;
    }
    internal static string ValidateRoot(string directory) {
        if (String.IsNullOrWhiteSpace(directory)) throw new IOException("请先选择游戏安装目录。");
        // The trailing separator is trimmed so comparisons and appended names are uniform.
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        // UNC paths and roots under 8 characters, such as C:\abcd at 7 characters, are refused.
        if (root.StartsWith("\\\\") || root.Length < 8) throw new IOException("请选择本机独立的游戏文件夹。");
        // The Windows and Program Files folders and everything below them are refused.
        foreach (var denied in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }) {
            if (!String.IsNullOrEmpty(denied) && (root.Equals(denied, StringComparison.OrdinalIgnoreCase) || root.StartsWith(denied.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))) throw new IOException("请勿安装到 Windows 或系统程序目录。");
        }
        foreach (var denied in new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.Personal), Environment.GetFolderPath(Environment.SpecialFolder.Desktop) }) {
            // Require a dedicated subdirectory rather than the profile, Documents or Desktop root itself.
            if (root.Equals(denied, StringComparison.OrdinalIgnoreCase)) throw new IOException("请在所选位置新建一个游戏专用文件夹。");
        }
        RejectLinks(root); return root;
    }
    /// <summary>
    /// Matches only games/&lt;dotted version&gt;/&lt;64 lowercase hex&gt;.zip, where the version
    /// has two to four numeric parts.
    /// </summary>
    private static bool IsGameDownloadPath(string path) { return path != null && Regex.IsMatch(path, "\\Agames/(?:[0-9]+\\.){1,3}[0-9]+/[0-9a-f]{64}\\.zip\\z"); }
    /// <summary>
    /// Maps an origin and a relative path to a URL only for the exact files that origin may fetch;
    /// anything else throws InvalidDataException.
    /// </summary>
    internal static HttpWebRequest Request(ReleaseOrigin origin, string relative) {
        SafeRelative(relative);
        string basePath;
        if (origin == ReleaseOrigin.Public && (relative == "release.json" || relative == "release.sig" || relative == LauncherPath)) basePath = PublicBase;
        else if (origin == ReleaseOrigin.GameInstall && (relative == InstallManifestPath || relative == InstallSignaturePath)) basePath = PublicBase;
        else if (origin == ReleaseOrigin.SplitInstall && (relative == SplitLayoutPath || relative == SplitLayoutSignature || relative == SplitPlanPath || relative == SplitContractPath || relative == SplitContractSignature)) basePath = PublicBase;
        else if (origin == ReleaseOrigin.GameInstall && IsGameDownloadPath(relative)) basePath = GameContentBase;
        else throw new InvalidDataException("这个下载地址不属于受信任的发布渠道。");
        // Each path segment is percent-escaped before the URI is built.
        var uri = new Uri(new Uri(basePath), string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)));
        // Default timeouts are 15 seconds to respond and 20 seconds per read; FetchSmall overrides
        // both.
        var request = LauncherHttp.CreateRequest(uri);
        request.Timeout = 15000; request.ReadWriteTimeout = 20000; request.UserAgent = "RalriVo/" + AppVersion; return request;
    }
    /// <summary>
    /// Applies the given timeout to both the request and the read.
    /// </summary>
    private static byte[] FetchSmall(ReleaseOrigin origin, string relative, int limit, int timeout, CancellationToken token) { token.ThrowIfCancellationRequested(); var request = Request(origin, relative); request.Timeout = request.ReadWriteTimeout = timeout; return FetchSmall(request, limit, token); }
    internal static byte[] FetchSmall(HttpWebRequest request, int limit, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        // Cancelling the token aborts the request, which makes a blocked GetResponse or Read fail.
        using (var reg = token.Register(request.Abort)) using (var response = (HttpWebResponse)request.GetResponse()) using (var stream = response.GetResponseStream())
        using (var memory = new MemoryStream()) {
            // Only a 200 status is accepted.
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("下载服务器没有返回有效文件。");
            var buffer = new byte[32 * 1024]; int read;
            // The limit is checked before each write, so with a limit of 8192 a body of 8193 bytes
            // fails before the extra byte is stored.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); if (memory.Length + read > limit) throw new IOException("下载数据超过大小限制。"); memory.Write(buffer, 0, read); }
            return memory.ToArray();
        }
    }
    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex.
    /// </summary>
    internal static string HashFile(string file) { using (var sha = SHA256.Create()) using (var s = File.OpenRead(file)) return Hex(sha.ComputeHash(s)); }
    private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Size is compared first, so a file of the wrong length is refused without hashing.
    /// </summary>
    private static bool Matches(string path, FileEntry file) { return File.Exists(path) && new FileInfo(path).Length == file.size && HashFile(path) == file.sha256; }
    /// <summary>
    /// Percent is clamped to 0 through 100, and a null progress callback is ignored.
    /// </summary>
    private static void Report(Action<ProgressInfo> progress, string message, int percent, long bytes, long total) { if (progress != null) progress(new ProgressInfo { Message = message, Percent = Math.Max(0, Math.Min(100, percent)), Bytes = bytes, TotalBytes = total }); }
    // One Range request may continue after an interruption. Bytes are hashed and length-checked before the
    // .part file replaces the final name.
    internal static void Download(ReleaseOrigin origin, string url, string path, string hash, long size, Action<ProgressInfo> progress, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        DownloadFromRequest(Request(origin, url), Path.GetFileName(url), path, hash, size, progress, token);
    }
    /// <summary>
    /// Resumes into path.part, checks the total size and the hash, and then replaces path.
    /// inspectResponse lets the caller see the response and the resume offset before the status
    /// checks.
    /// </summary>
    internal static void DownloadFromRequest(HttpWebRequest request, string filename, string path, string hash, long size, Action<ProgressInfo> progress, CancellationToken token, Action<HttpWebResponse, long> inspectResponse = null) {
        token.ThrowIfCancellationRequested(); RejectLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // An existing final file with matching size and hash ends the call without any request.
        if (File.Exists(path) && new FileInfo(path).Length == size && HashFile(path) == hash) return;
        var temporary = path + ".part";
        RejectLinks(temporary);
        // start is the length of the part file left by an interrupted run.
        long start = File.Exists(temporary) ? new FileInfo(temporary).Length : 0;
        // A part file as long as the download is moved into place if its hash matches; a longer or
        // wrong one is deleted and the download restarts from zero.
        if (start >= size) {
            if (start == size && HashFile(temporary) == hash) { if (File.Exists(path)) File.Delete(path); File.Move(temporary, path); return; }
            File.Delete(temporary); start = 0;
        }
        token.ThrowIfCancellationRequested();
        // A Range header from start asks the server to continue from there.
        if (start > 0) request.AddRange(start);
        using (var reg = token.Register(request.Abort)) try {
            using (var response = (HttpWebResponse)request.GetResponse()) {
            if (inspectResponse != null) inspectResponse(response, start);
            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent) throw new IOException("下载返回异常状态。");
            // A 200 reply carries the whole file, so the part file is recreated from zero. A 206
            // must begin at exactly the requested offset, so for start 1000 the Content-Range must
            // begin with bytes 1000-.
            if (response.StatusCode == HttpStatusCode.OK) start = 0;
            else if (!(response.Headers["Content-Range"] ?? "").StartsWith("bytes " + start + "-", StringComparison.Ordinal)) throw new IOException("下载续传位置不一致。");
            using (var source = response.GetResponseStream()) using (var target = new FileStream(temporary, start == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
                var buffer = new byte[256 * 1024]; long total = start; int count; var watch = Stopwatch.StartNew();
                // More bytes than the published size abort the download. Progress is reported at
                // most every 100 ms, plus once for the first chunk when inspectResponse is set.
                while ((count = source.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); total += count; if (total > size) throw new InvalidDataException("下载内容超过发布大小。"); target.Write(buffer, 0, count); if (watch.ElapsedMilliseconds > 100 || (inspectResponse != null && total == start + count)) { Report(progress, "正在下载 " + filename, (int)(total * 100 / size), total, size); watch.Restart(); } }
                target.Flush(true);
                // A short body keeps the part file, so the next call resumes from it.
                if (total != size) throw new IOException("下载没有完成，可再次点击继续。");
            }
        }
        } catch (WebException e) { if (e.Response != null) e.Response.Close(); token.ThrowIfCancellationRequested(); throw; }
        // A hash mismatch deletes the part file so the next try starts over.
        token.ThrowIfCancellationRequested(); if (HashFile(temporary) != hash) { File.Delete(temporary); throw new InvalidDataException("下载文件校验失败，请重试。"); }
        if (File.Exists(path)) File.Delete(path); File.Move(temporary, path);
    }
    /// <summary>
    /// Any failure, including a missing installed manifest, returns placeholder text.
    /// </summary>
    public static string InstalledVersion(string directory) { try { return LoadInstalled(directory).version; } catch { return "尚未安装"; } }
    private static Release LoadInstalled(string directory) { return LoadInstalled(directory, PublicKey()); }
    /// <summary>
    /// The installed manifest is parsed as LAN first and, if that fails with InvalidDataException,
    /// as GameInstall; the signature file holds base64 text.
    /// </summary>
    internal static Release LoadInstalled(string directory, string publicKey) { var root = ValidateRoot(directory); var bytes = File.ReadAllBytes(Resolve(root, ".installed-release.json")); var sig = Convert.FromBase64String(File.ReadAllText(Resolve(root, ".installed-release.sig"))); try { return ParseRelease(bytes, sig, publicKey); } catch (InvalidDataException) { return ParseRelease(bytes, sig, publicKey, ReleaseOrigin.GameInstall); } }
    /// <summary>
    /// Re-verifies a parsed release from its raw bytes and signature and keeps its origin; a
    /// Release without them throws.
    /// </summary>
    private static Release VerifyRelease(Release release, string publicKey) { if (release == null || release.Raw == null || release.Signature == null) throw new InvalidDataException("先获取已签名更新资料。"); return ParseRelease(release.Raw, release.Signature, publicKey, release.Origin); }
    /// <summary>
    /// A Public release only checks an existing install, and a GameInstall release syncs files; any
    /// other origin throws the install notice.
    /// </summary>
    internal void PrepareGame(string directory, Release release, Action<ProgressInfo> progress, CancellationToken token) {
        if (release == null) throw new ArgumentNullException("release");
        if (release.Origin == ReleaseOrigin.Public) { VerifyPreinstalled(directory, release, PublicKey(), progress, token, true); return; }
        if (release.Origin == ReleaseOrigin.GameInstall) { Sync(directory, release, progress, token); return; }
        throw new IOException(GameInstallNotice);
    }
    // Checks the installed tree against its own signed manifest, which must match the public release's version and protocol.
    internal static void VerifyPreinstalled(string directory, Release release, string publicKey, Action<ProgressInfo> progress, CancellationToken token, bool quick = false) {
        token.ThrowIfCancellationRequested(); release = VerifyRelease(release, publicKey);
        if (release.Origin != ReleaseOrigin.Public) throw new InvalidDataException("外网游戏校验需要外网签名清单。"); var root = ValidateRoot(directory); var installed = ReadLocalManifest(root, publicKey);
        // The installed manifest may be LAN or GameInstall, but its version and protocol must
        // equal the public release's.
        if (installed.version != release.version || installed.protocol != release.protocol) throw new IOException(GameInstallNotice); CheckInstalledFiles(root, installed, progress, token, quick);
    }
    // Full verification hashes every file listed in the prepared or installed signed manifest.
    internal static void VerifyInstalledFully(string directory, Action<ProgressInfo> progress, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var root = ValidateRoot(directory);
        var key = PublicKey();
        // A prepared record, when present, takes precedence over the installed manifest.
        var expected = File.Exists(Resolve(root, PreparedManifest)) ? ReadPreparedFiles(root, key) : ReadLocalManifest(root, key);
        CheckInstalledFiles(root, expected, progress, token, false);
    }
    private static Release ReadLocalManifest(string root, string publicKey) {
        // Every expected failure while reading the local manifest becomes an IOException with the
        // install notice, keeping the original as the inner exception.
        try { return LoadInstalled(root, publicKey); } catch (InvalidDataException e) { throw new IOException(GameInstallNotice, e); } catch (IOException e) { throw new IOException(GameInstallNotice, e); } catch (ArgumentException e) { throw new IOException(GameInstallNotice, e); } catch (FormatException e) { throw new IOException(GameInstallNotice, e); } catch (InvalidOperationException e) { throw new IOException(GameInstallNotice, e); } catch (OverflowException e) { throw new IOException(GameInstallNotice, e); } catch (CryptographicException e) { throw new IOException(GameInstallNotice, e); }
    }
    // A hash-named asset object whose file name starts with its two-character folder name.
    private static bool IsOrdinaryAsset(FileEntry file) { var m = GameAssetObject.Match(file.path); return m.Success && m.Groups[2].Value.StartsWith(m.Groups[1].Value, StringComparison.Ordinal); }
    private static void CheckInstalledFiles(string root, Release installed, Action<ProgressInfo> progress, CancellationToken token, bool quick) {
        // Quick mode hashes all non-asset files and leaves ordinary asset objects to a size check
        // below.
        var expected = quick ? installed.files.Where(f => !IsOrdinaryAsset(f)).ToArray() : installed.files;
        long totalBytes = expected.Sum(file => file.size), hashed = 0; int n = 0;
        foreach (var file in expected) {
            token.ThrowIfCancellationRequested();
            if (!Matches(Resolve(root, file.path), file)) throw new IOException(GameInstallNotice);
            // Progress is reported every 40 files. Quick mode scales into 0 to 88 percent, so 40
            // of 400 hashed files shows 8, and the full check's message counts against the
            // manifest's total.
            hashed += file.size; if (++n % 40 == 0) Report(progress, quick ? "检查运行文件…" : "完整校验 " + n + " / " + installed.files.Length, (quick ? 88 : 100) * n / Math.Max(1, expected.Length), hashed, totalBytes);
        }
        if (quick) {
            // Quick mode checks asset objects by presence and size only.
            Report(progress, "检查游戏资源是否齐全…", 90, hashed, totalBytes);
            // Asset objects are grouped by folder, and each folder is listed once instead of
            // probing each file.
            foreach (var folder in installed.files.Where(IsOrdinaryAsset).GroupBy(file => file.path.Substring(0, file.path.LastIndexOf('/')))) {
                token.ThrowIfCancellationRequested();
                var path = Resolve(root, folder.Key);
                if (!Directory.Exists(path)) throw new IOException(GameInstallNotice);
                var names = folder.ToDictionary(file => file.path.Substring(file.path.LastIndexOf('/') + 1), StringComparer.Ordinal);
                foreach (var child in new DirectoryInfo(path).EnumerateFiles()) {
                    token.ThrowIfCancellationRequested(); FileEntry expectedChild;
                    // Unlisted files in an asset folder are ignored.
                    if (!names.TryGetValue(child.Name, out expectedChild)) continue;
                    // A listed name must be a regular file of the signed size.
                    if ((child.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || child.Length != expectedChild.size) throw new IOException(GameInstallNotice);
                    names.Remove(child.Name);
                }
                // Any listed name not found in the folder fails.
                if (names.Count != 0) throw new IOException(GameInstallNotice);
            }
        }
        token.ThrowIfCancellationRequested(); Report(progress, quick ? "快速检查完成" : "完整校验完成", 100, hashed, totalBytes);
    }
    /// <summary>
    /// Public entry for the package route, using the embedded key and a GameInstall-origin
    /// download.
    /// </summary>
    public void Sync(string directory, Release release, Action<ProgressInfo> progress, CancellationToken token) { SyncGameFiles(directory, release, PublicKey(), delegate(PackageInfo package, string zip, Action<ProgressInfo> report, CancellationToken cancel) { Download(ReleaseOrigin.GameInstall, package.url, zip, package.sha256, package.size, report, cancel); }, progress, token); }
    internal void SyncGameFiles(string directory, Release release, string key, Action<PackageInfo, string, Action<ProgressInfo>, CancellationToken> download, Action<ProgressInfo> progress, CancellationToken token) { SyncGameFiles(directory, release, key, download, progress, token, null); }
    private void SyncGameFiles(string directory, Release release, string key, Action<PackageInfo, string, Action<ProgressInfo>, CancellationToken> download, Action<ProgressInfo> progress, CancellationToken token, Action seedPrivateStage) {
        token.ThrowIfCancellationRequested();
        if (release == null || release.Origin != ReleaseOrigin.GameInstall) throw new IOException(GameInstallNotice);
        release = VerifyRelease(release, key); var root = ValidateRoot(directory);
        if (IsGameRunning(root)) throw new IOException("游戏正在运行，请先正常退出，再安装或修复。");
        // A root without the marker must be empty; the marker is then written, so later runs
        // accept the root once it is no longer empty.
        Directory.CreateDirectory(root); var marker = Resolve(root, Marker);
        if (!File.Exists(marker)) { if (Directory.GetFileSystemEntries(root).Length > 0) throw new IOException("首次安装请选择空文件夹，避免改动已有客户端。"); AtomicWrite(marker, Encoding.UTF8.GetBytes("RalriVo managed client v1\n")); }
        // The lock file is held with FileShare.None until the end, so a second sync on the same
        // root fails to open it with an IOException.
        using (new FileStream(Resolve(root, ".install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            // A missing or invalid installed manifest counts as no install.
            Release installed = null; try { installed = LoadInstalled(root, key); } catch { }
            // An installed version newer than the offered one refuses the update.
            if (installed != null && new Version(installed.version) > new Version(release.version)) throw new InvalidOperationException("更新服务器提供了较旧版本，已拒绝回退。");
            if (seedPrivateStage != null) seedPrivateStage();
            var changed = new List<FileEntry>(); long total = release.files.Sum(f => f.size), done = 0; int n = 0;
            // Collects every file whose live copy does not match, reporting progress by bytes
            // every 25 files.
            foreach (var file in release.files) { token.ThrowIfCancellationRequested(); if (!Matches(Resolve(root, file.path), file)) changed.Add(file); done += file.size; if (++n % 25 == 0) Report(progress, "校验客户端文件 " + n + " / " + release.files.Length, (int)(done * 100 / Math.Max(1, total)), done, total); }
            // The zip is cached under its package hash, so an interrupted download resumes into
            // the same name.
            var stage = Resolve(root, ".update-stage"); Directory.CreateDirectory(stage); var cache = Resolve(root, ".download-cache"); Directory.CreateDirectory(cache); var zip = Resolve(cache, release.package.sha256 + ".zip");
            if (changed.Count > 0) {
                // Preserve old + new + package plus a small file-system/final-swap reserve.
                long needed = changed.Sum(f => f.size) * 2 + release.package.size + 50L * 1024 * 1024;
                if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < needed) throw new IOException("磁盘空间不足，请预留约 " + Math.Ceiling(needed / 1024.0 / 1024 / 1024) + " GB 后重试。");
            // The whole package is downloaded even for a small repair, then checked again here by
            // size and hash.
            download(release.package, zip, progress, token);
            if (new FileInfo(zip).Length != release.package.size || HashFile(zip) != release.package.sha256) throw new InvalidDataException("安装包校验失败，请重试。");
            // Only changed paths are extracted into the stage, though every entry is still checked
            // against the manifest.
            ExtractPackage(zip, stage, release.files, progress, token, new HashSet<string>(changed.Select(f => f.path), StringComparer.OrdinalIgnoreCase));
            }
            token.ThrowIfCancellationRequested();
            // Committing replaces JARs Windows may be holding open. Never replace a running installation.
            if (IsGameRunning(root)) throw new IOException("检测到游戏已经启动，更新暂不应用；退出后重试。");
            // Staged copies are checked once more just before the commit.
            foreach (var file in changed) if (!Matches(Resolve(stage, file.path), file)) throw new InvalidDataException("待更新文件校验失败。");
            // Backups go into a new UTC-timestamped folder under .backups.
            var backup = Resolve(root, ".backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture));
            var written = new List<Tuple<string, string>>();
            try {
                // The two manifest files are recorded first, and rollback runs in reverse, so they
                // are restored last. A null backup marks a file that did not exist, which rollback
                // deletes.
                foreach (var name in new[] { ".installed-release.json", ".installed-release.sig" }) {
                    var livePath = Resolve(root, name); string backupCopy = null;
                    // File.Copy with overwrite set to false fails if a backup already exists at
                    // that name.
                    if (File.Exists(livePath)) { backupCopy = Resolve(backup, name); Directory.CreateDirectory(Path.GetDirectoryName(backupCopy)); File.Copy(livePath, backupCopy, false); }
                    written.Add(Tuple.Create(livePath, backupCopy));
                }
                for (int i = 0; i < changed.Count; i++) {
                    var file = changed[i]; var target = Resolve(root, file.path); string backupCopy = null;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Each live file is copied to the backup before the staged copy replaces it.
                    if (File.Exists(target)) { backupCopy = Resolve(backup, file.path); Directory.CreateDirectory(Path.GetDirectoryName(backupCopy)); File.Copy(target, backupCopy, false); }
                    written.Add(Tuple.Create(target, backupCopy)); var source = Resolve(stage, file.path);
                    // File.Move throws for an already-existing destination in .NET Framework.
                    if (File.Exists(target)) File.Replace(source, target, null); else File.Move(source, target);
                    Report(progress, "正在应用已校验文件 " + (i + 1) + " / " + changed.Count, (i + 1) * 100 / Math.Max(1, changed.Count), 0, 0);
                }
                // The signed manifest is written only after every file is in place, so a run
                // stopped partway still carries the old manifest.
                AtomicWrite(Resolve(root, ".installed-release.json"), release.Raw); AtomicWrite(Resolve(root, ".installed-release.sig"), Encoding.ASCII.GetBytes(Convert.ToBase64String(release.Signature)));
            } catch {
                var rollbackFailed = false;
                foreach (var item in written.AsEnumerable().Reverse()) { try { if (item.Item2 == null) File.Delete(item.Item1); else AtomicCopy(item.Item2, item.Item1); } catch { rollbackFailed = true; } }
                if (rollbackFailed) throw new IOException("更新没有完成，部分文件恢复失败。备份保存在 .backups，请再次执行修复。");
                throw;
            }
            // The cached zip is removed only after a run that used it; a failure to delete it is
            // ignored.
            if (changed.Count > 0) try { File.Delete(zip); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Report(progress, "客户端 " + release.version + " 已校验完成，可以进入服务器。", 100, total, total);
        }
    }
    // Files are extracted into a fresh staging tree and verified before touching the live game directory.
    internal static void ExtractPackage(string zipPath, string staging, FileEntry[] files, Action<ProgressInfo> progress, CancellationToken token, HashSet<string> needed = null) {
        // Manifest and zip paths are compared without case, and each entry may appear only once.
        var expected = files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int n = 0;
        using (var zip = ZipFile.OpenRead(zipPath)) {
            foreach (var entry in zip.Entries) {
                token.ThrowIfCancellationRequested(); SafeRelative(entry.FullName);
                FileEntry file;
                // Every entry, needed or not, must be listed, unique and of the listed size.
                if (!expected.TryGetValue(entry.FullName, out file) || !seen.Add(entry.FullName) || entry.Length != file.size) throw new InvalidDataException("安装包包含清单之外、重复或大小异常的文件。");
                // Repair extracts only the changed subset; package membership and size above still cover all.
                if (needed != null && !needed.Contains(file.path)) continue;
                var target = Resolve(staging, file.path);
                // A staged file that already matches is kept, so a rerun after an interruption
                // skips it.
                if (!Matches(target, file)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var source = entry.Open())
                    using (var stream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        var buffer = new byte[256 * 1024]; long written = 0; int count;
                        // Writing more than the declared size aborts; the finished file is then
                        // hashed from disk.
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); written += count; if (written > file.size) throw new InvalidDataException("解压大小异常。"); stream.Write(buffer, 0, count); }
                    }
                    if (!Matches(target, file)) throw new InvalidDataException("安装包中的文件校验失败。");
                }
                // Progress is reported every 25 entries, scaled by the manifest's file count.
                if (++n % 25 == 0) Report(progress, "解压并校验 " + n + " / " + files.Length, n * 100 / files.Length, 0, 0);
            }
        }
        // Since entries are unique and all listed, an equal count means every listed file was
        // present.
        if (seen.Count != files.Length) throw new InvalidDataException("安装包缺少文件。");
    }
    /// <summary>
    /// Writes a uniquely named sibling, then replaces or moves it onto the target, so the target
    /// never holds a partly written file.
    /// </summary>
    internal static void AtomicWrite(string target, byte[] bytes) { RejectLinks(target); Directory.CreateDirectory(Path.GetDirectoryName(target)); var temp = target + ".new-" + Guid.NewGuid().ToString("N"); File.WriteAllBytes(temp, bytes); if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); }
    /// <summary>
    /// The same pattern for copying; rollback restores and self-update go through a temporary
    /// sibling.
    /// </summary>
    private static void AtomicCopy(string source, string target) { RejectLinks(target); var temp = target + ".new-" + Guid.NewGuid().ToString("N"); File.Copy(source, temp, false); if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); }
    // Offline Minecraft accepts any unique nickname; this restores a stable per-nickname UUID for dedicated save storage.
    internal static string OfflineUuid(string name) { using (var md5 = MD5.Create()) { var b = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + name)); b[6] = (byte)((b[6] & 0x0f) | 0x30); b[8] = (byte)((b[8] & 0x3f) | 0x80); var h = Hex(b); return h.Substring(0,8)+"-"+h.Substring(8,4)+"-"+h.Substring(12,4)+"-"+h.Substring(16,4)+"-"+h.Substring(20); } }
    // A CR or LF would split the @-response file into an unintended option.
    internal static string QuoteArgument(string value) { if (value == null || value.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new InvalidDataException("启动参数包含不支持的字符。"); return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    internal static string[] BuildArguments(string directory, string nickname, int memoryMb, Release release, string serverOverride = null) {
        // The nickname must be 1 to 16 ASCII letters, digits or underscores, and memory must be
        // 1024 to 8192 MB.
        var root = ValidateRoot(directory); if (nickname == null || !Regex.IsMatch(nickname, "\\A[A-Za-z0-9_]{1,16}\\z")) throw new ArgumentException("角色名须为 1–16 位英文字母、数字或下划线；老玩家请保持原名及大小写。"); if (memoryMb < 1024 || memoryMb > 8192) throw new ArgumentException("游戏内存需在 1024–8192 MB 之间。");
        // An override must be the loopback host with a four- or five-digit port that does not
        // start with 0.
        if (serverOverride != null && !Regex.IsMatch(serverOverride, "\\A127\\.0\\.0\\.1:[1-9][0-9]{3,4}\\z")) throw new ArgumentException("游戏连接必须使用本机账号通道。");
        // An enabled account requires an override; otherwise the manifest's host and port are used
        // whenever no override is given.
        if (release.account != null && release.account.enabled && serverOverride == null) throw new IOException("请先登录并选择所属角色。");
        var values = new Dictionary<string,string> { {"username", nickname }, { "uuid", OfflineUuid(nickname) }, { "gameDir", Resolve(root, "game") }, { "assetsDir", Resolve(root, "game/assets") }, { "natives", Resolve(root, "native-cache") }, { "classpath", String.Join(";", release.launch.classpath.Select(f => Resolve(root, f))) }, { "version", release.gameVersion }, { "server", serverOverride ?? (release.serverHost + ":" + release.serverPort) }, { "launcher_name", "RalriVo" }, { "launcher_version", AppVersion } };
        // Replaces ${name} placeholders in manifest arguments, and an unknown name throws, so
        // ${gameDir} resolves but ${other} fails.
        Func<string,string> sub = text => Regex.Replace(text, "\\$\\{([^}]+)\\}", m => { string v; if (!values.TryGetValue(m.Groups[1].Value, out v)) throw new InvalidDataException("不认识的启动变量：" + m.Groups[1].Value); return v; });
        var args = new List<string> { "-Xms512M", "-Xmx" + memoryMb + "M" };
        // The exit agent receives the override, or an empty string, as its option.
        args.Add("-javaagent:" + Resolve(root, ".launcher-support/disconnect-exit-agent.jar") + "=" + (serverOverride ?? ""));
        args.AddRange(release.launch.jvmArgs.Select(sub)); args.Add(release.launch.mainClass); args.AddRange(release.launch.gameArgs.Select(sub));
        // Each argument is quoted here only to refuse CR or LF before anything is written.
        foreach (var a in args) QuoteArgument(a);
        return args.ToArray();
    }
    public bool IsGameRunning(string directory) {
        // Do not call ValidateRoot here: this scan must stay non-throwing for any directory.
        if (String.IsNullOrWhiteSpace(directory)) return false; var root = Path.GetFullPath(directory).TrimEnd('\\') + "\\";
        // Any java or javaw whose module path is under the root counts as running; processes that
        // cannot be inspected are skipped.
        foreach (var name in new[] { "java", "javaw" }) foreach (var p in Process.GetProcessesByName(name)) using (p) { try { if (p.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true; } catch (Win32Exception) { } catch (InvalidOperationException) { } }
        return false;
    }
    // A managed game is the installed runtime's java/javaw started with exactly this launcher's response file.
    internal static bool MatchesManagedGame(string directory, string executable, string commandLine) {
        if (String.IsNullOrWhiteSpace(executable) || String.IsNullOrWhiteSpace(commandLine)) return false;
        var root = Path.GetFullPath(directory);
        var expectedExecutable = Path.Combine(root, "runtime", "bin", "java.exe");
        var expectedWindowExecutable = Path.Combine(root, "runtime", "bin", "javaw.exe");
        var actualExecutable = Path.GetFullPath(executable);
        // Compare both full paths, not just their file names.
        if (!String.Equals(actualExecutable, expectedExecutable, StringComparison.OrdinalIgnoreCase) && !String.Equals(actualExecutable, expectedWindowExecutable, StringComparison.OrdinalIgnoreCase)) return false;
        // Exactly two arguments: the executable path and the response-file name.
        int argc;
        // CommandLineToArgvW splits the command line by Windows rules into a block that LocalFree
        // releases in the finally clause.
        IntPtr argv = CommandLineToArgvW(commandLine, out argc);
        if (argv == IntPtr.Zero) return false;
        try {
            if (argc != 2) return false;
            var first = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, 0));
            var response = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, IntPtr.Size));
            if (String.IsNullOrEmpty(first) || String.IsNullOrEmpty(response) || !response.StartsWith("@", StringComparison.Ordinal)) return false;
            // The path after @ is made absolute and must be this root's .launch-arguments.txt, and
            // the first argument must name the same executable.
            var responsePath = Path.GetFullPath(response.Substring(1));
            return String.Equals(Path.GetFullPath(first), actualExecutable, StringComparison.OrdinalIgnoreCase) && String.Equals(responsePath, Path.Combine(root, ".launch-arguments.txt"), StringComparison.OrdinalIgnoreCase);
        } catch (ArgumentException) { return false; } catch (NotSupportedException) { return false; } finally { LocalFree(argv); }
    }
    /// <summary>
    /// Native functions used only by MatchesManagedGame.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CommandLineToArgvW(string commandLine, out int count);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    // Only exact managed runtime processes still matching their original start fields are killed.
    private sealed class GameProcessDetails { internal string Executable; internal string CommandLine; internal DateTime StartedUtc; }
    /// <summary>
    /// Queries WMI through System.Management loaded by reflection. Returns the executable path,
    /// full command line and UTC start time of the first row, or null when there is no row or no
    /// creation date.
    /// </summary>
    private static GameProcessDetails ReadGameProcess(int pid) {
        var management = Assembly.Load("System.Management, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
        var searcherType = management.GetType("System.Management.ManagementObjectSearcher", true);
        using (var searcher = (IDisposable)Activator.CreateInstance(searcherType, new object[] { "SELECT ExecutablePath,CommandLine,CreationDate FROM Win32_Process WHERE ProcessId=" + pid })) {
            using (var rows = (IDisposable)searcherType.GetMethod("Get", Type.EmptyTypes).Invoke(searcher, null)) foreach (var row in (System.Collections.IEnumerable)rows) using (var managed = (IDisposable)row) {
                Func<string, string> value = name => Convert.ToString(row.GetType().GetProperty("Item").GetValue(row, new object[]{name}));
                var creation = value("CreationDate"); if (String.IsNullOrEmpty(creation)) return null;
                var converter = management.GetType("System.Management.ManagementDateTimeConverter", true);
                var started = (DateTime)converter.GetMethod("ToDateTime").Invoke(null, new object[]{creation});
                return new GameProcessDetails{ Executable = value("ExecutablePath"), CommandLine = value("CommandLine"), StartedUtc = started.ToUniversalTime() };
            }
        }
        return null;
    }
    /// <summary>
    /// Counts the managed game processes for this root that were stopped or could not be stopped;
    /// other processes are left alone.
    /// </summary>
    public CloseGameResult ForceCloseGame(string directory) {
        var root = ValidateRoot(directory); var result = new CloseGameResult();
        var expectedJava = Path.Combine(root, "runtime", "bin", "java.exe");
        var expectedJavaw = Path.Combine(root, "runtime", "bin", "javaw.exe");
        foreach (var name in new[] { "java", "javaw" }) foreach (var process in Process.GetProcessesByName(name)) using (process) {
            bool managed = false;
            try {
                // Only the root's own java.exe or javaw.exe is considered; other Java processes
                // are skipped.
                string path = process.MainModule.FileName; managed = String.Equals(path, expectedJava, StringComparison.OrdinalIgnoreCase) || String.Equals(path, expectedJavaw, StringComparison.OrdinalIgnoreCase); if (!managed) continue;
                // The start time from the Process object is compared below with the WMI record to
                // detect a reused PID.
                IntPtr pinned = process.Handle; var startedUtc = process.StartTime.ToUniversalTime();
                var details = ReadGameProcess(process.Id);
                // A process that exited during the lookup is skipped, and a missing WMI record
                // counts as a failure.
                if (process.HasExited) continue;
                if (details == null) { result.Failed++; continue; }
                // Reused numeric PIDs or renamed Java executables must never be killed.
                if (Math.Abs((details.StartedUtc - startedUtc).Ticks) > TimeSpan.TicksPerMillisecond || !String.Equals(details.Executable, path, StringComparison.OrdinalIgnoreCase) || !MatchesManagedGame(root, details.Executable, details.CommandLine)) continue;
                // A killed process counts as stopped only if it exits within 5 seconds.
                process.Kill(); if (process.WaitForExit(5000)) result.Stopped++; else result.Failed++;
            } catch (InvalidOperationException) { } catch { if (managed) result.Failed++; }
        }
        return result;
    }

    /// <summary>
    /// Checks the public profile, installed version, running state, server protocol and key file
    /// hashes, then writes the options, the agent and a response file. It starts Java with its
    /// output logged and returns the process if it survives 1.5 seconds.
    /// </summary>
    public Process StartGame(string directory, string nickname, int memoryMb, string language, Release requested, string serverOverride = null, CancellationToken cancellationToken = default(CancellationToken)) {
        cancellationToken.ThrowIfCancellationRequested();
        // Launch requires a public account profile and a loopback override.
        if (requested == null || requested.Origin != ReleaseOrigin.Public || requested.account == null || !requested.account.IsPublicProfile || serverOverride == null) throw new IOException("请先登录并选择所属角色。");
        // The installed signed manifest, not the requested release, supplies the launch data and
        // file hashes.
        var root = ValidateRoot(directory); var release = LoadInstalled(root);
        if (release.version != requested.version) throw new IOException(GameInstallNotice);
        if (IsGameRunning(root)) throw new IOException("这份客户端已经启动，请切回游戏窗口。");
        // The server status must be online and report the installed protocol.
        var serverStatus = ProbeServer(requested.account, cancellationToken);
        if (!serverStatus.Online) throw new IOException(String.IsNullOrWhiteSpace(serverStatus.Error) ? "游戏服暂不可达，请稍后重试。" : serverStatus.Error);
        if (serverStatus.Protocol != release.protocol) throw new IOException("服务器游戏版本与客户端不匹配，请等待管理员更新发布包。");
        var args = BuildArguments(root, nickname, memoryMb, release, serverOverride);
        // Verify the launch-critical files against the signed manifest's hash and size; a tampered or
        // half-replaced runtime/game must not be executed.
        foreach (var path in new[] { release.launch.javaPath, "game/versions/26.3/26.3.jar" }) {
            // Single throws unless the manifest lists the path exactly once.
            var file = release.files.Single(f => f.path == path); if (!Matches(Resolve(root, path), file)) throw new InvalidDataException(GameInstallNotice);
        }
        InstallClientExitAgent(root);
        // Empty native cache folders are created before launch.
        foreach (var directoryName in new[] { "java", "jna", "lwjgl", "netty" }) Directory.CreateDirectory(Resolve(root, "native-cache/" + directoryName));
        var optionsPath = Resolve(root, "game/options.txt");
        var options = File.Exists(optionsPath) ? File.ReadAllLines(optionsPath, Encoding.UTF8).ToList() : new List<string>();
        // All lang: lines are replaced by a single one for the chosen language, zh_cn or en_us.
        options.RemoveAll(line => line.StartsWith("lang:", StringComparison.Ordinal)); options.Add("lang:" + (language == "zh_cn" ? "zh_cn" : "en_us"));
        // The previous options file is copied to a backup on each launch.
        if (File.Exists(optionsPath)) File.Copy(optionsPath, Resolve(root, "game/options.launcher-backup.txt"), true);
        AtomicWrite(optionsPath, new UTF8Encoding(false).GetBytes(String.Join("\n", options) + "\n"));
        // Keep the argument response file outside the game's working directory.
        var response = Resolve(root, ".launch-arguments.txt"); AtomicWrite(response, new UTF8Encoding(false).GetBytes(String.Join("\n", args.Select(QuoteArgument)) + "\n"));
        // The only command-line argument is @ followed by the quoted response path; output is
        // redirected for the log.
        var info = new ProcessStartInfo{ FileName = Resolve(root, release.launch.javaPath), Arguments = "@\"" + response + "\"", WorkingDirectory = Resolve(root, "game"), UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // Removing these variables keeps the host's Java options and classpath from altering the
        // launch.
        foreach (var variable in new[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS", "CLASSPATH" }) info.EnvironmentVariables.Remove(variable);
        // The log is overwritten on each launch; logLock serializes the two output handlers with
        // the final dispose.
        var log = Resolve(root, "launcher-startup.log"); var writer = new StreamWriter(log, false, new UTF8Encoding(false)) { AutoFlush = true }; var logLock = new Object();
        var launched = new Process { StartInfo = info };
        // Lines that arrive after the writer is disposed are dropped.
        DataReceivedEventHandler capture = delegate(Object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (logLock) { try { writer.WriteLine(e.Data); } catch (ObjectDisposedException) { } } };
        launched.OutputDataReceived += capture; launched.ErrorDataReceived += capture;
        // If starting fails, the writer and process are disposed before rethrowing.
        try { cancellationToken.ThrowIfCancellationRequested(); if (!launched.Start()) throw new IOException("Java 未能启动。"); launched.BeginOutputReadLine(); launched.BeginErrorReadLine(); }
        catch { writer.Dispose(); launched.Dispose(); throw; }
        // An exit within 1.5 seconds is reported as a failed start, with the exit code and the log
        // path.
        if (launched.WaitForExit(1500)) { launched.WaitForExit(); var code = launched.ExitCode; writer.Dispose(); launched.Dispose(); throw new IOException("游戏启动后立即退出（代码 " + code + "）。启动日志：" + log + "。可先执行安装修复。"); }
        // Once the process exits, a pool thread waits for the output to drain and then disposes
        // the writer and the process; EnableRaisingEvents is set after the handler is attached.
        launched.Exited += delegate {
            // Drain the remaining output on a worker, then close the log and the process.
            ThreadPool.QueueUserWorkItem(delegate {
                try { launched.WaitForExit(); }
                finally { lock (logLock) writer.Dispose(); launched.Dispose(); }
            });
        }; launched.EnableRaisingEvents = true;
        return launched;
    }

    // Writes the bundled exit agent into the game tree when it is missing or differs, and returns its path.
    internal static string InstallClientExitAgent(string root) {
        byte[] data;
        // The embedded agent is capped at 256 KiB and read into memory.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalriVo.DisconnectExitAgent.jar")) { if (stream == null || stream.Length > 256 * 1024) throw new IOException("退出游戏组件缺失，请更新启动器。"); using (var memory = new MemoryStream()) { stream.CopyTo(memory); data = memory.ToArray(); } }
        string target = Resolve(root, ".launcher-support/disconnect-exit-agent.jar");
        // The jar is rewritten only when it is missing or its SHA-256 differs.
        using (var sha = SHA256.Create()) { if (!File.Exists(target) || !sha.ComputeHash(File.ReadAllBytes(target)).SequenceEqual(sha.ComputeHash(data))) { Directory.CreateDirectory(Path.GetDirectoryName(target)); AtomicWrite(target, data); } }
        return target;
    }
    public static ServerStatus ProbeServer() { return ProbeServer(AccountConfig, CancellationToken.None); }
    /// <summary>
    /// Queries the status with the discovery timeout; expected failures become an offline status.
    /// </summary>
    internal static ServerStatus ProbeServer(AccountPlatform account, CancellationToken token) { return ProbeAccountStatus(account, delegate(AccountPlatform route) { return QueryStatus(route, PublicDiscoveryTimeout, token); }); }
    private static ServerStatus QueryStatus(AccountPlatform account, int timeout, CancellationToken token) {
        return new AccountClient(account).Call<ServerStatus>("/api/platform/status", "GET", null, null, timeout, token);
    }
    internal static ServerStatus ProbeAccountStatus(AccountPlatform account, Func<AccountPlatform, ServerStatus> query) {
        // A missing or disabled account returns an offline status with a message.
        if (account == null || !account.enabled) return new ServerStatus { Online = false, Error = "还没读取登录配置，请先检查更新。" };
        // Only expected query failures become an offline status; unexpected exceptions still propagate.
        ServerStatus status = TryQueryStatus(account, query);
        if (status == null) status = new ServerStatus { Online = false, Error = "登录服务暂不可达，请检查网络连接。" };
        return status;
    }
    private static ServerStatus TryQueryStatus(AccountPlatform account, Func<AccountPlatform, ServerStatus> query) {
        try { return query(account); }
        catch (IOException) { /* unavailable service, malformed response, or signature/identity mismatch */ }
        catch (WebException) { /* network timeout or certificate failure */ }
        catch (InvalidOperationException) { /* platform refused to create the transport */ }
        catch (ArgumentException) { /* malformed URI or protocol data */ }
        catch (FormatException) { /* invalid encoded value */ }
        catch (OverflowException) { /* pathologically large length field */ }
        // null means one of the expected failures above occurred.
        return null;
    }

    /// <summary>
    /// Returns null when the signed launcher version is not newer; otherwise downloads to
    /// updates\&lt;hash&gt;.exe, skipping the transfer if a valid copy is already there.
    /// </summary>
    public string PrepareSelfUpdate(Release release, CancellationToken token = default(CancellationToken)) { release = VerifyRelease(release, PublicKey()); if (new Version(release.launcher.version) <= new Version(AppVersion)) return null; var file = Path.Combine(AppData, "updates", release.launcher.sha256 + ".exe"); Download(release.Origin, release.launcher.url, file, release.launcher.sha256, release.launcher.size, null, token); return file; }
    public void LaunchSelfUpdate(Release release, string verifiedExecutable) {
        release = VerifyRelease(release, PublicKey());
        // Relaunch is refused unless the verified release is newer.
        if (new Version(release.launcher.version) <= new Version(AppVersion)) throw new InvalidDataException("启动器更新文件校验失败。");
        LaunchVerifiedUpdate(verifiedExecutable, release.launcher.size, release.launcher.sha256);
    }
    internal static void LaunchVerifiedUpdate(string verifiedExecutable, long size, string hash) {
        // The executable is checked again by size and hash right before it is started.
        RejectLinks(verifiedExecutable);
        var file = new FileInfo(verifiedExecutable);
        if (file.Length != size || HashFile(verifiedExecutable) != hash) throw new InvalidDataException("启动器更新文件校验失败。");
        string target = Assembly.GetExecutingAssembly().Location;
        // The new executable receives --apply-update, this process ID and the current location as
        // base64 UTF-8, so spaces in the path need no quoting.
        Process.Start(new ProcessStartInfo { FileName = verifiedExecutable, Arguments = "--apply-update " + Process.GetCurrentProcess().Id + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(target)), UseShellExecute = false });
    }
    /// <summary>
    /// Return codes: 0 on success and 1 on any exception. 2 means bad arguments, a target that is a
    /// different assembly, or a target that the given process is not running. 3 means the old
    /// process was still running after 30 seconds.
    /// </summary>
    internal static int ApplySelfUpdate(string pidText, string targetBase64) {
        try {
            int pid; if (!int.TryParse(pidText, out pid)) return 2;
            var target = Encoding.UTF8.GetString(Convert.FromBase64String(targetBase64));
            RejectLinks(target);
            var current = Assembly.GetExecutingAssembly().Location;
            if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || target.Equals(current, StringComparison.OrdinalIgnoreCase) || !File.Exists(target) || AssemblyName.GetAssemblyName(target).Name != AssemblyName.GetAssemblyName(current).Name) return 2;
            // The PID must belong to a process running the target, and it is waited on for up to
            // 30 seconds.
            try { using (var old = Process.GetProcessById(pid)) { if (!String.Equals(old.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) return 2; if (!old.WaitForExit(30000)) return 3; } }
            catch (ArgumentException) { /* already gone */ }
            // The old executable is saved as .previous before this one replaces it.
            if (File.Exists(target)) File.Copy(target, target + ".previous", true);
            AtomicCopy(current, target);
            try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = false }); return 0; }
            catch { if (File.Exists(target + ".previous")) AtomicCopy(target + ".previous", target); throw; }
        } catch { return 1; }
    }
}

}
