// Stands in for the 鼓捣星球 website sign-in at https://launcher-site.example: the launcher's pairing API
// (/api/mc-launcher/v1/start|redeem for the game service, /api/launcher-site/v1/start|redeem for the launcher platform;
// see src/WebsiteLoginClient.cs) and, in place of the browser page where a signed-in student confirms the login code,
// plain routes that a person or a test calls. Not the real website: pairings live in memory for five minutes; a grant
// carries exactly the fields WebsiteLoginClient checks, lives 30 seconds and is accepted once; its signature is the
// lowercase hex HMAC-SHA256 of the grant data (JSON with sorted keys) under a key that only this process holds and
// that Accounts.cs checks. Students are Accounts.cs's (alice, bob, carol have 鼓捣星球 identities).
//
// Control (https://launcher-site.example/stand-in/..., JSON bodies):
//   GET  pending                                                  open pairings: confirm_code, action, role_name, approved
//   POST approve {"confirm_code":"ABCD2345","student":"alice","remember":true}   the student confirms on the website
//                ("remember" only counts for launcher-platform sign-ins; default true)
//   POST deny    {"confirm_code":"ABCD2345"}                      the student refuses; the launcher stops waiting
// The pages the launcher opens (/mc-launcher/authorize/, /launcher/authorize/) are a small form over approve/deny.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

static class Website
{
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    static readonly Dictionary<string, Pairing> Pairings = [];

    sealed class Pairing
    {
        public string Id, Code, Action, Challenge, RoleName;
        public bool Platform, AskedRemember, Denied, Remember = true;
        public DateTime Started;
        public Accounts.Site Approved;
    }

    const string Page = """
        <!doctype html><meta charset="utf-8"><title>鼓捣星球 · 确认登录（本机替身）</title>
        <h1>确认启动器登录</h1><p>本机替身页面：填启动器上的登录码和学生账号名（alice、bob、carol）。</p>
        <p><input id="code" placeholder="登录码"> <input id="student" placeholder="学生账号名">
        <label><input id="remember" type="checkbox" checked> 记住这台电脑</label></p>
        <p><button onclick="send('approve')">确认</button> <button onclick="send('deny')">拒绝</button></p><pre id="out"></pre>
        <script>
        async function send(what) {
          const reply = await fetch('/stand-in/' + what, { method: 'POST', headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ confirm_code: code.value, student: student.value, remember: remember.checked }) });
          out.textContent = reply.status + ' ' + await reply.text();
        }
        </script>
        """;

    public static void Map(WebApplication app)
    {
        foreach (bool platform in new[] { false, true })
        {
            var api = app.MapGroup(platform ? "/api/launcher-site/v1" : "/api/mc-launcher/v1").RequireHost("launcher-site.example");
            api.MapPost("/start", Accounts.Open((body, _) => Start(body, platform)));
            api.MapPost("/redeem", Accounts.Open((body, _) => Redeem(body, platform)));
        }
        foreach (string page in new[] { "/mc-launcher/authorize/", "/launcher/authorize/" })
            app.MapGet(page, () => Results.Content(Page, "text/html; charset=utf-8")).RequireHost("launcher-site.example");

        var control = app.MapGroup("/stand-in").RequireHost("launcher-site.example");
        control.MapGet("/pending", () =>
        {
            lock (Accounts.Gate)
            {
                Sweep();
                return Accounts.Ok(Pairings.Values.Select(pairing => new
                {
                    confirm_code = pairing.Code, action = pairing.Action, role_name = pairing.RoleName,
                    approved = pairing.Approved?.Login, denied = pairing.Denied
                }));
            }
        });
        control.MapPost("/approve", Accounts.Open((body, context) =>
        {
            var pairing = Open(Accounts.Text(body, "confirm_code"));
            if (pairing == null) return Accounts.Error(404, "unknown_code", "没有这个登录码，或它已确认、已过期。");
            var site = Accounts.SiteNamed(Accounts.Text(body, "student"));
            if (site == null) return Accounts.Error(404, "no_student", "没有这位鼓捣星球同学。");
            pairing.Approved = site;
            if (body.TryGetProperty("remember", out _)) pairing.Remember = Accounts.Flag(body, "remember");
            return Accounts.Ok(new { approved = pairing.Action, student = site.Login });
        }));
        control.MapPost("/deny", Accounts.Open((body, _) =>
        {
            var pairing = Open(Accounts.Text(body, "confirm_code"));
            if (pairing == null) return Accounts.Error(404, "unknown_code", "没有这个登录码，或它已确认、已过期。");
            pairing.Denied = true;
            return Accounts.Ok(new { denied = pairing.Action });
        }));
    }

