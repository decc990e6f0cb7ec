/*
 * Finds, verifies, downloads and starts newer launcher builds. Check fetches a platform release
 * manifest, or the legacy manifest only when the platform one returns 404. It then fetches the
 * matching detached signature and hands both to Update.Parse, which verifies the signature before
 * it reads any JSON. The result is an Update that keeps copies of the signed bytes, so Prepare and
 * Launch can each verify the signature again before acting. Prepare downloads the executable into
 * a cache file named by its hash, and Launch runs that file only after the signature and version
 * checks pass again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalriVo
{
    /// <summary>
    /// Checks and verifies a new launcher in the background.
    /// </summary>
    internal sealed class LauncherUpdateClient
    {
        private const string Website = "https://privovex.example/";
        internal const string PlatformPath = "downloads/PrivovexLauncher.exe";
        internal const string LegacyPath = "downloads/RalriVoLauncher.exe";
        private const string LegacyRoot = "https://privovex.example/mc-access/";
        private const int PlatformManifestLimit = 64 * 1024;
        private readonly string publicKey;
        private readonly string cacheDirectory;
        private readonly Func<Uri, HttpWebRequest> createRequest;
        private const int CheckTimeout = 10000;

        internal LauncherUpdateClient()
        {
            publicKey = LauncherCore.PublicKey();
            cacheDirectory = Path.Combine(LauncherCore.AppData, "updates");
            createRequest = LauncherHttp.CreateRequest;
        }

        /// <summary>
        /// Checks the platform-owned manifest first, falling back once to
        /// the legacy manifest.  Neither response is used until its
        /// signature matches the launcher's public key.
        /// </summary>
        internal Update Check(CancellationToken cancellationToken)
        {
            // One 10-second deadline, linked to the caller's token, covers the whole sequence: the
            // manifest, the possible legacy manifest and the signature fetch together, not each
            // request on its own.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                deadline.CancelAfter(CheckTimeout);
                var checkToken = deadline.Token;
                try
                {
                    var manifest = Fetch(Website + "downloads/launcher-release.json",
                        PlatformManifestLimit, checkToken, true);
                    // Only an explicit platform 404 enables the legacy
                    // fallback.  Timeouts, DNS/TLS/server errors and
                    // cancellation keep their original exception path.
                    bool legacy = manifest == null;
                    if (legacy)
                    {
                        manifest = Fetch("https://privovex.example/mc-access/release.json",
                            LauncherCore.ManifestLimit, checkToken);
                    }
                    var signatureUrl = legacy
                        ? "https://privovex.example/mc-access/release.sig"
                        : Website + "downloads/launcher-release.sig";
                    // The signature comes from the same source as the manifest it signs, so a
                    // legacy manifest is never checked against the platform signature.
                    byte[] signature = Fetch(signatureUrl, 8192, checkToken);
                    // A signature that is not valid base64 throws FormatException, which the
                    // handler below reports as InvalidDataException.
                    byte[] sig = Convert.FromBase64String(
                        Encoding.ASCII.GetString(signature).Trim());
                    var update = Update.Parse(manifest, sig, publicKey, legacy);
                    checkToken.ThrowIfCancellationRequested();
                    return update;
                }
                catch (OperationCanceledException)
                {
                    // Tells the caller's own cancellation apart from the internal deadline. If the
                    // caller cancelled, OperationCanceledException is thrown again; otherwise the
                    // deadline fired and the error becomes a timeout IOException.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new IOException("检查启动器更新超时，请重试。");
                }
                catch (FormatException exception)
                {
                    throw new InvalidDataException("启动器更新签名格式不正确。", exception);
                }
            }
        }

        private byte[] Fetch(string url, int limit, CancellationToken token,
            bool absentAllowed = false)
        {
            token.ThrowIfCancellationRequested();
            var request = Request(new Uri(url), CheckTimeout, CheckTimeout);
            try { return LauncherCore.FetchSmall(request, limit, token); }
            catch (WebException exception)
            {
                var response = exception.Response as HttpWebResponse;
                // Only a real HTTP 404 response counts as absent. A WebException that carries no
                // response, such as a DNS or connection failure, leaves the response null and is
                // treated as an error.
                bool absent = response != null && response.StatusCode == HttpStatusCode.NotFound;
                if (exception.Response != null) exception.Response.Close();
                // Checked after the error response is closed, so a failure that happens during
                // cancellation comes out as OperationCanceledException and reaches the timeout
                // handling in Check.
                token.ThrowIfCancellationRequested();
                if (absentAllowed && absent) return null;
                throw new IOException("暂时读不到启动器的签名更新资料，请重试。",
                    exception);
            }
        }

        private HttpWebRequest Request(Uri url, int timeout, int readTimeout)
        {
            var request = createRequest(url);
            request.Timeout = timeout;
            request.ReadWriteTimeout = readTimeout;
            // Bypasses every cache, so a manifest or signature is always read fresh from the
            // server.
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "PrivovexLauncher/" + LauncherCore.AppVersion;
            return request;
        }

        /// <summary>Downloads and verifies the new executable.</summary>
        internal string Prepare(Update update, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Verifies the signature again even though Parse already did, so an Update cannot be
            // used for a download unless its stored bytes still match the key.
            update.RequireTrusted(publicKey);
            if (!update.IsNewer) return null;
            // The cache file is named after the signed SHA-256, so each verified build has one
            // fixed path. The expected hash and size are passed on to DownloadFromRequest together
            // with the URL.
            string verified = Path.Combine(cacheDirectory, update.Sha256 + ".exe");
            var request = Request(update.DownloadUrl, 15000, 20000);
            LauncherCore.DownloadFromRequest(request, Path.GetFileName(update.DownloadUrl.AbsolutePath),
                verified, update.Sha256, update.Size, null, token, null);
            return verified;
        }

        /// <summary>Starts the file already verified for the update.</summary>
        internal void Launch(Update update, string verifiedExecutable)
        {
            update.RequireTrusted(publicKey);
            // An Update that is not newer throws here, whereas Prepare just returns null for one.
            if (!update.IsNewer) throw new InvalidDataException("启动器更新版本不正确。");
            LauncherCore.LaunchVerifiedUpdate(verifiedExecutable, update.Size, update.Sha256);
        }

        internal sealed class Update
        {
            private readonly byte[] raw;
            private readonly byte[] signature;
            internal readonly Version Version;
            internal readonly long Size;
            internal readonly string Sha256;
            internal readonly Uri DownloadUrl;
            private static readonly Version CurrentVersion = new Version(LauncherCore.AppVersion);

            private Update(Version version, long size, string hash, Uri url, byte[] raw, byte[] signature)
            {
                Version = version;
                Size = size;
                Sha256 = hash;
                DownloadUrl = url;
                // Keeps private copies of the manifest and signature arrays, so changes to the
                // caller's arrays cannot affect later calls to RequireTrusted.
                this.raw = (byte[])raw.Clone();
                this.signature = (byte[])signature.Clone();
            }
            internal bool IsNewer { get { return Version > CurrentVersion; } }

            /// <summary>
            /// Revalidates the signature before the update is used.
            /// </summary>
            internal void RequireTrusted(string publicKey)
            {
                RequireSignature(raw, signature, publicKey);
            }

            private static void RequireSignature(byte[] raw, byte[] signature, string publicKey)
            {
                if (!LauncherCore.Verify(raw, signature, publicKey))
                {
                    throw new InvalidDataException("启动器更新清单签名不正确，已停止更新。");
                }
            }

            internal static Update Parse(byte[] raw, byte[] signature, string publicKey, bool legacy)
            {
                // The signature is checked before any JSON is decoded, so unsigned bytes never
                // reach the deserializer.
                RequireSignature(raw, signature, publicKey);
                var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 };
                // The UTF-8 decoder is set to throw on invalid byte sequences instead of replacing
                // them.
                var document = serializer.Deserialize<Dictionary<string, object>>(
                    new UTF8Encoding(false, true).GetString(raw));
                object schema, launcherObject;
                // schema must be the integer 1, and launcher must be present. A platform manifest
                // must also have exactly three top-level keys, and product must be
                // "privovex-launcher". A legacy manifest may carry extra keys.
                if (document == null || !document.TryGetValue("schema", out schema) || !(schema is int)
                    || (int)schema != 1 || !document.TryGetValue("launcher", out launcherObject)
                    || !legacy && (document.Count != 3
                        || ReadText(document, "product") != "privovex-launcher"))
                {
                    throw new InvalidDataException("启动器更新清单格式不支持。");
                }
                var launcher = launcherObject as Dictionary<string, object>;
                Version constrained;
                object size;
                string releasePath = legacy ? LegacyPath : PlatformPath;
                // A platform launcher entry must have exactly four keys. The manifest url must
                // equal the fixed release path for its source, and size must be a whole number,
                // meaning the deserializer's int or long. A fractional size is rejected.
                if (launcher == null || !legacy && launcher.Count != 4
                    || !Version.TryParse(ReadText(launcher, "version"), out constrained)
                    || ReadText(launcher, "url") != releasePath
                    || !launcher.TryGetValue("size", out size) || !(size is int || size is long))
                {
                    throw new InvalidDataException("启动器发布文件信息不正确。");
                }
                string hash = ReadText(launcher, "sha256");
                long fileSize = Convert.ToInt64(size);
                LauncherCore.ValidateDownload(releasePath, hash, fileSize);
                return new Update(constrained, fileSize, hash,
                    new Uri((legacy ? LegacyRoot : Website) + releasePath), raw, signature);
            }
            private static string ReadText(Dictionary<string, object> fields, string name)
            {
                object value;
                // Returns null when the key is missing or its value is not a string, so callers
                // can reject both cases with a single comparison.
                return fields.TryGetValue(name, out value) ? value as string : null;
            }
        }
    }
}
