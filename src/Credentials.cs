/*
 * Holds the account, session, wallet, ticket and study-entry data shapes, plus the checks that
 * decide which of them the launcher accepts. AccountPlatform accepts a platform only when all of
 * its fields match one of three fixed profiles. LauncherHttp creates requests that never follow
 * redirects. SiteProfile screens display names and avatar text, and it strips a malformed
 * site_profile entry out of a parsed dictionary row. StudyNavigation accepts a study entry only
 * when the link has one exact shape, then may rewrite it to a practice or exam page. The remaining
 * classes are plain field holders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RalriVo
{
    /// <summary>
    /// A launch platform selected by the signed release manifest.  Public
    /// profiles are accepted only with the HTTPS hostname and certificate
    /// public-key pin.
    /// </summary>
    public sealed class AccountPlatform
    {
        /// <summary>
        /// The profile checks below compare fields against these constants by exact string
        /// equality, so a trailing slash or a different letter case in a URL or host fails the
        /// match.
        /// </summary>
        internal const string LanApi = "https://192.168.10.187:18091";
        internal const string LanGateway = "192.168.10.187";
        internal const string PublicApi = "https://privovex.example/mc-access";
        internal const string PublicGateway = "mc.privovex.example";
        internal const int GatewayPort = 25567;
        internal const string PublicGamePin =
            "0b5905119d2541b9252da116fa5c6306e6982710fa221a42bab440b559adb0a7";
        public bool enabled;
        public string apiUrl;
        public string certificateSha256;
        public string gatewayHost;
        public int gatewayPort;

        /// <summary>
        /// Accepts any well-formed pin for the LAN profile. It does not compare the pin to a fixed
        /// value, unlike IsPublicProfile.
        /// </summary>
        internal bool IsLanProfile
        {
            get
            {
                return enabled && apiUrl == LanApi && gatewayHost == LanGateway
                    && gatewayPort == GatewayPort && IsPin(certificateSha256);
            }
        }
        /// <summary>
        /// Every field must match exactly, including the one fixed certificate pin. A valid pin
        /// with any other value is rejected.
        /// </summary>
        internal bool IsPublicProfile
        {
            get
            {
                return enabled && apiUrl == PublicApi && gatewayHost == PublicGateway
                    && gatewayPort == GatewayPort && certificateSha256 == PublicGamePin;
            }
        }
        /// <summary>
        /// Accepts only this exact API URL with an empty gateway host, a gateway port of zero and
        /// an empty certificate field. Supplying any pin or gateway disqualifies the profile.
        /// </summary>
        internal bool IsLauncherPlatformProfile
        {
            get
            {
                // No certificate/gateway fields: HTTPS trust comes from the
                // operating-system store and manifest signature alone.
                return enabled && apiUrl == "https://privovex.example" && string.IsNullOrEmpty(gatewayHost)
                    && gatewayPort == 0 && string.IsNullOrEmpty(certificateSha256);
            }
        }
        /// <summary>
        /// The pin must be exactly 64 lowercase hex characters. Uppercase hex, surrounding
        /// whitespace or a trailing newline all fail, because \A and \z anchor the whole string.
        /// </summary>
        internal static bool IsPin(string value)
        {
            return value != null && Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z");
        }
    }

    /// <summary>
    /// HTTP request factory used by the launcher clients, including the
    /// signed-update path.  Redirects are always refused.
    /// </summary>
    internal static class LauncherHttp
    {
        /// <summary>
        /// Runs once, before the first CreateRequest call. It sets the process-wide
        /// ServicePointManager protocol, so every other WebRequest in the process is limited to TLS
        /// 1.2 as well.
        /// </summary>
        static LauncherHttp()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        internal static HttpWebRequest CreateRequest(Uri target)
        {
            var request = (HttpWebRequest)WebRequest.Create(target);
            // A 3xx response is returned to the caller as-is instead of being followed, so a
            // redirect cannot move the request to another host.
            request.AllowAutoRedirect = false;
            return request;
        }
    }

    public sealed class GameRole
    {
        public string id;
        public string game;
        public string instance;
        public string name;
        public string external_id;
        public override string ToString()
        {
            // Returns the role name, so a list control that displays this object shows only that
            // name.
            return name;
        }
    }

    public sealed class CreditWallet
    {
        public long balance;
        public long reserved;
        public long available;
    }

    /// <summary>
    /// Optional public site identity attached to an existing account.
    /// </summary>
    public sealed class SiteProfile
    {
        public string name;
        public string avatar_rgb;

        /// <summary>
        /// Accepts names of at most 80 characters without control, line or
        /// paragraph separator and bidirectional embedding characters.
        /// </summary>
        internal static bool IsSafeName(string value)
        {
            // This quick length bound rejects long input before the loop runs. 160 UTF-16 units is
            // the most that 80 code points can occupy, since each takes at most two units.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 160) return false;
            // Counts code points, not UTF-16 units. A surrogate pair raises the count once,
            // because the index then skips its low half. For example, 80 emoji use 160 units and
            // pass, but an 81st code point fails.
            int scalars = 0;
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (++scalars > 80 || (character >= '\u202a' && character <= '\u202e')
                    || (character >= '\u2066' && character <= '\u2069')) return false;
                // For a valid surrogate pair this returns the category of the combined code point.
                // Only an unpaired half reports Surrogate, and that case is rejected.
                var category = CharUnicodeInfo.GetUnicodeCategory(value, index);
                if (category == UnicodeCategory.Control || category == UnicodeCategory.Surrogate
                    || category == UnicodeCategory.LineSeparator
                    || category == UnicodeCategory.ParagraphSeparator) return false;
                if (char.IsSurrogatePair(value, index)) index++;
            }
            return true;
        }

        internal static SiteProfile Safe(SiteProfile profile)
        {
            // avatar_rgb must be present, but it may be empty. A non-empty value must pass
            // WebsiteLoginClient.IsLowerHex with the argument 600. On any failure the whole
            // profile is dropped, not repaired.
            if (profile == null || !IsSafeName(profile.name)
                || profile.avatar_rgb == null
                || (profile.avatar_rgb.Length != 0
                    && !WebsiteLoginClient.IsLowerHex(profile.avatar_rgb, 600)))
                return null;
            return profile;
        }

        /// <summary>
        /// Removes case-variant duplicates of the site_profile key and
        /// discards a malformed optional site_profile.  Rows without a
        /// profile remain unchanged.
        /// </summary>
        internal static void NormalizeRow(object value)
        {
            var fields = value as Dictionary<string, object>;
            if (fields == null) return;
            // Removes keys such as "Site_Profile" that differ from the exact key only by case, so
            // that only the exact lowercase key can carry a profile. The keys are copied with
            // ToArray because the dictionary cannot be changed while it is being enumerated.
            foreach (string duplicate in fields.Keys.Where(key =>
                key != "site_profile" && string.Equals(key, "site_profile",
                    StringComparison.OrdinalIgnoreCase)).ToArray())
                fields.Remove(duplicate);
            object siteValue;
            if (!fields.TryGetValue("site_profile", out siteValue)) return;
            object name, avatar;
            var structure = siteValue as Dictionary<string, object>;
            // The profile object must have exactly two keys, name and avatar_rgb. A value that is
            // not a string becomes null through the as cast, and Safe then rejects it. Either way,
            // the row simply loses its site_profile.
            if (structure == null || structure.Count != 2
                || !structure.TryGetValue("name", out name)
                || !structure.TryGetValue("avatar_rgb", out avatar)
                || Safe(new SiteProfile { name = name as string, avatar_rgb = avatar as string }) == null)
                fields.Remove("site_profile");
        }
    }

    public sealed class StudentAccount
    {
        public string id;
        public string login;
        public string display;
        public GameRole[] roles;
        public CreditWallet credits;
        public SiteProfile site_profile;
    }

    public sealed class AccountSession
    {
        internal const string SiteProvider = "privovex";
        public string token;
        public int expires_in;
        public long expires_utc;
        public bool remembered;
        public StudentAccount account;

        public string provider;

        public string role_setup;

        /// <summary>Optional copy of the public site identity.</summary>
        public SiteProfile site_profile;

        internal bool IsWebsite { get { return provider == SiteProvider; } }
        internal bool NeedsFirstRole { get { return !string.IsNullOrEmpty(role_setup); } }
    }

    /// <summary>
    /// Raised when the sign-in has expired.
    /// </summary>
    public sealed class SessionExpiredException : IOException
    {
        public const string Notice = "登录已过期，请重新登录。服务器连接不受影响。";
        public SessionExpiredException() : base(Notice) { }
    }

    public sealed class LaunchTicket
    {
        public string ticket;
        public int expires_in;
        public GameRole role;
    }

    public sealed class StudyEntry
    {
        public string url;
        public int expires_in;
        public string destination;
    }

    internal static class StudyNavigation
    {
        // The optional page is an allow-list, not arbitrary URL material.
        public static string Target(StudyEntry entry, StudyPage? page = null)
        {
            Uri parsed;
            // The link must have a lifetime of 1 to 60 seconds, use HTTPS to the LAN gateway host
            // on port 8160, have no user info, path "/" with no query, and a fragment of
            // "#mc-login?ticket=" followed by exactly 43 URL-safe characters. Anything else
            // throws.
            if (entry == null || entry.expires_in <= 0 || entry.expires_in > 60
                || entry.destination != "home"
                || !Uri.TryCreate(entry.url, UriKind.Absolute, out parsed)
                || parsed.Scheme != Uri.UriSchemeHttps
                || parsed.Host != AccountPlatform.LanGateway
                || parsed.Port != 8160
                || parsed.UserInfo.Length != 0 || parsed.AbsolutePath != "/"
                || parsed.Query.Length != 0 || !Regex.IsMatch(
                    parsed.Fragment, "\\A#mc-login\\?ticket=[A-Za-z0-9_-]{43}\\z"))
            {
                throw new IOException("学习入口返回的地址无效，请稍后重试。");
            }
            if (page == null) return parsed.AbsoluteUri;
            string destination;
            switch (page.Value)
            {
                case StudyPage.Practice: destination = "practice"; break;
                case StudyPage.Exam: destination = "exam"; break;
                default: throw new ArgumentOutOfRangeException("page");
            }
            // For example, with the fragment "#mc-login?ticket=T" and Exam, the result is the
            // scheme, host and port, then "/mc-study/#ticket=T&target=home&page=exam". The ticket
            // is copied over unchanged.
            return parsed.GetLeftPart(UriPartial.Authority) + "/mc-study/#" +
                parsed.Fragment.Substring("#mc-login?".Length) +
                "&target=home&page=" + destination;
        }
    }

    public sealed class TunnelConfig
    {
        public AccountPlatform platform;
        public string token;
        public string roleId;
    }

}