    static IResult Start(JsonElement body, bool platform)
    {
        string action = Accounts.Text(body, "action"), challenge = Accounts.Text(body, "challenge"), roleName = Accounts.Text(body, "role_name");
        if ((platform ? action != "platform" : action is not ("login" or "link" or "enroll" or "enter"))
            || challenge == null || !Regex.IsMatch(challenge, @"\A[0-9a-f]{64}\z")
            || (action == "enroll" ? roleName == null || !Regex.IsMatch(roleName, @"\A[A-Za-z0-9_]{1,16}\z") : roleName != null))
            return Accounts.Error(400, "bad_request", "登录请求无效。");
        Sweep();
        string code;
        do code = string.Concat(Enumerable.Range(0, 8).Select(_ => Accounts.Alphabet[RandomNumberGenerator.GetInt32(Accounts.Alphabet.Length)]));
        while (Pairings.Values.Any(pairing => pairing.Code == code));
        var started = new Pairing
        {
            Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), Code = code, Action = action, Challenge = challenge,
            RoleName = roleName, Platform = platform, AskedRemember = Accounts.Flag(body, "remember"), Started = DateTime.UtcNow
        };
        Pairings[started.Id] = started;
        return Accounts.Ok(new { request_id = started.Id, confirm_code = started.Code });
    }

    static IResult Redeem(JsonElement body, bool platform)
    {
        Sweep();
        string id = Accounts.Text(body, "request_id"), verifier = Accounts.Text(body, "verifier") ?? "";
        if (id == null || !Pairings.TryGetValue(id, out var pairing) || pairing.Platform != platform)
            return Accounts.Error(404, "mc_launcher_request_unknown", "登录码已过期或已取消。");
        if (Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != pairing.Challenge)
            return Accounts.Error(403, "mc_launcher_verifier_mismatch", "登录请求无效。");
        if (pairing.Denied)
        {
            Pairings.Remove(id);
            return Accounts.Error(403, "mc_launcher_consent_denied", "登录已在网页上取消。");
        }
        if (pairing.Approved == null) return Accounts.Error(409, "mc_launcher_consent_pending", "等待网页确认。");
        Pairings.Remove(id);
        long issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var data = new Dictionary<string, object>
        {
            ["audience"] = platform ? "privovex-launcher" : "privovex-mc-launcher",
            ["action"] = pairing.Action,
            ["challenge"] = pairing.Challenge,
            ["uid"] = pairing.Approved.Uid,
            ["jti"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
            ["name"] = pairing.Approved.Nickname,
            ["issued"] = issued,
            ["expires"] = issued + 30,
            ["avatar_seed"] = pairing.Approved.AvatarSeed,
        };
        if (pairing.Action == "enroll") data["role_name"] = pairing.RoleName;
        if (platform && pairing.AskedRemember) data["remember_until"] = pairing.Remember ? issued + 2592000 : 0L;
        return Accounts.Ok(new { data, signature = Sign(data) });
    }

    // Accounts.cs accepts a grant only when this matches.
    internal static bool Verify(JsonElement data, string signature)
    {
        if (data.ValueKind != JsonValueKind.Object || signature == null) return false;
        var fields = new Dictionary<string, object>();
        foreach (var field in data.EnumerateObject())
        {
            if (field.Value.ValueKind == JsonValueKind.String) fields[field.Name] = field.Value.GetString();
            else if (field.Value.ValueKind == JsonValueKind.Number && field.Value.TryGetInt64(out long number)) fields[field.Name] = number;
            else return false;
        }
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(fields)), Encoding.ASCII.GetBytes(signature));
    }

    static string Sign(Dictionary<string, object> data) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Key, JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object>(data, StringComparer.Ordinal))));

    static Pairing Open(string code)
    {
        Sweep();
        code = code?.Trim().ToUpperInvariant();
        return Pairings.Values.FirstOrDefault(pairing => pairing.Code == code && !pairing.Denied && pairing.Approved == null);
    }

    static void Sweep()
    {
        foreach (var old in Pairings.Values.Where(pairing => DateTime.UtcNow - pairing.Started > Lifetime).ToList()) Pairings.Remove(old.Id);
    }
}
