/*
 * Runs a two-step proof-key sign-in against the website. Start makes a random verifier, sends only
 * its SHA-256 hex challenge to the start route, and returns a Pairing with the request id, confirm
 * code and browser approval URI. Complete then polls the redeem route with the verifier until the
 * user approves in the browser, all within a five-minute window timed from Start by the pairing's
 * stopwatch. The returned grant is checked field by field and passed, with the resolved remember
 * choice, to AccountClient.ExchangeWebsiteGrant. Every HTTP call goes through Post, which maps
 * statuses and error codes to IOExceptions, or to null while approval is still pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalriVo {
	/// <summary>
	/// Both exceptions derive from IOException, so callers that catch IOException for network
	/// failures also catch these.
	/// </summary>
	internal sealed class SiteRoleSetupExpiredException : IOException {
		internal SiteRoleSetupExpiredException() : base("登录已过期，请重新登录。") { }
	}

	internal sealed class SiteNotLinkedException : IOException {
		internal SiteNotLinkedException() : base("这个鼓捣星球账号还没有角色。") { }
	}

	/// <summary>
	/// Links and verifies signed in-game login grants from the website.
	/// </summary>
	internal sealed class WebsiteLoginClient {
		/// <summary>
		/// State of one sign-in attempt between Start and Complete; Complete accepts it only from
		/// the client instance that created it, and Age times the consent window.
		/// </summary>
		internal sealed class Pairing {
			internal readonly WebsiteLoginClient Website;
			internal readonly string Verifier;
			internal readonly string Challenge;
			internal readonly string Action;
			internal readonly string RoleName;
			internal readonly Stopwatch Age;
			internal string RequestId { get; private set; }
			internal string ConfirmCode { get; private set; }
			internal Uri BrowserUri { get; private set; }

			internal Pairing(WebsiteLoginClient website, string requestId, string code,
					string verifier, string challenge, string action, Stopwatch age, string roleName) {
				Website = website;
				RequestId = requestId;
				ConfirmCode = code;
				Verifier = verifier;
				Challenge = challenge;
				Action = action;
				Age = age;
				RoleName = roleName;
				// The request id goes after the '#', in the URI fragment; platform pairings use
				// their own approval path in front of it.
				BrowserUri = new Uri(website.origin + (
					action == "platform" ? PlatformApprovalPath : ApprovalPath) + requestId);
			}
		}

		private const string OfficialOrigin = "https://launcher-site.example";
		private const string ApiPrefix = "/api/mc-launcher/v1/";
		private const string ApprovalPath = "/mc-launcher/authorize/#";
		private const string PlatformApprovalPath = "/launcher/authorize/#";
		private const string PlatformApiPrefix = "/api/launcher-site/v1/";
		/// <summary>
		/// Milliseconds, used for the HttpWebRequest timeouts and also as the cancel deadline that
		/// aborts each call in Post.
		/// </summary>
		private const int RequestTimeout = 10000;
		/// <summary>
		/// 2592000 seconds is 30 days, the furthest remember_until may lie past issued.
		/// </summary>
		internal const int RememberedSessionSeconds = 2592000;
		/// <summary>
		/// Budget for the whole of Complete, counted from Start, covering polling and the account
		/// exchange.
		/// </summary>
		private static readonly TimeSpan ConsentLifetime = TimeSpan.FromMinutes(5);
		private readonly string origin = OfficialOrigin;

		internal WebsiteLoginClient() { }

		/// <summary>
		/// \A and \z anchor the whole string, so a trailing newline fails; null returns false.
		/// </summary>
		internal static bool IsRoleName(string value) {
			// This only rejects malformed names before the user is asked to sign in.
			return value != null && Regex.IsMatch(value, @"\A[A-Za-z0-9_]{1,16}\z");
		}

		internal Pairing Start(SiteLoginAction action, CancellationToken cancellation,
				string roleName = null) {
			string siteAction = action == SiteLoginAction.Link ? "link"
				: action == SiteLoginAction.Login ? "login"
				: action == SiteLoginAction.Enroll ? "enroll"
				: action == SiteLoginAction.Enter ? "enter"
				: action == SiteLoginAction.Platform ? "platform"
				: null;
			// Enum values without a wire name are rejected before any work is done.
			if (siteAction == null) {
				throw new ArgumentOutOfRangeException("action");
			}
			// Enroll requires a valid role name, and every other action must leave roleName null.
			if (action == SiteLoginAction.Enroll ? !IsRoleName(roleName) : roleName != null) {
				throw new IOException("角色名限 1–16 位英文字母、数字或下划线。");
			}
			// 32 random bytes become a 64-character lowercase hex verifier; the challenge hashes
			// the ASCII of that hex text, not the raw bytes. Only the challenge is sent here, and
			// the verifier is sent later, at redeem.
			byte[] verifierBytes = new byte[32];
			using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
				random.GetBytes(verifierBytes);
			}
			string verifier = Hex(verifierBytes);
			string challenge;
			using (SHA256 digest = SHA256.Create()) {
				challenge = Hex(digest.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
			}

			// Started before the network call, so the start round trip counts against the five
			// minutes.
			Stopwatch age = Stopwatch.StartNew();
			Dictionary<string, object> request = new Dictionary<string, object> {
				{ "action", siteAction }, { "challenge", challenge }
			};
			if (roleName != null) request["role_name"] = roleName;
			// Platform starts use the platform API prefix and always ask to be remembered.
			if (action == SiteLoginAction.Platform) request["remember"] = true;
			Dictionary<string, object> start = Post("start", request, cancellation,
				action == SiteLoginAction.Platform);
			string requestId = Text(start, "request_id");
			string confirmCode = Text(start, "confirm_code");
			if (start.Count != 2 || !IsLowerHex(requestId, 32)
					|| !Regex.IsMatch(confirmCode ?? "", "\\A[23456789ABCDEFGHJKLMNPQRSTUVWXYZ]{8}\\z")) {
				throw new IOException("没拿到登录码，请重试。");
			}
			return new Pairing(this, requestId, confirmCode, verifier, challenge, siteAction, age, roleName);
		}

		internal AccountSession Complete(Pairing pairing, AccountClient account,
				bool remember, string mcLogin, string mcPassword,
				Action<CancellationToken> beforeExchange, CancellationToken cancellation) {
			// The pairing is bound to the client that created it.
			if (pairing == null || pairing.Website != this || account == null) {
				throw new ArgumentException("登录请求无效。");
			}
			cancellation.ThrowIfCancellationRequested();
			// Example: Start ran two minutes ago, so the deadline token cancels three minutes from
			// now.
			TimeSpan remaining = ConsentLifetime - pairing.Age.Elapsed;
			if (remaining <= TimeSpan.Zero) throw Expired();
			// The linked token fires on caller cancellation or on the deadline, whichever comes
			// first.
			using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
				deadline.CancelAfter(remaining);
				try {
					Dictionary<string, object> grant;
					// Poll until the user's website approval is made.
					while ((grant = Post("redeem",
							new Dictionary<string, string> {
								{ "request_id", pairing.RequestId },
								{ "verifier", pairing.Verifier }
							}, deadline.Token, pairing.Action == "platform")) == null) {
						// Waits 1.5 seconds or until cancellation, then throws if either token has
						// fired.
						deadline.Token.WaitHandle.WaitOne(1500);
						deadline.Token.ThrowIfCancellationRequested();
					}
					// The grant is validated before beforeExchange runs, so the callback never
					// sees an unchecked approval.
					bool remembered = ReadApprovedRemember(grant, pairing, remember);
					if (beforeExchange != null) beforeExchange(deadline.Token);
					deadline.Token.ThrowIfCancellationRequested();
					return account.ExchangeWebsiteGrant(pairing, grant, remembered, mcLogin, mcPassword, deadline.Token);
				} catch (OperationCanceledException) {
					cancellation.ThrowIfCancellationRequested();
					throw Expired();
				}
			}
		}

		private static IOException Expired() {
			return new IOException("登录码已过期或已取消，请重新登录。");
		}

		/// <summary>
		/// Checks the exact grant shape against the pairing and returns whether the session should
		/// be remembered.
		/// </summary>
		private static bool ReadApprovedRemember(Dictionary<string, object> grant,
				Pairing pairing, bool preselected) {
			object data;
			Dictionary<string, object> object_data = grant.TryGetValue("data", out data)
				? data as Dictionary<string, object> : null;
			const string expectedAudience = "privovex-mc-launcher";
			bool enroll = pairing.Action == "enroll";
			bool optional_window = object_data != null && object_data.ContainsKey("remember_until");
			// All ordinary grants are the established nine fields, optionally
			// plus the reusable window. Only enrollment adds role_name.
			int base_fields = enroll ? 10 : 9;
			// Example: a login grant without remember_until needs 9 data fields, and an enrollment
			// grant with it needs 11.
			int field_count = base_fields + (optional_window ? 1 : 0);
			object issued_data, expires_data;
			long issued, expires;
			// The top level must be exactly data plus a 64-character lowercase hex signature. The
			// audience depends on platform versus other actions, issued must lie in [0, 10^12),
			// and expires must equal issued + 30.
			if (grant.Count != 2 || !IsLowerHex(Text(grant, "signature"), 64)
					|| object_data == null || object_data.Count != field_count
					|| (enroll && Text(object_data, "role_name") != pairing.RoleName)
					|| (Text(object_data, "audience") != (pairing.Action == "platform"
						? "privovex-launcher" : expectedAudience)
						|| Text(object_data, "action") != pairing.Action
						|| Text(object_data, "challenge") != pairing.Challenge
						|| !IsLowerHex(Text(object_data, "uid"), 16)|| !IsLowerHex(Text(object_data, "jti"), 32)
						|| !SiteProfile.IsSafeName(Text(object_data, "name")))
					|| !object_data.TryGetValue("issued", out issued_data)|| !Integer(issued_data, out issued)
					|| !object_data.TryGetValue("expires", out expires_data)
					|| !Integer(expires_data, out expires)
					|| issued < 0 || issued >= 1000000000000L || expires != issued + 30) {
				throw new IOException("没收到登录确认，请重试。");
			}
			// avatar_seed is required but may be empty, up to 24 lowercase letters or digits.
			string avatar = Text(object_data, "avatar_seed");
			if (avatar == null || !Regex.IsMatch(avatar, @"\A[a-z0-9]{0,24}\z")) {
				throw new IOException("没收到登录确认，请重试。");
			}
			// With no window in the grant, the caller's preselected choice stands.
			if (!optional_window) return preselected;
			long deadline;
			// remember_until is accepted only on platform pairings, and 0 means declined. Example:
			// with issued=1000, 1000 fails, 2593000 passes and 2593001 fails.
			if (pairing.Action != "platform" || !Integer(object_data["remember_until"], out deadline)
					|| (deadline != 0 && (deadline <= issued
						|| deadline > issued + RememberedSessionSeconds))) {
				throw new IOException("没收到有效的记住登录确认，请重试。");
			}
			return deadline != 0;
		}

		/// <summary>
		/// Accepts only boxed int or long, so fractions and numeric strings fail.
		/// </summary>
		private static bool Integer(object value, out long result) {
			if (value is int) {
				result = (int)value;
				return true;
			}
			if (value is long) {
				result = (long)value;
				return true;
			}
			result = 0;
			return false;
		}

		internal static string Hex(byte[] bytes) {
			// BitConverter yields "AB-CD", which becomes "abcd".
			return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>
		/// Uppercase digits fail, so a value must match its exact wire form.
		/// </summary>
		internal static bool IsLowerHex(string text, int length) {
			if (text == null || text.Length != length) return false;
			foreach (char c in text) {
				if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
			}
			return true;
		}

		/// <summary>
		/// Returns null when the map is null, the key is missing or the value isn't a string.
		/// </summary>
		private static string Text(Dictionary<string, object> map, string key) {
			object value;
			return map != null && map.TryGetValue(key, out value) ? value as string : null;
		}

		private Dictionary<string, object> Post(string route, object data, CancellationToken cancellation, bool platform = false) {
			cancellation.ThrowIfCancellationRequested();
			HttpWebRequest request = LauncherHttp.CreateRequest(new Uri(origin + (platform ? PlatformApiPrefix : ApiPrefix) + route));
			request.Method = "POST";
			request.Accept = "application/json";
			request.ContentType = "application/json";
			request.Timeout = request.ReadWriteTimeout = RequestTimeout;
			// Each call gets its own token that aborts the request on caller cancellation or after
			// RequestTimeout.
			using (CancellationTokenSource call = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
				using (call.Token.Register(request.Abort)) {
					call.CancelAfter(RequestTimeout);
					try {
						byte[] body = new UTF8Encoding(false)
							.GetBytes(new JavaScriptSerializer().Serialize(data));
						// Set the length explicitly without chunked encoding.
						request.ContentLength = body.Length;
						using (Stream stream = request.GetRequestStream()) {
							stream.Write(body, 0, body.Length);
						}
						using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
							// Cancellation is rechecked after each blocking step, so a cancelled
							// caller gets OperationCanceledException instead of a result.
							cancellation.ThrowIfCancellationRequested();
							// HttpWebRequest reports non-2xx statuses as WebException.
							if (response.StatusCode != HttpStatusCode.OK) throw WebsiteUnavailable();
							Dictionary<string, object> parsed = ReadObject(response);
							cancellation.ThrowIfCancellationRequested();
							if (parsed == null) throw WebsiteUnavailable();
							return parsed;
						}
					} catch (WebException exception) {
						int status = 0;
						string error = null;
						using (HttpWebResponse response = exception.Response as HttpWebResponse) {
							if (response != null) {
								status = (int)response.StatusCode;
								error = Text(ReadObject(response), "error");
							}
						}
						// Runs before any mapping, so an abort the caller caused surfaces as
						// cancellation and not as a site error.
						cancellation.ThrowIfCancellationRequested();
						// Null tells Complete's loop that approval is still pending and it should
						// keep polling.
						if (route == "redeem" && status == 409 && error == "mc_launcher_consent_pending") {
							return null;
						}
						if (error == "mc_launcher_enroll_unavailable") {
							throw new IOException("创建角色暂未开放。已有角色仍可登录。");
						}
						// On redeem, 403, 404 and 410 all mean the pairing can no longer be
						// approved.
						if (route == "redeem" && (status == 403 || status == 404 || status == 410)) {
							throw Expired();
						}
						if (status == 429) throw new IOException("确认请求太多，请稍后重新开始。");
						throw WebsiteUnavailable();
					}
				}
			}
		}

		private static IOException WebsiteUnavailable() {
			return new IOException("暂时连不上鼓捣星球，请检查网络或稍后重试。");
		}

		/// <summary>
		/// Returns null on read failures, invalid UTF-8 (the decoder throws), or JSON the
		/// serializer rejects. It also returns null past 8192 bytes: after four full 2048-byte
		/// chunks, any further byte gives null.
		/// </summary>
		private static Dictionary<string, object> ReadObject(HttpWebResponse response) {
			try {
				using (Stream input = response.GetResponseStream()) {
					using (MemoryStream output = new MemoryStream()) {
						byte[] chunk = new byte[2048];
						int count;
						while ((count = input.Read(chunk, 0, chunk.Length)) > 0) {
							if (output.Length + count > 8192) return null;
							output.Write(chunk, 0, count);
						}
						return new JavaScriptSerializer {
							MaxJsonLength = 8192,
							RecursionLimit = 12
						}.Deserialize<Dictionary<string, object>>(
							new UTF8Encoding(false, true).GetString(output.ToArray()));
					}
				}
			} catch (IOException) {
				return null;
			} catch (WebException) {
				return null;
			} catch (ArgumentException) {
				return null;
			} catch (InvalidOperationException) {
				return null;
			}
		}
	}
}
