using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace RalriVo.Tests {
    // The rules sign-in rests on: what the launcher accepts as a website grant, and how the account
    // service's errors reach the student.
    public sealed class AccountRulesTests {
        /// <summary>
        /// Looks the method up by name alone across static and instance members, so the name must
        /// not be overloaded (GetMethod then throws AmbiguousMatchException). Rethrowing the inner
        /// exception keeps its type for Assert.Throws but loses its original stack trace.
        /// </summary>
        static object Invoke(Type type, object target, string method, params object[] arguments) {
            try { return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, arguments); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        /// <summary>
        /// Returns the outer object with data and signature. Audience follows the action as
        /// Website.Redeem sets it, and the signature is always the same 64 characters.
        /// </summary>
        static Dictionary<string, object> Grant(string action, string challenge, long issued, long expires, object rememberUntil = null, string roleName = null) {
            var data = new Dictionary<string, object> {
                { "audience", action == "platform" ? "privovex-launcher" : "privovex-mc-launcher" }, { "action", action },
                { "challenge", challenge }, { "uid", "a11ce0a11ce0a11c" }, { "jti", new string('e', 32) }, { "name", "小艾 Alice" },
                { "issued", issued }, { "expires", expires }, { "avatar_seed", "alice01" }
            };
            // Optional fields are added only when passed, so omitting them yields a grant without
            // them. rememberUntil is typed object so a case can pass the int literal 0 as well as
            // a long.
            if (rememberUntil != null) data["remember_until"] = rememberUntil;
            if (roleName != null) data["role_name"] = roleName;
            return new Dictionary<string, object> { { "data", data }, { "signature", new string('a', 64) } };
        }

        [Fact, Trait("Category", "Offline")]
        public void WebsiteGrantMustAnswerThisPairingAndItsRememberWindow() {
            var site = new WebsiteLoginClient();
            string challenge = new string('c', 64);
            // Every pairing shares the same id, login code, verifier, challenge and a freshly
            // started stopwatch; only the action and role name vary.
            Func<string, string, WebsiteLoginClient.Pairing> pairing = (action, role) =>
                new WebsiteLoginClient.Pairing(site, new string('1', 32), "ABCD2345", "v", challenge, action, Stopwatch.StartNew(), role);
            Func<Dictionary<string, object>, WebsiteLoginClient.Pairing, bool, bool> read = (grant, pair, remember) =>
                (bool)Invoke(typeof(WebsiteLoginClient), null, "ReadApprovedRemember", grant, pair, remember);
            const long issued = 1800000000;

            // A game-service grant without remember_until returns true here when true is passed as
            // the third argument.
            Assert.True(read(Grant("login", challenge, issued, issued + 30), pairing("login", null), true));
            // An enroll grant is accepted when its role_name equals the pairing's role name
            // exactly.
            Assert.True(read(Grant("enroll", challenge, issued, issued + 30, null, "Carol_2026"), pairing("enroll", "Carol_2026"), true));
            // The grant's remember_until, one day after issue, decides: the result is true even
            // though false is passed.
            Assert.True(read(Grant("platform", challenge, issued, issued + 30, issued + 86400), pairing("platform", null), false));
            // A remember_until of 0 gives false even though true is passed.
            Assert.False(read(Grant("platform", challenge, issued, issued + 30, 0), pairing("platform", null), true));

            // Each refused case differs in one way: another challenge; expires 31 seconds after
            // issue rather than 30; link answering a login pairing; another role name;
            // remember_until on a non-platform grant; remember_until one second past 30 days
            // (2592000 s). Every one must throw IOException rather than return false.
            foreach (var refused in new[] {
                Tuple.Create(Grant("login", new string('d', 64), issued, issued + 30), pairing("login", null)),
                Tuple.Create(Grant("login", challenge, issued, issued + 31), pairing("login", null)),
                Tuple.Create(Grant("link", challenge, issued, issued + 30), pairing("login", null)),
                Tuple.Create(Grant("enroll", challenge, issued, issued + 30, null, "Other"), pairing("enroll", "Carol_2026")),
                Tuple.Create(Grant("login", challenge, issued, issued + 30, issued + 60), pairing("login", null)),
                Tuple.Create(Grant("platform", challenge, issued, issued + 30, issued + 2592001), pairing("platform", null)) })
                Assert.Throws<IOException>(() => read(refused.Item1, refused.Item2, true));
        }

        [Fact, Trait("Category", "Offline")]
        public void ServiceErrorsBecomeTheExceptionsTheWindowHandles() {
            var game = new AccountClient(new AccountPlatform { enabled = true, apiUrl = AccountPlatform.PublicApi });
            // Failure takes the status, a body holding error and message, and null as its third
            // argument.
            Func<int, string, string, Exception> failure = (status, code, message) => (Exception)Invoke(typeof(AccountClient), game, "Failure",
                status, new Dictionary<string, object> { { "error", code }, { "message", message } }, null);

            // A 401 maps to the expired-session exception with no error code. A 400 maps to it as
            // well when the code is session_expired, so the code alone is enough.
            Assert.IsType<SessionExpiredException>(failure(401, null, null));
            Assert.IsType<SessionExpiredException>(failure(400, "session_expired", null));
            Assert.IsType<FriendServiceUnavailableException>(failure(503, "friend_service_unavailable", null));
            Assert.IsType<FriendStateChangedException>(failure(409, "friend_state_changed", null));
            // This exception carries the service's own message text.
            Assert.Equal("太久了", Assert.IsType<FriendChatRetryExpiredException>(failure(409, "friend_chat_retry_expired", "太久了")).Message);
            Assert.IsType<SiteNotLinkedException>(failure(404, "site_not_linked", null));
            Assert.IsType<SiteRoleSetupExpiredException>(failure(410, "role_setup_expired", null));
            // A code with no dedicated exception passes the service's message through.
            Assert.Equal("可用积分不够。", failure(409, "not_enough_credits", "可用积分不够。").Message);
            // A 500, and also status 0 with no body, get the generic "can't reach the account
            // service, try later" text. For the 500, the service message containing a line break
            // is not shown.
            Assert.Equal("暂时连不上方块英语账号服务，请稍后重试。", failure(500, "x", "line\nbreak").Message);
            Assert.Equal("暂时连不上方块英语账号服务，请稍后重试。", failure(0, null, null).Message);
        }
    }
}
