/*
 * Tests the launcher core's rules for signed manifests, downloads, package extraction and launch
 * arguments. For each rule a valid input must pass first, and then single-change variants must
 * each fail with one exact message. Manifests start as anonymous objects and are round-tripped
 * through JavaScriptSerializer into dictionaries, so a case can edit one field. They are then
 * serialized to UTF-8 and signed with the RSA key found under stubs. Whether the edit comes before
 * or after signing decides if the signature or a content rule must refuse it. Download cases run
 * against a loopback HttpListener whose reply each case supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RalriVo.FirstInstall;
using Xunit;

namespace RalriVo.Tests {
    // The rules the release and game jobs rest on: what a signed manifest may say, how a download resumes,
    // which hashes are checked, what the game is started with and when it may start. Each case is a fault
    // the code must catch; the cases of one rule are checked together and every miss is reported.
    [Trait("Category", "Offline")]
    public sealed class GameRulesTests {
        /// <summary>
        /// One serializer both builds the editable dictionaries and produces the bytes that are
        /// signed and parsed, so a signature covers exactly the bytes the parser sees.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Sixty-four hex characters, the shape of a SHA-256 digest; used where only the form of a
        /// hash matters, and as a digest that differs from the real one in mismatch cases.
        /// </summary>
        static readonly string Hash = new string('a', 64);

        // The private half of the release key, kept for the stand-ins in stubs/.
        static byte[] Sign(byte[] bytes) {
            // Walks upward from the test binary folder until one holds
            // stubs/release-signing-key.xml. At the root Path.GetDirectoryName returns null and
            // Path.Combine then throws, so a missing key fails the test instead of looping.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "release-signing-key.xml"))) folder = Path.GetDirectoryName(folder);
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(folder, "stubs", "release-signing-key.xml")));
                // RSACryptoServiceProvider signs the SHA-256 hash with PKCS#1 v1.5 padding.
                // LauncherCore.PublicKey() has to accept these signatures for the unchanged
                // documents to pass.
                return rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"));
            }
        }

        static Dictionary<string, object> Document(object value) {
            // The round trip turns nested anonymous objects into Dictionary<string, object> and
            // arrays into object[], which is what Part, File0 and the vanilla helper cast to.
            return (Dictionary<string, object>)Json.DeserializeObject(Json.Serialize(value));
        }

        static Dictionary<string, object> PublicRelease() {
            return Document(new {
                schema = 1, version = "1.0.0", gameVersion = "26.3", protocol = 777, notes = "n", serverGameplayVersion = "1.0.0",
                account = new { enabled = true, apiUrl = AccountPlatform.PublicApi, certificateSha256 = AccountPlatform.PublicGamePin, gatewayHost = "mc.privovex.example", gatewayPort = 25567 },
                launcher = new { version = "1.4.31", url = "downloads/RalriVoLauncher.exe", sha256 = Hash, size = 10 },
            });
        }

        static Dictionary<string, object> GameInstall() {
            return Document(new {
                schema = 1, version = "1.0.0", gameVersion = "26.3", protocol = 777,
                package = new { url = "games/1.0.0/" + Hash + ".zip", sha256 = Hash, size = 10 },
                files = new[] { new { path = "runtime/bin/javaw.exe", sha256 = Hash, size = 5 }, new { path = "game/versions/26.3/26.3.jar", sha256 = Hash, size = 5 } },
                launch = new { javaPath = "runtime/bin/javaw.exe", classpath = new[] { "game/versions/26.3/26.3.jar" }, mainClass = "net.minecraft.client.main.Main", assetIndex = "34", jvmArgs = new string[0], gameArgs = new string[0] },
            });
        }

        static Dictionary<string, object> Part(Dictionary<string, object> document, string name) { return (Dictionary<string, object>)document[name]; }
        static Dictionary<string, object> File0(Dictionary<string, object> document) { return (Dictionary<string, object>)((object[])document["files"])[0]; }

        // Runs each case and collects the ones that did not end with the expected message.
        static void Expect(IEnumerable<Tuple<string, string, Action>> cases) {
            // Every case runs even after one misses, so a single failing assertion lists all rules
            // that were not enforced.
            var misses = new List<string>();
            foreach (var item in cases) {
                // Returning normally is itself a miss; a case passes only by throwing with the
                // exact expected text, and the exception type is not checked.
                try { item.Item3(); misses.Add(item.Item1 + ": accepted"); }
                catch (Exception error) { if (error.Message != item.Item2) misses.Add(item.Item1 + ": " + error.GetType().Name + " " + error.Message); }
            }
            // On failure Assert.Empty prints each miss as the case name followed by either
            // "accepted" or the exception type and message actually received.
            Assert.Empty(misses);
        }

        /// <summary>
        /// Item1 is the name shown in reports, Item2 the exact expected message, and Item3 the
        /// action that must throw it.
        /// </summary>
        static Tuple<string, string, Action> Case(string name, string message, Action act) { return Tuple.Create(name, message, act); }

        /// <summary>
        /// Returns a deferred action so Expect can catch what it throws, and calls make inside so
        /// every run edits a fresh document. With afterSigning false the edit is signed along with
        /// the rest, so only a content rule can refuse it. With true the signature covers the
        /// unedited bytes while the edited bytes are parsed, so the signature check must refuse it.
        /// </summary>
        static Action Parse(ReleaseOrigin origin, Func<Dictionary<string, object>> make, Action<Dictionary<string, object>> change, bool afterSigning = false) {
            return delegate {
                Dictionary<string, object> document = make();
                if (!afterSigning) change(document);
                // The signature is taken over the same UTF-8 bytes that ParseRelease receives.
                byte[] raw = Encoding.UTF8.GetBytes(Json.Serialize(document)), signature = Sign(raw);
                if (afterSigning) { change(document); raw = Encoding.UTF8.GetBytes(Json.Serialize(document)); }
                LauncherCore.ParseRelease(raw, signature, LauncherCore.PublicKey(), origin);
            };
        }

        /// <summary>
        /// ReleaseOrigin picks which channel's rules ParseRelease applies, so a field can be
        /// allowed on one channel and refused on the other; account data, for example, is required
        /// in a public release and refused in an install manifest.
        /// </summary>
        [Fact]
        public void SignedManifestsAreRefusedWhenTheySayWhatTheirChannelMayNot() {
            // The unchanged manifests pass, so each refusal below is the one change's doing.
            Assert.Equal("1.0.0", LauncherCore.ParseRelease(Encoding.UTF8.GetBytes(Json.Serialize(PublicRelease())), Sign(Encoding.UTF8.GetBytes(Json.Serialize(PublicRelease()))), LauncherCore.PublicKey(), ReleaseOrigin.Public).version);
            // The install manifest with an empty edit must parse too, so the install-channel
            // refusals below are likewise caused by their one edit.
            Parse(ReleaseOrigin.GameInstall, GameInstall, document => { })();
            // Several cases share one message, so those cases prove a refusal with that message
            // and not which of the shared checks raised it.
            const string publicOnly = "外网发布清单与预设地址不匹配，或包含游戏安装资料。", unsafePath = "不安全的更新文件路径。";
            // Install paths must not climb out with "..", be absolute, use a reserved device name
            // such as con, or lie outside the managed folders. Paths are also compared without
            // regard to letter case: 26.3.JAR collides with the second entry's 26.3.jar. The
            // package URL folder must match the manifest version, 1.0.1 against 1.0.0, and every
            // classpath entry must be a signed file. Changing javaw.exe to java.exe is refused as
            // an incomplete launch profile.
            Expect(new[] {
                Case("changed after signing", "更新清单签名不正确，已停止更新。", Parse(ReleaseOrigin.Public, PublicRelease, document => document["notes"] = "m", true)),
                Case("other protocol", "更新清单的游戏版本不匹配。", Parse(ReleaseOrigin.Public, PublicRelease, document => document["protocol"] = 776)),
                Case("other launcher path", publicOnly, Parse(ReleaseOrigin.Public, PublicRelease, document => Part(document, "launcher")["url"] = "downloads/Other.exe")),
                Case("other gateway", publicOnly, Parse(ReleaseOrigin.Public, PublicRelease, document => Part(document, "account")["gatewayHost"] = "mc.other.example")),
                Case("other server", publicOnly, Parse(ReleaseOrigin.Public, PublicRelease, document => { document["serverHost"] = "mc.other.example"; document["serverPort"] = 25567; })),
                Case("public with game files", publicOnly, Parse(ReleaseOrigin.Public, PublicRelease, document => document["files"] = GameInstall()["files"])),
                Case("install with account", "游戏安装清单不得包含登录或启动器配置。", Parse(ReleaseOrigin.GameInstall, GameInstall, document => document["account"] = PublicRelease()["account"])),
                Case("package of another version", "游戏安装包位置无效。", Parse(ReleaseOrigin.GameInstall, GameInstall, document => Part(document, "package")["url"] = "games/1.0.1/" + Hash + ".zip")),
                Case("path out of the folder", unsafePath, Parse(ReleaseOrigin.GameInstall, GameInstall, document => File0(document)["path"] = "runtime/../../evil.exe")),
                Case("absolute path", unsafePath, Parse(ReleaseOrigin.GameInstall, GameInstall, document => File0(document)["path"] = "C:/evil.exe")),
                Case("device name", unsafePath, Parse(ReleaseOrigin.GameInstall, GameInstall, document => File0(document)["path"] = "runtime/bin/con.txt")),
                Case("file outside the managed folders", "更新清单包含重复或不安全的文件。", Parse(ReleaseOrigin.GameInstall, GameInstall, document => File0(document)["path"] = "game/saves/world.dat")),
                Case("same path twice in another case", "更新清单包含重复或不安全的文件。", Parse(ReleaseOrigin.GameInstall, GameInstall, document => File0(document)["path"] = "game/versions/26.3/26.3.JAR")),
                Case("unsigned jar on the classpath", "启动依赖不在已签名文件中。", Parse(ReleaseOrigin.GameInstall, GameInstall, document => Part(document, "launch")["classpath"] = new[] { "game/libraries/x.jar" })),
                Case("other java", "客户端启动资料不完整。", Parse(ReleaseOrigin.GameInstall, GameInstall, document => Part(document, "launch")["javaPath"] = "runtime/bin/java.exe")),
            });
        }

        /// <summary>
        /// Builds, edits and signs a launcher-only update manifest in the same way as Parse, but
        /// parses at once, so each case wraps the call in an Action.
        /// </summary>
        static LauncherUpdateClient.Update ParseUpdate(Action<Dictionary<string, object>> change, bool afterSigning = false) {
            // This url names a different executable from PublicRelease's launcher url; the "other
            // download" case switches to that other one and expects a refusal.
            var document = Document(new { schema = 1, product = "privovex-launcher", launcher = new { version = "1.4.31", url = "downloads/PrivovexLauncher.exe", sha256 = Hash, size = 10 } });
            if (!afterSigning) change(document);
            byte[] raw = Encoding.UTF8.GetBytes(Json.Serialize(document)), signature = Sign(raw);
            if (afterSigning) { change(document); raw = Encoding.UTF8.GetBytes(Json.Serialize(document)); }
            return LauncherUpdateClient.Update.Parse(raw, signature, LauncherCore.PublicKey(), false);
        }

        [Fact]
        public void LauncherUpdateManifestIsSignedAndNamesOnlyTheLauncherDownload() {
            // The two asserts pin where IsNewer flips: version 1.4.31 counts as newer and 1.4.30
            // does not.
            Assert.True(ParseUpdate(document => { }).IsNewer);
            Assert.False(ParseUpdate(document => Part(document, "launcher")["version"] = "1.4.30").IsNewer);
            // Besides the signature, the update format is closed to unknown top-level fields, and
            // a sha256 of the wrong length such as "abc" is refused as bad file data.
            Expect(new[] {
                Case("changed after signing", "启动器更新清单签名不正确，已停止更新。", new Action(() => ParseUpdate(document => Part(document, "launcher")["size"] = 11, true))),
                Case("other download", "启动器发布文件信息不正确。", new Action(() => ParseUpdate(document => Part(document, "launcher")["url"] = "downloads/RalriVoLauncher.exe"))),
                Case("unknown field", "启动器更新清单格式不支持。", new Action(() => ParseUpdate(document => document["next"] = "x"))),
                Case("bad hash", "下载文件信息无效。", new Action(() => ParseUpdate(document => Part(document, "launcher")["sha256"] = "abc"))),
            });
        }

        [Fact]
        public void FirstInstallSourcePlanIsBoundToItsSignedContract() {
            // The SHA-1 of these six ASCII bytes, as lowercase hex, goes both into the object URL
            // path and into the sha1 field of the vanilla entry.
            byte[] client = Encoding.ASCII.GetBytes("client");
            string sha1;
            using (var hash = SHA1.Create()) sha1 = BitConverter.ToString(hash.ComputeHash(client)).Replace("-", "").ToLowerInvariant();
            // The runtime entry copies URL, size and digest from SourceFile's pinned runtime,
            // which is why a changed sha256 is refused as not the pinned Java.
            SourceFile java = SourceFile.Temurin25();
            Func<Dictionary<string, object>> plan = () => Document(new {
                schema = 1,
                vanilla = new[] { new { path = "game/versions/26.3/26.3.jar", url = "https://piston-data.mojang.com/v1/objects/" + sha1 + "/client.jar", size = client.Length, sha1 } },
                runtime = new { url = java.Url.OriginalString, size = java.Size, sha256 = java.Digest },
            });
            // Only the contract is signed. The plan is tied to it through planSha256, the SHA-256
            // of the plan's exact bytes, and Verify is given the expected version, game version,
            // protocol and the number 2.
            Func<Action<Dictionary<string, object>>, Action<Dictionary<string, object>>, SplitSourcePlan> verify = (changePlan, changeContract) => {
                // Plan edits come before hashing, so the digest still matches and any refusal
                // comes from the plan rules themselves.
                var planDocument = plan(); changePlan(planDocument);
                byte[] planBytes = Encoding.UTF8.GetBytes(Json.Serialize(planDocument));
                string digest;
                using (var hash = SHA256.Create()) digest = BitConverter.ToString(hash.ComputeHash(planBytes)).Replace("-", "").ToLowerInvariant();
                var contract = Document(new { schema = 1, version = "1.0.0", gameVersion = "26.3", protocol = 777, sequence = 3, planSha256 = digest });
                // Contract edits come after the digest but before signing, so the signature stays
                // valid and the contract's own fields are what Verify rejects.
                changeContract(contract);
                byte[] contractBytes = Encoding.UTF8.GetBytes(Json.Serialize(contract));
                return SplitSourcePlan.Verify(planBytes, contractBytes, Sign(contractBytes), LauncherCore.PublicKey(), "1.0.0", "26.3", 777, 2);
            };
            Action<Dictionary<string, object>> none = document => { };
            // With no edits Verify returns the contract's sequence, 3. The case setting sequence 1
            // shows that 1 is refused against the same limit of 2.
            Assert.Equal(3, verify(none, none).Sequence);
            Func<Dictionary<string, object>, Dictionary<string, object>> vanilla = document => (Dictionary<string, object>)((object[])document["vanilla"])[0];
            // A vanilla URL on another host is refused with its own English message, and an
            // unknown field inside a vanilla entry makes the whole plan format unsupported.
            Expect(new[] {
                Case("older sequence", "首装来源已过期，请稍后再试。", new Action(() => verify(none, contract => contract["sequence"] = 1))),
                Case("other version", "首装来源与当前游戏版本不一致，请稍后再试。", new Action(() => verify(none, contract => contract["version"] = "0.9.0"))),
                Case("plan of another digest", "首装来源清单与签名不一致。", new Action(() => verify(none, contract => contract["planSha256"] = Hash))),
                Case("java not the pinned one", "首装来源的 Java 不是固定版本。", new Action(() => verify(document => Part(document, "runtime")["sha256"] = Hash, none))),
                Case("file from another host", "The file does not match its official HTTPS source.", new Action(() => verify(document => vanilla(document)["url"] = "https://mirror.example/v1/objects/" + sha1 + "/client.jar", none))),
                Case("unknown field", "首装来源清单格式不支持。", new Action(() => verify(document => vanilla(document)["mirror"] = "x", none))),
            });
        }

        // A small HTTP server whose replies a case decides; it notes the Range header of each request.
        sealed class Server : IDisposable {
            /// <summary>
            /// Requests are served in arrival order by one background loop until Dispose closes the
            /// listener.
            /// </summary>
            readonly HttpListener listener = new HttpListener();
            internal readonly List<string> Ranges = new List<string>();
            internal readonly string Url;
            internal Server(Action<HttpListenerRequest, HttpListenerResponse> reply) {
                int port;
                // Binding to port 0 lets the system pick a free loopback port; the probe is
                // stopped so HttpListener can take that port.
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                // The prefix accepts any path on the port; Url just gives the download a file name
                // to request.
                Url = "http://127.0.0.1:" + port + "/package.zip";
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Task.Run(delegate {
                    while (listener.IsListening) {
                        HttpListenerContext context;
                        // GetContext throws once the listener is closed, which ends the loop.
                        try { context = listener.GetContext(); } catch (Exception) { return; }
                        // A null is recorded when the request has no Range header. The lock guards
                        // the list, which this background loop fills and the test reads.
                        lock (Ranges) Ranges.Add(context.Request.Headers["Range"]);
                        // If a reply throws, for example because the client stopped reading, Abort
                        // drops the connection instead of finishing the response.
                        try { reply(context.Request, context.Response); context.Response.Close(); } catch (Exception) { context.Response.Abort(); }
                    }
                });
            }
            public void Dispose() { listener.Close(); }
        }

        /// <summary>
        /// Writes the body from offset from to the end, with the given status and an optional
        /// Content-Range header.
        /// </summary>
        static void Send(HttpListenerResponse response, byte[] bytes, long from, int status, string range) {
            response.StatusCode = status;
            if (range != null) response.Headers["Content-Range"] = range;
            // The length is that of the tail only; for example 300000 - 120000 = 180000 bytes for
            // a resume at 120000.
            response.ContentLength64 = bytes.Length - from;
            response.OutputStream.Write(bytes, (int)from, (int)(bytes.Length - from));
        }

        static long From(HttpListenerRequest request) {
            string range = request.Headers["Range"];
            // Handles only the open-ended form "bytes=N-", so "bytes=120000-" yields 120000; with
            // no header it returns 0.
            return range == null ? 0 : long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
        }

        [Fact]
        public void AnInterruptedDownloadResumesFromItsPartAndIsCheckedBeforeItIsKept() {
            // A fixed seed of 7 gives the same 300000 bytes, and so the same hash, on every run.
            byte[] package = new byte[300000];
            new Random(7).NextBytes(package);
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            // Each download uses a fresh folder from GameTests.GameFolder, and its .part file
            // already holds the first 120000 bytes, so the downloader should ask for
            // "bytes=120000-". It returns the joined Range headers, the error message or null, and
            // what is left on disk.
            Func<Action<HttpListenerRequest, HttpListenerResponse>, Tuple<string, string, string>> download = reply => {
                string folder = GameTests.GameFolder(false), target = Path.Combine(folder, "package.zip");
                File.WriteAllBytes(target + ".part", package.Take(120000).ToArray());
                using (var server = new Server(reply)) {
                    string error = null;
                    try { LauncherCore.DownloadFromRequest((HttpWebRequest)WebRequest.Create(server.Url), "package.zip", target, hash, package.Length, null, CancellationToken.None); }
                    catch (Exception failure) { error = failure.Message; }
                    // "whole" means the kept file equals the package and "wrong" means it differs;
                    // "part N" is a leftover part file of N bytes, and "nothing" means neither
                    // file remains.
                    string kept = File.Exists(target) ? (File.ReadAllBytes(target).SequenceEqual(package) ? "whole" : "wrong")
                        : File.Exists(target + ".part") ? "part " + new FileInfo(target + ".part").Length : "nothing";
                    return Tuple.Create(string.Join(",", server.Ranges), error, kept);
                }
            };
            // A 206 reply whose Content-Range starts at the requested offset is appended to the
            // part, and the joined file passes the hash.
            Assert.Equal(Tuple.Create("bytes=120000-", (string)null, "whole"),
                download((request, response) => Send(response, package, From(request), 206, "bytes " + From(request) + "-299999/300000")));
            // A server that ignores Range and sends 200 with the full body still ends with the
            // whole file, so the part is replaced rather than appended to.
            Assert.Equal(Tuple.Create("bytes=120000-", (string)null, "whole"),
                download((request, response) => Send(response, package, 0, 200, null)));
            // A Content-Range starting at 100000 instead of 120000 is refused, and the part is
            // left untouched at 120000 bytes.
            Assert.Equal(Tuple.Create("bytes=120000-", "下载续传位置不一致。", "part 120000"),
                download((request, response) => Send(response, package, From(request), 206, "bytes 100000-299999/300000")));
            byte[] changed = (byte[])package.Clone();
            // One bit is flipped at offset 250000, inside the resumed tail, so only the final hash
            // check can catch it; both the target and the part are then gone.
            changed[250000] ^= 1;
            Assert.Equal(Tuple.Create("bytes=120000-", "下载文件校验失败，请重试。", "nothing"),
                download((request, response) => Send(response, changed, From(request), 206, "bytes " + From(request) + "-299999/300000")));
            // A 200 reply of 600000 bytes exceeds the declared 300000. A part file stays behind,
            // but only its presence is asserted, not its length.
            var oversized = download((request, response) => Send(response, package.Concat(package).ToArray(), 0, 200, null));
            Assert.Equal("下载内容超过发布大小。", oversized.Item2);
            Assert.StartsWith("part ", oversized.Item3);
        }

        [Fact]
        public void APackageIsExtractedOnlyAsItsManifestSignsIt() {
            // Builds a FileEntry from the bytes themselves, so its size and lowercase-hex SHA-256
            // are correct for them.
            Func<string, byte[], FileEntry> entry = (path, bytes) => {
                using (var sha = SHA256.Create()) return new FileEntry { path = path, size = bytes.Length, sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() };
            };
            byte[] jar = Encoding.ASCII.GetBytes("jar bytes"), java = Encoding.ASCII.GetBytes("java");
            var files = new[] { entry("game/versions/26.3/26.3.jar", jar), entry("runtime/bin/javaw.exe", java) };
            // Each run writes a new zip holding exactly the given entries, then extracts it
            // against the same fixed two-entry files list.
            Func<Tuple<string, byte[]>[], Action> extract = entries => delegate {
                string folder = GameTests.GameFolder(false), zip = Path.Combine(folder, "package.zip");
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    foreach (var item in entries) using (Stream stream = archive.CreateEntry(item.Item1).Open()) stream.Write(item.Item2, 0, item.Item2.Length);
                LauncherCore.ExtractPackage(zip, Path.Combine(folder, "stage"), files, null, CancellationToken.None);
            };
            // The zip that matches the list exactly must extract without error.
            extract(new[] { Tuple.Create("game/versions/26.3/26.3.jar", jar), Tuple.Create("runtime/bin/javaw.exe", java) })();
            const string outside = "安装包包含清单之外、重复或大小异常的文件。";
            // A doubled jar is 18 bytes against the 9 in the list, so it fails as a size mismatch;
            // "jar BYTES" is also 9 bytes, so only its hash can catch it.
            Expect(new[] {
                Case("a file the manifest does not list", outside, extract(new[] { Tuple.Create("game/versions/26.3/26.3.jar", jar), Tuple.Create("runtime/bin/javaw.exe", java), Tuple.Create("runtime/bin/extra.dll", java) })),
                Case("a file of another size", outside, extract(new[] { Tuple.Create("game/versions/26.3/26.3.jar", jar.Concat(jar).ToArray()), Tuple.Create("runtime/bin/javaw.exe", java) })),
                Case("a file of the same size and other bytes", "安装包中的文件校验失败。", extract(new[] { Tuple.Create("game/versions/26.3/26.3.jar", Encoding.ASCII.GetBytes("jar BYTES")), Tuple.Create("runtime/bin/javaw.exe", java) })),
                Case("a missing file", "安装包缺少文件。", extract(new[] { Tuple.Create("game/versions/26.3/26.3.jar", jar) })),
            });
        }

        [Fact]
        public void TheGameIsStartedOnlyWithSafeArgumentsThroughTheLocalTunnel() {
            string root = GameTests.GameFolder(false);
            // The release has the account enabled, and its jvmArgs use ${classpath}, so the
            // expected output shows how that variable is expanded.
            Func<string[], Release> release = gameArgs => new Release {
                gameVersion = "26.3", account = new AccountPlatform { enabled = true },
                launch = new LaunchProfile { classpath = new[] { "game/versions/26.3/26.3.jar" }, mainClass = "net.minecraft.client.main.Main", jvmArgs = new[] { "-cp", "${classpath}" }, gameArgs = gameArgs },
            };
            // Memory is 3072 MB and the server argument is the local tunnel address, which
            // ${server} below resolves to.
            string[] arguments = LauncherCore.BuildArguments(root, "Alice_01", 3072, release(new[] { "--username", "${username}", "--quickPlayMultiplayer", "${server}" }), "127.0.0.1:40000");
            // -Xms512M is fixed and -Xmx comes from the memory argument. The agent jar sits in
            // .launcher-support with the tunnel address after "=". ${classpath} becomes the jar's
            // absolute path under root, followed by the main class and then the game arguments
            // with their variables filled in.
            Assert.Equal(new[] { "-Xms512M", "-Xmx3072M", "-javaagent:" + Path.Combine(root, ".launcher-support", "disconnect-exit-agent.jar") + "=127.0.0.1:40000",
                "-cp", Path.Combine(root, "game", "versions", "26.3", "26.3.jar"), "net.minecraft.client.main.Main", "--username", "Alice_01", "--quickPlayMultiplayer", "127.0.0.1:40000" }, arguments);
            // Worked example: say "hi" C:\x becomes "say \"hi\" C:\\x"; each quote gets a
            // backslash, each backslash is doubled, and the whole is wrapped in quotes.
            Assert.Equal("\"say \\\"hi\\\" C:\\\\x\"", LauncherCore.QuoteArgument("say \"hi\" C:\\x"));
            // A null gameArgs becomes an empty array, so most cases test only nickname, memory or
            // server.
            Func<string, int, string, string[], Action> build = (nickname, memory, server, gameArgs) => delegate { LauncherCore.BuildArguments(root, nickname, memory, release(gameArgs ?? new string[0]), server); };
            const string nickname = "角色名须为 1–16 位英文字母、数字或下划线；老玩家请保持原名及大小写。";
            // A gateway host in place of the tunnel, a missing tunnel, a nickname with a space or
            // one that looks like an option, 512 MB, and an unknown ${auth_token} variable must
            // each be refused. QuoteArgument must also refuse a line break.
            Expect(new[] {
                Case("the gateway instead of the tunnel", "游戏连接必须使用本机账号通道。", build("Alice_01", 2048, "mc.privovex.example:25567", null)),
                Case("no tunnel for an account release", "请先登录并选择所属角色。", build("Alice_01", 2048, null, null)),
                Case("a nickname with a space", nickname, build("Alice 01", 2048, "127.0.0.1:40000", null)),
                Case("a nickname that is an option", nickname, build("--demo", 2048, "127.0.0.1:40000", null)),
                Case("too little memory", "游戏内存需在 1024–8192 MB 之间。", build("Alice_01", 512, "127.0.0.1:40000", null)),
                Case("an unknown variable", "不认识的启动变量：auth_token", build("Alice_01", 2048, "127.0.0.1:40000", new[] { "--accessToken", "${auth_token}" })),
                Case("a line break in an argument", "启动参数包含不支持的字符。", () => LauncherCore.QuoteArgument("a\nb")),
            });
        }
    }
}
