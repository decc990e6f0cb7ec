/*
 * Wraps one account service reached over HTTPS. Each public method builds a path and JSON body for
 * Call, which uses Send for the HTTP exchange (bearer token, size limit, timeout, cancellation)
 * and then deserializes the answer. Session, account and friend-board answers are first read as
 * dictionaries so SiteProfile.NormalizeRow can adjust rows before they are converted to typed
 * results. Failures reach callers as IOException-based exceptions: Failure maps HTTP status and
 * service error codes, Unavailable covers an unreachable service and Incomplete covers malformed
 * answers. StartTunnel instead launches a second copy of the executable and reads back its port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalriVo
{
    /// <summary>
    /// Blocking client for the account service of one platform profile:
    /// the Block English game service of the signed release, or the
    /// launcher platform.  Callers run it off the UI thread.
    /// </summary>
    internal sealed class AccountClient
    {
        /// <summary>
        /// Service root for ForLauncherPlatform; that profile carries no certificate pin and no
        /// gateway.
        /// </summary>
        private const string LauncherPlatformApi = "https://privovex.example";
        /// <summary>
        /// Milliseconds for ordinary calls; Send uses the same value both as the per-operation
        /// timeouts and as the cap on the whole call.
        /// </summary>
        private const int RequestTimeout = 15000;
        /// <summary>
        /// Shorter limit for the availability probe, so an unreachable platform is reported within
        /// about five seconds.
        /// </summary>
        private const int StatusTimeout = 5000;
        private const int TunnelStartTimeout = 15000;
        /// <summary>
        /// Largest accepted JSON answer in bytes (256 KiB); Serializer also uses it as
        /// MaxJsonLength.
        /// </summary>
        private const int ResponseLimit = 256 * 1024;
        /// <summary>
        /// Error bodies are read only up to 8 KiB; a larger body counts as no error detail at all.
        /// </summary>
        private const int ErrorLimit = 8192;
        /// <summary>
        /// Audio answers may reach 2 MiB because they are raw MP3 bytes rather than JSON.
        /// </summary>
        private const int AudioLimit = 2 * 1024 * 1024;
        private readonly AccountPlatform platform;
        /// <summary>
        /// Service root with trailing slashes removed, so every path is appended with exactly one
        /// slash.
        /// </summary>
        private readonly string api;
        // Set only on a game-service client that links a role to the
        // launcher-platform account signed in with this token.
        private readonly string platformToken;

        internal AccountClient(AccountPlatform platform) : this(platform, null) { }

        private AccountClient(AccountPlatform platform, string platformToken)
        {
            Uri address;
            // Only an enabled profile with an absolute https address is accepted; everything else
            // fails here, before any request is built.
            if (platform == null || !platform.enabled
                || !Uri.TryCreate(platform.apiUrl, UriKind.Absolute, out address)
                || address.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("登录入口无效。", "platform");
            }
            // A copy, so a later change to the release object can't move this client.
            this.platform = new AccountPlatform
            {
                enabled = platform.enabled,
                apiUrl = platform.apiUrl,
                certificateSha256 = platform.certificateSha256,
                gatewayHost = platform.gatewayHost,
                gatewayPort = platform.gatewayPort
            };
            // For example an apiUrl ending in "/" loses that slash, so appending "/api/me" gives a
            // single slash between the host and the path.
            api = platform.apiUrl.TrimEnd('/');
            this.platformToken = platformToken;
        }

        internal static AccountClient ForLauncherPlatform()
        {
            // Only enabled and apiUrl are set, so the pin and gateway fields keep their defaults,
            // and Matches fails against any profile that sets them.
            return new AccountClient(new AccountPlatform { enabled = true, apiUrl = LauncherPlatformApi });
        }

        /// <summary>
        /// A client on the same game service whose website sign-in links or
        /// creates the Block English role of the launcher-platform account.
        /// </summary>
        internal AccountClient ForBlockEnglishRoleSetup(string platformToken)
        {
            // The token format is checked before the client exists, so a malformed value can never
            // be sent as a bearer header.
            if (!IsLauncherPlatformToken(platformToken)) throw new ArgumentException("平台登录无效。", "platformToken");
            return new AccountClient(platform, platformToken);
        }

        internal bool IsLauncherPlatform { get { return platform.IsLauncherPlatformProfile; } }
        internal bool IsPublic { get { return platform.IsPublicProfile; } }

        internal bool Matches(AccountPlatform other)
        {
            // Every copied field must be equal; strings are compared ordinally, so any difference
            // in case or a trailing slash in apiUrl counts as a different profile.
            return other != null && other.enabled == platform.enabled && other.apiUrl == platform.apiUrl
                && other.certificateSha256 == platform.certificateSha256
                && other.gatewayHost == platform.gatewayHost && other.gatewayPort == platform.gatewayPort;
        }

        internal static bool IsFriendCode(string value)
        {
            return value != null && Regex.IsMatch(value, "\\A[23456789ABCDEFGHJKLMNPQRSTUVWXYZ]{8}\\z");
        }

        internal static bool IsFriendThread(string value)
        {
            // The thread check is handed to WebsiteLoginClient.IsLowerHex with a length of 24.
            return WebsiteLoginClient.IsLowerHex(value, 24);
        }

        internal static bool IsFriendAccount(string value)
        {
            // One to 32 ASCII letters, digits or underscores, anchored the same way as
            // IsFriendCode.
            return value != null && Regex.IsMatch(value, "\\A[A-Za-z0-9_]{1,32}\\z");
        }

        internal static bool IsLauncherPlatformToken(string value)
        {
            // The prefix "pvx_" followed by exactly 43 characters from letters, digits, underscore
            // and hyphen, so 47 characters in all.
            return value != null && Regex.IsMatch(value, "\\Apvx_[A-Za-z0-9_-]{43}\\z");
        }

        /// <summary>Compares the SHA-256 of the certificate's public key with the pin.</summary>
        internal static bool CertificateMatches(X509Certificate certificate, string sha256Hex)
        {
            // An invalid pin never matches, even when it is null.
            if (certificate == null || !AccountPlatform.IsPin(sha256Hex)) return false;
            using (SHA256 digest = SHA256.Create())
            {
                // Only the public key bytes are hashed, not the whole certificate. The result is
                // compared as an exact string, so the pin must be in the form Hex produces.
                return WebsiteLoginClient.Hex(digest.ComputeHash(certificate.GetPublicKey())) == sha256Hex;
            }
        }

        /// <summary>A quick status call; false when the platform can't be reached.</summary>
        internal bool LauncherPlatformAvailable(CancellationToken cancellation)
        {
            try
            {
                // Uses StatusTimeout rather than RequestTimeout, and sends no token.
                ServerStatus status = Call<ServerStatus>("/api/platform/status", "GET", null, null,
                    StatusTimeout, cancellation);
                return status != null && status.Online;
            }
            catch (IOException)
            {
                // Every failure that Send and Failure produce is an IOException, so any service
                // error means unavailable. Caller cancellation still propagates as
                // OperationCanceledException.
                return false;
            }
        }

        internal AccountSession Login(string login, string password, bool first, bool remember)
        {
            return Login(login, password, first, remember, CancellationToken.None);
        }

        internal AccountSession Login(string login, string password, bool first, bool remember,
            CancellationToken cancellation)
        {
            // The anonymous object's property names become the JSON field names login, password,
            // first and remember.
            return Session("/api/auth/login", new { login, password, first, remember }, null, cancellation);
        }

        internal AccountSession ExchangeWebsiteGrant(WebsiteLoginClient.Pairing pairing,
            Dictionary<string, object> grant, bool remembered, string mcLogin, string mcPassword,
            CancellationToken cancellation)
        {
            if (pairing == null || grant == null) throw new ArgumentException("登录请求无效。");
            // On an ordinary client platformToken is null, so no Authorization header is sent. On
            // a role-setup client the launcher-platform token travels as the bearer.
            return Session("/api/auth/website", new
            {
                grant,
                verifier = pairing.Verifier,
                action = pairing.Action,
                role_name = pairing.RoleName,
                remember = remembered,
                mc_login = mcLogin,
                mc_password = mcPassword
            }, platformToken, cancellation);
        }

        internal AccountSession CreateWebsiteFirstRole(AccountSession pending, CancellationToken cancellation)
        {
            // A missing pending session raises the same exception as the service's
            // role_setup_expired code, so callers handle both cases one way.
            if (pending == null || !pending.NeedsFirstRole) throw new SiteRoleSetupExpiredException();
            return Session("/api/auth/first-role",
                new { role_setup = pending.role_setup, remember = pending.remembered }, platformToken, cancellation);
        }

        /// <summary>Renews the session: same token, new expiry.</summary>
        internal AccountSession Resume(string token)
        {
            // A POST with no body; Send replaces it with an empty JSON object.
            return Session("/api/auth/resume", null, token, CancellationToken.None);
        }

        internal StudentAccount Me(string token)
        {
            return Account("/api/me", token);
        }

        internal StudentAccount Refresh(string accountId, string token)
        {
            if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("账号无效。", "accountId");
            // The id is escaped, so characters such as "/" or "?" stay inside one path segment.
            return Account("/api/accounts/" + Uri.EscapeDataString(accountId), token);
        }

        internal LauncherState GetLauncherState(string token)
        {
            return Required(Call<LauncherState>("/api/launcher/state", "GET", null, token,
                RequestTimeout, CancellationToken.None));
        }

        internal ExchangeResult Exchange(string token, int minutes)
        {
            // The body is {"minutes":n}; the value is passed on unchecked.
            return Required(Call<ExchangeResult>("/api/launcher/exchange", "POST", new { minutes }, token,
                RequestTimeout, CancellationToken.None));
        }

        /// <summary>
        /// Starts this launcher as the account tunnel, hands it the route and
        /// session, and returns the local port it listens on.  The tunnel
        /// keeps running and exits by itself when idle.
        /// </summary>
        internal int StartTunnel(string token, string roleId)
        {
            // Launches the running executable itself in tunnel mode, with no window and both stdin
            // and stdout redirected for the handshake.
            ProcessStartInfo start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--account-tunnel")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Disposing the Process object releases only the handle; a tunnel that answered keeps
            // running after this method returns.
            using (Process tunnel = Process.Start(start))
            {
                // Process.Start can return null, and this is reported the same way as a failed
                // handshake.
                if (tunnel == null) throw new IOException("账号连接没有启动，请重试。");
                int port = 0;
                try
                {
                    // The configuration is sent as a single JSON line on stdin: the copied
                    // profile, the token and the role.
                    tunnel.StandardInput.WriteLine(new JavaScriptSerializer().Serialize(
                        new TunnelConfig { platform = platform, token = token, roleId = roleId }));
                    tunnel.StandardInput.Flush();
                    // The tunnel's first stdout line must be its port. The read is started before
                    // waiting so the wait can be limited to TunnelStartTimeout.
                    Task<string> line = tunnel.StandardOutput.ReadLineAsync();
                    // NumberStyles.None accepts digits only, with no sign or whitespace. A closed
                    // stream gives a null line, which also fails the parse. For example "25565"
                    // passes, while "0" or "70000" fall outside the range.
                    if (line.Wait(TunnelStartTimeout)
                        && int.TryParse(line.Result, NumberStyles.None, CultureInfo.InvariantCulture, out port)
                        && port > 0 && port <= 65535)
                    {
                        return port;
                    }
                }
                catch (IOException) { }
                catch (AggregateException) { }
                // A tunnel that started but gave no usable port is killed.
                // InvalidOperationException means it had already exited, and Win32Exception means
                // it could not be ended.
                try { tunnel.Kill(); }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
                throw new IOException("账号连接没有启动，请重试。");
            }
        }

        internal LaunchTicket Ticket(string token, string roleId)
        {
            return Required(Call<LaunchTicket>("/api/tunnel/ticket", "POST", new { role_id = roleId }, token,
                RequestTimeout, CancellationToken.None));
        }

        internal StudyEntry OpenStudy(string token)
        {
            // Unlike most calls, the result is not passed through Required, so a JSON null answer
            // reaches the caller as null.
            return Call<StudyEntry>("/api/study/entry", "POST", null, token, RequestTimeout, CancellationToken.None);
        }

        internal FriendBoard ReadBoard(string token)
        {
            // Read as a dictionary first so each contact row can be normalized before the typed
            // conversion.
            Dictionary<string, object> board = Required(Call<Dictionary<string, object>>("/api/friends", "GET",
                null, token, RequestTimeout, CancellationToken.None));
            object contacts;
            if (board.TryGetValue("contacts", out contacts) && contacts is IEnumerable)
            {
                // Rows are normalized in place only when contacts is present and enumerable;
                // otherwise Convert receives the board as it came.
                foreach (object row in (IEnumerable)contacts) SiteProfile.NormalizeRow(row);
            }
            return Convert<FriendBoard>(board);
        }

        /// <summary>
        /// Find answers the match for a friend code or site nickname; the
        /// other actions answer the new state of the relation.
        /// </summary>
        internal FriendChange Change(FriendAction action, string account, string token)
        {
            // Maps the action to the last path segment. A value outside the six listed actions,
            // such as a cast integer, leaves verb null.
            string verb = action == FriendAction.Find ? "find"
                : action == FriendAction.Request ? "request"
                : action == FriendAction.Accept ? "accept"
                : action == FriendAction.Decline ? "decline"
                : action == FriendAction.Cancel ? "cancel"
                : action == FriendAction.Remove ? "remove"
                : null;
            // Rejected before any request is sent.
            if (verb == null) throw new ArgumentOutOfRangeException("action");
            return Required(Call<FriendChange>("/api/friends/" + verb, "POST", new { account }, token,
                RequestTimeout, CancellationToken.None));
        }

        internal FriendChatPage ReadFriendChat(string thread, long afterId, string token, CancellationToken cancellation)
        {
            // ChatPath checks the thread first. afterId is written with invariant digits, so the
            // query is "?after=42" whatever the culture.
            FriendChatPage page = Call<FriendChatPage>(ChatPath(thread) + "?after="
                + afterId.ToString(CultureInfo.InvariantCulture), "GET", null, token, RequestTimeout, cancellation);
            // A page must carry an items array; a missing one is treated as an incomplete answer,
            // the same as a null page.
            if (page == null || page.items == null) throw Incomplete(null);
            return page;
        }

        internal void MarkFriendChatRead(string thread, long[] ids, string token, CancellationToken cancellation)
        {
            // The answer is only checked to be non-null; its contents are discarded.
            Required(Call<FriendChatSeen>(ChatPath(thread) + "/read", "POST", new { ids }, token,
                RequestTimeout, cancellation));
        }

        /// <summary>
        /// Sends one message.  The service keeps the nonce, so a retry after
        /// a lost answer doesn't post the message twice.
        /// </summary>
        internal void SendFriendChat(string thread, string body, string nonce, string token, CancellationToken cancellation)
        {
            Required(Call<FriendChatSend>(ChatPath(thread) + "/messages", "POST", new { body, nonce }, token,
                RequestTimeout, cancellation));
        }

        internal QuizQuestion NextQuestion(string token)
        {
            return Required(Call<QuizQuestion>("/api/quiz/next", "POST", null, token,
                RequestTimeout, CancellationToken.None));
        }

        internal QuizAnswerResult AnswerQuestion(string token, string questionToken, string answer)
        {
            return Required(Call<QuizAnswerResult>("/api/quiz/answer", "POST",
                new { token = questionToken, answer }, token, RequestTimeout, CancellationToken.None));
        }

        /// <summary>The recorded MP3 of a word or meaning.</summary>
        internal byte[] DownloadAudio(string token, string text, string lang)
        {
            // Bypasses Call because the answer is binary: the raw bytes come back under the larger
            // AudioLimit.
            return Send("/api/quiz/audio", "POST", new { text, lang }, token, RequestTimeout, AudioLimit,
                CancellationToken.None);
        }

        internal void Logout(string token)
        {
            // The answer is deserialized as object and ignored. Only a failed request or an
            // invalid answer raises an exception.
            Call<object>("/api/auth/logout", "POST", null, token, RequestTimeout, CancellationToken.None);
        }

        internal void LogoutBestEffort(string token)
        {
            // Every exception is swallowed, including session expiry and cancellation, so sign-out
            // can proceed locally when the service cannot be reached.
            try { Logout(token); }
            catch { }
        }

        internal T Call<T>(string path, string method, object body, string token, int timeoutMs,
            CancellationToken cancellation)
        {
            // All JSON calls share the 256 KiB ResponseLimit.
            byte[] data = Send(path, method, body, token, timeoutMs, ResponseLimit, cancellation);
            try
            {
                // The strict UTF-8 decoder throws on invalid bytes. That DecoderFallbackException
                // is an ArgumentException, so bad encoding is reported as incomplete, the same as
                // bad JSON.
                return Serializer().Deserialize<T>(new UTF8Encoding(false, true).GetString(data));
            }
            catch (ArgumentException exception)
            {
                throw Incomplete(exception);
            }
            catch (InvalidOperationException exception)
            {
                throw Incomplete(exception);
            }
        }

        private AccountSession Session(string path, object body, string token, CancellationToken cancellation)
        {
            // Every session call is a POST with RequestTimeout.
            Dictionary<string, object> session = Required(Call<Dictionary<string, object>>(path, "POST", body,
                token, RequestTimeout, cancellation));
            // Both the top level and the nested account object are normalized, because both are
            // converted to typed fields.
            SiteProfile.NormalizeRow(session);
            object account;
            if (session.TryGetValue("account", out account)) SiteProfile.NormalizeRow(account);
            return Convert<AccountSession>(session);
        }

        private StudentAccount Account(string path, string token)
        {
            Dictionary<string, object> account = Required(Call<Dictionary<string, object>>(path, "GET", null,
                token, RequestTimeout, CancellationToken.None));
            SiteProfile.NormalizeRow(account);
            return Convert<StudentAccount>(account);
        }

        private static string ChatPath(string thread)
        {
            // Only a valid thread id is placed into the path, so the value cannot add segments or
            // a query.
            if (!IsFriendThread(thread)) throw new ArgumentException("会话无效。", "thread");
            return "/api/friends/chat/" + thread;
        }

        private byte[] Send(string path, string method, object body, string token, int timeoutMs, int limit,
            CancellationToken cancellation)
        {
            // A token that is already cancelled stops the call before any request exists.
            cancellation.ThrowIfCancellationRequested();
            HttpWebRequest request = LauncherHttp.CreateRequest(new Uri(api + path));
            request.Method = method;
            request.Accept = "application/json";
            // Timeout covers connecting and getting streams, and ReadWriteTimeout covers each read
            // or write. Neither limits the whole exchange, so CancelAfter below does.
            request.Timeout = request.ReadWriteTimeout = timeoutMs;
            // An empty or null token sends no Authorization header at all.
            if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            // Every POST carries a body; a null one becomes {} so the service always receives
            // JSON.
            if (method == "POST" && body == null) body = new Dictionary<string, object>();
            // The linked source fires on caller cancellation or when timeoutMs runs out. Either
            // way the registration aborts the request.
            using (CancellationTokenSource call = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                using (call.Token.Register(request.Abort))
                {
                    // For example, with RequestTimeout a call still transferring after 15 s is
                    // aborted, even if each individual read was within ReadWriteTimeout.
                    call.CancelAfter(timeoutMs);
                    try
                    {
                        if (body != null)
                        {
                            byte[] data = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(body));
                            request.ContentType = "application/json";
                            // Set the length explicitly without chunked encoding.
                            request.ContentLength = data.Length;
                            using (Stream stream = request.GetRequestStream())
                            {
                                stream.Write(data, 0, data.Length);
                            }
                        }
                        // GetResponse throws WebException for non-2xx statuses, so this block sees
                        // only 2xx answers.
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            // HttpWebRequest reports non-2xx statuses as WebException.
                            if (response.StatusCode != HttpStatusCode.OK) throw Unavailable(null);
                            // Read returns null when the body exceeds the limit, which is then
                            // reported as incomplete.
                            byte[] result = Read(response, limit);
                            // A result that arrived after the caller cancelled is discarded as a
                            // cancellation, not returned.
                            cancellation.ThrowIfCancellationRequested();
                            if (result == null) throw Incomplete(null);
                            return result;
                        }
                    }
                    catch (WebException exception)
                    {
                        // Status stays 0 when there is no HTTP response, for example after an
                        // abort or a connection failure, and Failure then reports Unavailable.
                        int status = 0;
                        Dictionary<string, object> error = null;
                        // The error response is disposed after its body is read, so the connection
                        // is released.
                        using (HttpWebResponse response = exception.Response as HttpWebResponse)
                        {
                            if (response != null)
                            {
                                status = (int)response.StatusCode;
                                error = ReadError(response);
                            }
                        }
                        // A caller cancellation wins over the HTTP error; a timeout alone falls
                        // through to Failure.
                        cancellation.ThrowIfCancellationRequested();
                        throw Failure(status, error, exception);
                    }
                    catch (Exception exception) when (call.IsCancellationRequested
                        && !(exception is OperationCanceledException))
                    {
                        // Aborted while the body was read.
                        cancellation.ThrowIfCancellationRequested();
                        // An abort caused only by timeoutMs becomes the ordinary unavailable
                        // error.
                        throw Unavailable(exception);
                    }
                }
            }
        }

        private IOException Failure(int status, Dictionary<string, object> error, Exception inner)
        {
            // Both values are null when the error body was missing, too large or not a JSON
            // object.
            string code = Text(error, "error");
            string message = Text(error, "message");
            // A 401 means an expired session whatever the body says, and so does the
            // session_expired code under any status.
            if (status == 401 || code == "session_expired") return new SessionExpiredException();
            switch (code)
            {
                case "friend_service_unavailable": return new FriendServiceUnavailableException();
                case "friend_state_changed": return new FriendStateChangedException();
                case "friend_chat_retry_expired":
                    // The service's message is shown only if SiteProfile.IsSafeName accepts it;
                    // otherwise a fixed local message is used.
                    return new FriendChatRetryExpiredException(SiteProfile.IsSafeName(message)
                        ? message : "这条消息等太久没发出，请重新发送。");
                case "site_not_linked": return new SiteNotLinkedException();
                case "role_setup_expired": return new SiteRoleSetupExpiredException();
            }
            // Other service errors show the service's own message when it passes IsSafeName. For
            // example, a 409 with an unknown code and an accepted message becomes an IOException
            // carrying that message, while a 500 with no body becomes Unavailable.
            if (status != 0 && SiteProfile.IsSafeName(message)) return new IOException(message, inner);
            return Unavailable(inner);
        }

        private IOException Unavailable(Exception inner)
        {
            // The message names whichever service this client's profile belongs to.
            return new IOException(IsLauncherPlatform ? "暂时连不上鼓捣星球账号服务，请稍后重试。"
                : "暂时连不上方块英语账号服务，请稍后重试。", inner);
        }

        private static IOException Incomplete(Exception inner)
        {
            return new IOException("账号服务返回的资料不完整，请稍后重试。", inner);
        }

        private static T Required<T>(T value) where T : class
        {
            // A JSON null answer or a missing required part is reported as incomplete.
            if (value == null) throw Incomplete(null);
            return value;
        }

        private static T Convert<T>(object value)
        {
            try
            {
                // Field type mismatches raised during conversion become the same incomplete-answer
                // error as parse failures.
                return Serializer().ConvertToType<T>(value);
            }
            catch (ArgumentException exception)
            {
                throw Incomplete(exception);
            }
            catch (InvalidOperationException exception)
            {
                throw Incomplete(exception);
            }
        }

        private static JavaScriptSerializer Serializer()
        {
            // A new serializer on each call. MaxJsonLength counts characters, while Read has
            // already capped the bytes at the same number; RecursionLimit 16 bounds nesting.
            return new JavaScriptSerializer { MaxJsonLength = ResponseLimit, RecursionLimit = 16 };
        }

        private static string Text(Dictionary<string, object> map, string key)
        {
            object value;
            // A present value that is not a string, such as a number, reads as null.
            return map != null && map.TryGetValue(key, out value) ? value as string : null;
        }

        private static byte[] Read(HttpWebResponse response, int limit)
        {
            using (Stream input = response.GetResponseStream())
            {
                using (MemoryStream output = new MemoryStream())
                {
                    // The stream is copied in 8 KiB chunks until Read returns 0.
                    byte[] chunk = new byte[8192];
                    int count;
                    while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // The limit is checked before each chunk is written, so memory never
                        // exceeds the limit. For example, with limit 8192, 8000 bytes already held
                        // plus a 500-byte chunk gives 8500 and null; exactly 8192 is accepted.
                        if (output.Length + count > limit) return null;
                        output.Write(chunk, 0, count);
                    }
                    // An empty body gives an empty array, not null.
                    return output.ToArray();
                }
            }
        }

        private static Dictionary<string, object> ReadError(HttpWebResponse response)
        {
            try
            {
                // Error bodies use the smaller ErrorLimit and a nesting limit of 4.
                byte[] data = Read(response, ErrorLimit);
                if (data == null) return null;
                return new JavaScriptSerializer { MaxJsonLength = ErrorLimit, RecursionLimit = 4 }
                    .Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(data));
            }
            catch (IOException)
            {
                // Every read or parse failure of the error body gives null, so the original HTTP
                // failure is still reported, with only the status to go on.
                return null;
            }
            catch (WebException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
