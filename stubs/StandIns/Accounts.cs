// Stands in for the 方块英语 account service under https://privovex.example/mc-access/api/ (the game service named by
// the release's public account profile) and for the launcher platform's account API under https://privovex.example/api/
// (AccountClient.ForLauncherPlatform; its sessions are website sessions with "pvx_" platform tokens, which the game
// service also accepts). Not the real servers: one in-memory store that does the work itself — old MC logins, website
// grants (signed by Website.cs, checked here), sessions and their expiry, roles, play time and points, the entry
// threshold, quiz questions, friends, invitations, chat and presence. Everything is lost when the stand-in stops.
//
// Seeded students (website sign-in: approve with "student": <login>, see Website.cs):
//   login  old MC password  鼓捣星球 uid / nickname / friend code       Block English role (instance nas-mc)
//   alice  apple123         a11ce0a11ce0a11c / 小艾 Alice / ALCE2345     Alice_01   25 min left, 12 points
//   bob    banana123        b0bb0bb0bb0bb0b0 / 阿博 Bob / BXBY6789       Bob_Builds  4 min left (locked), 3 points
//   carol  —                ca401ca401ca401c / 卡洛 Carol / CRLX3456     none: launcher-platform account only (设置方块英语角色)
//   dave   dragon123        — (no 鼓捣星球 identity)                     Dave_MC     15 min left, 0 points: old MC login only
//                                                                                   (临时用旧 MC 账号登录, 关联已有的旧角色)
// Entry needs 10 minutes left; 1 point buys 1 minute. Remembered sessions last 30 days, others 12 hours.
// alice and bob are friends with two messages in their thread; carol has invited alice.
//
// Control, for tests or a person (https://privovex.example/stand-in/..., JSON bodies, "student" = a login above):
//   GET  state                                                  students, sessions, relations, live tickets
//   POST reset                                                  back to the seeded state above
//   POST expire   {"student":"alice"} or {"token":"..."}        those sessions expire now
//   POST student  {"student":"alice","credits":5,"minutes":30,"online":true,"nickname":"…"}   sets points, minutes left, presence, 鼓捣星球 nickname
//   POST friend   {"from":"bob","to":"alice","action":"request|accept|decline|cancel|remove"}   acts as "from"
//   POST chat     {"from":"bob","to":"alice","body":"hello"}     "from" sends a message to a friend
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

static class Accounts
{
    internal const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    const int MinimumMinutes = 10;
    static readonly TimeSpan Remembered = TimeSpan.FromDays(30), Ordinary = TimeSpan.FromHours(12);
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    internal static readonly object Gate = new();

    internal sealed class Site
    {
        public string Login, Uid, Nickname, AvatarSeed, FriendCode;
        public DateTime Seen;
    }

    sealed class Student
    {
        public string Id, Login, Password;
        public Site Site;
        public List<Role> Roles = [];
        public long Credits;
        public int Seconds;
        public HashSet<string> Scored = [];
    }

    // Field names are GameRole's.
    sealed class Role
    {
        public string id { get; set; }
        public string game { get; set; } = "mc";
        public string instance { get; set; } = "nas-mc";
        public string name { get; set; }
        public string external_id { get; set; }
    }

    sealed class Session
    {
        public string Token, Provider;
        public bool Platform, Remembered;
        public Student Student;
        public Site Site;
        public DateTime Expires;
    }

    sealed class Relation
    {
        public string Id;
        public Site From, To;
        public bool Friends;
        public List<Message> Messages = [];
    }

    sealed record Message(long Id, Site From, string Body, double Created, string Nonce)
    {
        public bool Read;
    }

    sealed record Question(string Token, Student Student, Word Word, bool Spell, string Answer, DateTime Expires)
    {
        public bool Answered;
    }

    sealed record Setup(string Id, Site Site, bool Remember, string PlatformToken, DateTime Expires);

    sealed record Word(string Text, string Meaning, string Example);

    static readonly Word[] Words =
    [
        new("apple", "苹果", "I eat an apple every morning."), new("book", "书", "This book is about the sea."),
        new("water", "水", "Please give me some water."), new("friend", "朋友", "She is my best friend."),
        new("school", "学校", "Our school has a big library."), new("teacher", "老师", "The teacher reads a story."),
        new("green", "绿色的", "The leaves are green in spring."), new("happy", "快乐的", "We are happy to see you."),
        new("river", "河流", "The river runs past the village."), new("window", "窗户", "Open the window, please."),
        new("bread", "面包", "He buys bread after school."), new("music", "音乐", "I listen to music at night."),
    ];

    static readonly List<Site> Sites = [];
    static readonly List<Student> Students = [];
    static readonly Dictionary<string, Session> Sessions = [];
    static readonly List<Relation> Relations = [];
    static readonly Dictionary<string, Question> Questions = [];
    static readonly Dictionary<string, Setup> Setups = [];
    static readonly HashSet<string> UsedGrants = [];
    static readonly List<(DateTime At, string Role)> Tickets = [];
    static int nextStudent = 1000, nextRole = 100;
    static long nextMessage;

    static Accounts() { Seed(); }

    // The seeded state above; POST /stand-in/reset puts it back.
    static void Seed()
    {
        Sites.Clear(); Students.Clear(); Sessions.Clear(); Relations.Clear(); Questions.Clear(); Setups.Clear(); Tickets.Clear();
        Site alice = NewSite("alice", "a11ce0a11ce0a11c", "小艾 Alice", "alice01", "ALCE2345");
        Site bob = NewSite("bob", "b0bb0bb0bb0bb0b0", "阿博 Bob", "bob02", "BXBY6789");
        Site carol = NewSite("carol", "ca401ca401ca401c", "卡洛 Carol", "carol03", "CRLX3456");
        NewStudent("alice", "apple123", alice, "Alice_01", 12, 25);
        NewStudent("bob", "banana123", bob, "Bob_Builds", 3, 4);
        NewStudent("dave", "dragon123", null, "Dave_MC", 0, 15);
        var thread = new Relation { Id = Hex(12), From = alice, To = bob, Friends = true };
        double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        thread.Messages.Add(new Message(++nextMessage, bob, "今晚一起搭房子吗？", now - 600, null) { Read = true });
        thread.Messages.Add(new Message(++nextMessage, bob, "我在河边等你。", now - 60, null));
        Relations.Add(thread);
        Relations.Add(new Relation { Id = Hex(12), From = carol, To = alice });
    }

    public static void Map(WebApplication app)
    {
        foreach (bool game in new[] { true, false })
        {
            var api = app.MapGroup(game ? "/mc-access/api" : "/api").RequireHost("privovex.example");
            api.MapGet("/platform/status", () => { lock (Gate) return Status(game); });
            api.MapPost("/auth/website", Open((body, context) => WebsiteSession(body, game, Bearer(context))));
            api.MapPost("/auth/resume", Signed(game, (session, _, _) =>
            {
                session.Expires = DateTime.UtcNow + (session.Remembered ? Remembered : Ordinary);
                return Ok(SessionView(session));
            }));
            api.MapPost("/auth/logout", Signed(game, (session, _, _) =>
            {
                Sessions.Remove(session.Token);
                return Ok(new { });
            }));
            // With a platform token the game service answers the linked game account.
            api.MapGet("/me", Signed(game, (session, _, _) => game && session.Platform
                ? WithStudent(session, student => Ok(StudentView(student))) : Ok(AccountView(session))));
            api.MapGet("/friends", Signed(game, (session, _, _) => Social(session, Board)));
            api.MapPost("/friends/{verb}", Signed(game, (session, body, context) =>
                Social(session, me => ChangeFriend(me, (string)context.Request.RouteValues["verb"], Text(body, "account")))));
            api.MapGet("/friends/chat/{thread}", Signed(game, (session, _, context) => Chat(session, context, (me, thread) =>
            {
                long.TryParse(context.Request.Query["after"], out long after);
                var rows = thread.Messages.Where(message => message.Id > after).OrderBy(message => message.Id).ToList();
                return Ok(new
                {
                    items = rows.Take(50).Select(message => new
                    {
                        id = message.Id, incoming = message.From != me, body = message.Body, created = message.Created, read = message.Read
                    }),
                    more = rows.Count > 50
                });
            })));
            api.MapPost("/friends/chat/{thread}/read", Signed(game, (session, body, context) => Chat(session, context, (me, thread) =>
            {
                var ids = body.TryGetProperty("ids", out var list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().Where(id => id.ValueKind == JsonValueKind.Number).Select(id => id.GetInt64()).ToHashSet() : [];
                int changed = 0;
                foreach (var message in thread.Messages.Where(message => ids.Contains(message.Id) && message.From != me && !message.Read))
                {
                    message.Read = true;
                    changed++;
                }
                return Ok(new { changed });
            })));
            api.MapPost("/friends/chat/{thread}/messages", Signed(game, (session, body, context) =>
                Chat(session, context, (me, thread) => SendChat(me, thread, Text(body, "body"), Text(body, "nonce")))));
            api.MapPost("/auth/login", Open((body, _) => game ? Login(body)
                : Error(404, "legacy_login_unavailable", "请在网页上用鼓捣星球账号登录。")));
            if (!game) continue;
            api.MapPost("/auth/first-role", Open((body, context) => FirstRole(body, Bearer(context))));
            api.MapGet("/accounts/{id}", Signed(game, (session, _, context) => WithStudent(session, student =>
                student.Id == (string)context.Request.RouteValues["id"] ? Ok(StudentView(student))
                    : Error(403, "account_mismatch", "账号不一致，请重新登录。"))));
            api.MapGet("/launcher/state", Signed(game, (session, _, _) => WithStudent(session, student => Ok(new
            {
                remaining_seconds = student.Seconds,
                quiz_types = new[] { "choice", "spell" },
                level = "A1",
                entry = Entry(student),
                credits = Wallet(student),
                correct_credits = 1,
                wrong_credits = 1,
                credit_minutes = 1
            }))));
            api.MapPost("/launcher/exchange", Signed(game, (session, body, _) => WithStudent(session, student =>
            {
                long minutes = Number(body, "minutes") ?? 0;
                if (minutes < 1 || minutes > 240) return Error(400, "bad_minutes", "兑换的分钟数不对。");
                if (minutes > student.Credits) return Error(409, "credits_short", "可用积分不够，先答题攒积分。");
                student.Credits -= minutes;
                student.Seconds += (int)minutes * 60;
                return Ok(new { minutes, remaining_seconds = student.Seconds, entry = Entry(student) });
            })));
            api.MapPost("/tunnel/ticket", Signed(game, (session, body, _) => WithStudent(session, student =>
            {
                var role = student.Roles.FirstOrDefault(role => role.id == Text(body, "role_id"));
                if (role == null) return Error(403, "role_not_owned", "当前角色不属于此登录账号。");
                if (student.Seconds < MinimumMinutes * 60)
                    return Error(403, "entry_locked", "今日剩余时间不够进游戏，先答题攒积分，再用积分换时间。");
                Tickets.Add((DateTime.UtcNow, role.id));
                return Ok(new { ticket = Token(), expires_in = 60, role });
            })));
            api.MapPost("/study/entry", Signed(game, (session, _, context) => WithStudent(session, _ => Ok(new
            {
                url = "https://" + context.Request.Host.Host + ":8160/#mc-login?ticket=" + Token(),
                expires_in = 60,
                destination = "home"
            }))));
            api.MapPost("/quiz/next", Signed(game, (session, _, _) => WithStudent(session, NextQuestion)));
            api.MapPost("/quiz/answer", Signed(game, (session, body, _) =>
                WithStudent(session, student => Answer(student, Text(body, "token"), Text(body, "answer")))));
            api.MapPost("/quiz/audio", Signed(game, (session, body, _) => WithStudent(session, _ =>
            {
                string text = Text(body, "text"), lang = Text(body, "lang");
                if (string.IsNullOrWhiteSpace(text) || text.Length > 80 || lang is not ("en" or "zh"))
                    return Error(400, "bad_audio", "没有这段录音。");
                return Results.Bytes(SilentMp3(8 + 3 * text.Length), "audio/mpeg");
            })));
        }

        var control = app.MapGroup("/stand-in").RequireHost("privovex.example");
        control.MapGet("/state", () => { lock (Gate) return Ok(State()); });
        control.MapPost("/reset", () => { lock (Gate) { Seed(); return Ok(new { reset = true }); } });
        control.MapPost("/expire", Open((body, _) =>
        {
            string token = Text(body, "token"), name = Text(body, "student");
            Site site = SiteNamed(name);
            Student student = StudentNamed(name);
            var ended = Sessions.Values.Where(session => session.Expires > DateTime.UtcNow && (session.Token == token
                || name != null && (session.Platform ? session.Site == site : session.Student == student))).ToList();
            foreach (var session in ended) session.Expires = DateTime.UtcNow;
            return Ok(new { expired = ended.Count });
        }));
        control.MapPost("/student", Open((body, _) =>
        {
            string name = Text(body, "student");
            Student student = StudentNamed(name);
            Site site = SiteNamed(name) ?? student?.Site;
            if (student == null && site == null) return Error(404, "no_student", "no such student");
            if (body.TryGetProperty("online", out var online) && site != null)
                site.Seen = online.ValueKind == JsonValueKind.True ? DateTime.MaxValue : DateTime.MinValue;
            if (site != null) site.Nickname = Text(body, "nickname") ?? site.Nickname;
            if (student != null)
            {
                student.Credits = Number(body, "credits") ?? student.Credits;
                student.Seconds = (int?)(Number(body, "minutes") * 60) ?? student.Seconds;
            }
            return Ok(State());
        }));
        control.MapPost("/friend", Open((body, _) =>
        {
            Site from = SiteNamed(Text(body, "from")), to = SiteNamed(Text(body, "to"));
            if (from == null || to == null) return Error(404, "no_student", "from and to must be students with a 鼓捣星球 identity");
            from.Seen = DateTime.UtcNow;
            var relation = Between(from, to);
            string action = Text(body, "action");
            return ChangeFriend(from, action, action == "request" ? to.FriendCode : relation == null ? to.Uid : "relation/" + relation.Id);
        }));
        control.MapPost("/chat", Open((body, _) =>
        {
            Site from = SiteNamed(Text(body, "from")), to = SiteNamed(Text(body, "to"));
            var relation = from == null || to == null ? null : Between(from, to);
            if (relation == null || !relation.Friends) return Error(409, "not_friends", "from and to are not friends");
            from.Seen = DateTime.UtcNow;
            return SendChat(from, relation, Text(body, "body"), Nonce());
        }));
    }

    // The website part looks students up by their 鼓捣星球 login.
    internal static Site SiteNamed(string login) => Sites.FirstOrDefault(site => string.Equals(site.Login, login, StringComparison.OrdinalIgnoreCase));

    static Student StudentNamed(string login) =>
        Students.FirstOrDefault(student => string.Equals(student.Login, login, StringComparison.OrdinalIgnoreCase)) ?? Linked(SiteNamed(login));

    static Student Linked(Site site) => site == null ? null : Students.FirstOrDefault(student => student.Site == site);
    static Student StudentOf(Session session) => session.Platform ? Linked(session.Site) : session.Student;
    static Site SiteOf(Session session) => session.Platform ? session.Site : session.Student.Site;

    static Site NewSite(string login, string uid, string nickname, string seed, string code)
    {
        var site = new Site { Login = login, Uid = uid, Nickname = nickname, AvatarSeed = seed, FriendCode = code };
        Sites.Add(site);
        return site;
    }

    static Student NewStudent(string login, string password, Site site, string roleName, long credits, int minutes)
    {
        var student = new Student { Id = "s" + ++nextStudent, Login = login, Password = password, Site = site, Credits = credits, Seconds = minutes * 60 };
        student.Roles.Add(new Role { id = "r" + ++nextRole, name = roleName, external_id = Hex(16) });
        Students.Add(student);
        return student;
    }

    static bool NameTaken(string name) => Students.Any(student => string.Equals(student.Login, name, StringComparison.OrdinalIgnoreCase)
        || student.Roles.Any(role => string.Equals(role.name, name, StringComparison.OrdinalIgnoreCase)));

    // "游戏名会自动生成": the ASCII letters of the nickname plus a number.
    static string AutoRoleName(string nickname)
    {
        string stem = string.Concat(nickname.Where(char.IsAsciiLetterOrDigit).Take(10));
        if (stem.Length == 0) stem = "Player";
        for (int number = 1; ; number++)
            if (!NameTaken(stem + "_" + number)) return stem + "_" + number;
    }

    static Session NewSession(bool platform, Student student, Site site, string provider, bool remember)
    {
        var session = new Session
        {
            Token = (platform ? "pvx_" : "") + Token(), Platform = platform, Student = student, Site = site,
            Provider = provider, Remembered = remember, Expires = DateTime.UtcNow + (remember ? Remembered : Ordinary)
        };
        Sessions[session.Token] = session;
        return session;
    }

    static Session Find(HttpContext context, bool game)
    {
        string token = Bearer(context);
        if (token == null || !Sessions.TryGetValue(token, out var session) || session.Expires <= DateTime.UtcNow
            || !game && !session.Platform) return null;
        var site = SiteOf(session);
        if (site != null && site.Seen < DateTime.UtcNow) site.Seen = DateTime.UtcNow;
        return session;
    }

    static string Bearer(HttpContext context)
    {
        string header = context.Request.Headers.Authorization;
        return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }

    static IResult Login(JsonElement body)
    {
        string login = Text(body, "login"), password = Text(body, "password") ?? "";
        var student = Students.FirstOrDefault(student => string.Equals(student.Login, login, StringComparison.OrdinalIgnoreCase));
        if (student == null) return Error(403, "bad_password", "账号或密码不对。");
        if (student.Password == null || student.Password != password) return Error(403, "bad_password", "账号或密码不对。");
        return Ok(SessionView(NewSession(false, student, null, null, Flag(body, "remember"))));
    }

    // Exchanges a grant the website part signed for a session.
    static IResult WebsiteSession(JsonElement body, bool game, string platformToken)
    {
        var grant = body.TryGetProperty("grant", out var value) ? value : default;
        var data = grant.ValueKind == JsonValueKind.Object && grant.TryGetProperty("data", out var fields) ? fields : default;
        string action = Text(body, "action"), verifier = Text(body, "verifier") ?? "";
        var site = SiteByUid(Text(data, "uid"));
        if (!Website.Verify(data, Text(grant, "signature"))
            || Text(data, "audience") != (game ? "privovex-mc-launcher" : "privovex-launcher")
            || Text(data, "action") != action || (game ? action is not ("login" or "link" or "enroll" or "enter") : action != "platform")
            || Text(data, "challenge") != Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            || (Number(data, "expires") ?? 0) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            || action == "enroll" && Text(data, "role_name") != Text(body, "role_name")
            || site == null || !UsedGrants.Add(Text(data, "jti")))
            return Error(403, "grant_invalid", "网页登录确认无效，请重新登录。");
        bool remember = Flag(body, "remember");
        if (!game) return Ok(SessionView(NewSession(true, null, site, "privovex", remember)));
        if (platformToken != null)
        {
            if (!Sessions.TryGetValue(platformToken, out var platform) || !platform.Platform || platform.Expires <= DateTime.UtcNow)
                return Error(401, "session_expired", "登录已过期，请重新登录。");
            if (platform.Site != site) return Error(403, "site_mismatch", "请在网页使用当前启动器登录的账号。");
        }
        var student = Linked(site);
        switch (action)
        {
            case "login":
                if (student == null) return Error(409, "site_not_linked", "这个鼓捣星球账号还没有角色。");
                break;
            case "enter":
                if (student != null) break;
                var setup = new Setup(Hex(16), site, remember, platformToken, DateTime.UtcNow.AddMinutes(10));
                Setups[setup.Id] = setup;
                return Ok(new
                {
                    token = (string)null, expires_in = 600, expires_utc = setup.Expires.Ticks, remembered = remember,
                    account = (object)null, provider = "privovex", role_setup = setup.Id, site_profile = Profile(site)
                });
            case "enroll":
                string name = Text(body, "role_name");
                if (student != null) return Error(409, "site_linked", "这个鼓捣星球账号已经有角色，请选「使用已有角色」。");
                if (NameTaken(name)) return Error(409, "role_name_taken", "这个角色名已被使用，请换一个。");
                student = NewStudent(name, null, site, name, 0, 15);
                break;
            case "link":
                var old = Students.FirstOrDefault(candidate => string.Equals(candidate.Login, Text(body, "mc_login"), StringComparison.OrdinalIgnoreCase));
                if (old == null || old.Password == null || old.Password != Text(body, "mc_password"))
                    return Error(403, "bad_password", "原 MC 账号或密码不对。");
                if (old.Site != null && old.Site != site) return Error(409, "mc_linked", "这个原 MC 账号已关联其他鼓捣星球账号。");
                if (student != null && student != old) return Error(409, "site_linked", "这个鼓捣星球账号已经有角色，请选「使用已有角色」。");
                old.Site = site;
                student = old;
                break;
        }
        return Ok(SessionView(NewSession(false, student, site, "privovex", remember)));
    }

    // Creates the first role of a website sign-in that had none; its name comes from the nickname.
    static IResult FirstRole(JsonElement body, string platformToken)
    {
        if (!Setups.Remove(Text(body, "role_setup") ?? "", out var setup) || setup.Expires <= DateTime.UtcNow
            || setup.PlatformToken != platformToken)
            return Error(410, "role_setup_expired", "登录已过期，请重新登录。");
        var student = Linked(setup.Site);
        if (student == null)
        {
            string name = AutoRoleName(setup.Site.Nickname);
            student = NewStudent(name, null, setup.Site, name, 0, 15);
        }
        return Ok(SessionView(NewSession(false, student, setup.Site, "privovex", setup.Remember)));
    }

    static object SessionView(Session session) => new
    {
        token = session.Token,
        expires_in = (int)Math.Max(0, (session.Expires - DateTime.UtcNow).TotalSeconds),
        expires_utc = session.Expires.Ticks,
        remembered = session.Remembered,
        account = AccountView(session),
        provider = session.Provider,
        role_setup = (string)null,
        site_profile = Profile(SiteOf(session))
    };

    // A platform account is the 鼓捣星球 identity with the roles and points of its linked game account.
    static object AccountView(Session session)
    {
        if (!session.Platform) return StudentView(session.Student);
        var linked = Linked(session.Site);
        return new
        {
            id = session.Site.Uid, login = session.Site.Login, display = session.Site.Nickname,
            roles = linked?.Roles ?? [], credits = linked == null ? null : Wallet(linked), site_profile = Profile(session.Site)
        };
    }

    static object StudentView(Student student) => new
    {
        id = student.Id, login = student.Login, display = student.Site?.Nickname ?? student.Login,
        roles = student.Roles, credits = Wallet(student), site_profile = Profile(student.Site)
    };

    static object Profile(Site site) => site == null ? null : new { name = site.Nickname, avatar_rgb = Avatar(site.AvatarSeed) };
    static object Wallet(Student student) => new { balance = student.Credits, reserved = 0, available = student.Credits };
    static object Entry(Student student) => new { minimum_minutes = MinimumMinutes, locked = student.Seconds < MinimumMinutes * 60 };

    static IResult WithStudent(Session session, Func<Student, IResult> handle)
    {
        var student = StudentOf(session);
        return student == null ? Error(403, "role_missing", "还没有方块英语角色，请先设置角色。") : handle(student);
    }

    static IResult Social(Session session, Func<Site, IResult> handle)
    {
        var site = SiteOf(session);
        return site == null ? Error(403, "friend_service_unavailable", "好友服务暂未开放。") : handle(site);
    }

    static IResult Chat(Session session, HttpContext context, Func<Site, Relation, IResult> handle) => Social(session, me =>
    {
        string id = (string)context.Request.RouteValues["thread"];
        var thread = Relations.FirstOrDefault(relation => relation.Id == id && relation.Friends && (relation.From == me || relation.To == me));
        return thread == null ? Error(409, "friend_state_changed", "好友状态有变化，请核对列表。") : handle(me, thread);
    });

    static Relation Between(Site one, Site other) =>
        Relations.FirstOrDefault(relation => relation.From == one && relation.To == other || relation.From == other && relation.To == one);

    static string StateFor(Site me, Relation relation) =>
        relation == null ? "none" : relation.Friends ? "friend" : relation.From == me ? "outgoing" : "incoming";

    static IResult Board(Site me)
    {
        var contacts = Relations.Where(relation => relation.From == me || relation.To == me).Select(relation =>
        {
            var other = relation.From == me ? relation.To : relation.From;
            return new
            {
                account = other.Uid,
                state = StateFor(me, relation),
                unread = relation.Messages.Count(message => message.From == other && !message.Read),
                thread = relation.Friends ? relation.Id : null,
                relation = relation.Id,
                site_name = other.Nickname,
                online = relation.Friends ? DateTime.UtcNow - other.Seen < TimeSpan.FromSeconds(30) : (bool?)null,
                site_profile = Profile(other)
            };
        }).ToList();
        return Ok(new { contacts, unread = contacts.Sum(contact => contact.unread), my_friend_code = me.FriendCode });
    }

    static IResult ChangeFriend(Site me, string verb, string account)
    {
        account = account?.Trim() ?? "";
        if (verb is "find" or "request")
        {
            var other = Sites.FirstOrDefault(site => string.Equals(site.FriendCode, account, StringComparison.OrdinalIgnoreCase))
                ?? (verb == "find" ? Sites.FirstOrDefault(site => string.Equals(site.Nickname, account, StringComparison.OrdinalIgnoreCase)) : null);
            if (other == null) return Error(404, "friend_not_found", "没有找到这位同学，请核对昵称或好友码。");
            if (other == me) return Error(409, "friend_self", "这是你自己的账号。");
            var existing = Between(me, other);
            if (verb == "find") return Ok(new { state = StateFor(me, existing), match = new { name = other.Nickname, code = other.FriendCode } });
            if (existing != null) return Ok(new { state = StateFor(me, existing) });
            if (Relations.Count(relation => relation.From == me || relation.To == me) >= 64
                || Relations.Count(relation => relation.From == other || relation.To == other) >= 64)
                return Error(409, "friend_limit", "好友名单已满。");
            Relations.Add(new Relation { Id = Hex(12), From = me, To = other });
            return Ok(new { state = "outgoing" });
        }
        var target = account.StartsWith("relation/", StringComparison.Ordinal)
            ? Relations.FirstOrDefault(relation => relation.Id == account["relation/".Length..] && (relation.From == me || relation.To == me))
            : Relations.FirstOrDefault(relation => relation.From == me && relation.To.Uid == account || relation.To == me && relation.From.Uid == account);
        bool allowed = target != null && verb switch
        {
            "accept" or "decline" => !target.Friends && target.To == me,
            "cancel" => !target.Friends && target.From == me,
            "remove" => target.Friends,
            _ => false
        };
        if (!allowed) return Error(409, "friend_state_changed", "好友状态有变化，请核对列表。");
        if (verb == "accept") target.Friends = true;
        else Relations.Remove(target);
        return Ok(new { state = verb == "accept" ? "friend" : "none" });
    }

    // The nonce starts with the sender's clock in hex seconds: a retry with it returns the first message, an old one is refused.
    static IResult SendChat(Site me, Relation thread, string body, string nonce)
    {
        body = body?.Trim() ?? "";
        if (body.Length == 0 || body.Length > 500) return Error(400, "bad_message", "消息不能为空，最多 500 字。");
        if (nonce == null || nonce.Length != 32 || !nonce.All(Uri.IsHexDigit) || nonce != nonce.ToLowerInvariant())
            return Error(400, "bad_nonce", "消息没有发出，请重试。");
        var sent = thread.Messages.FirstOrDefault(message => message.From == me && message.Nonce == nonce);
        if (sent != null) return Ok(new { id = sent.Id });
        long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Convert.ToInt64(nonce[..12], 16);
        if (age > 600 || age < -300) return Error(409, "friend_chat_retry_expired", "这条消息等太久没发出，请重新发送。");
        var message = new Message(++nextMessage, me, body, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, nonce);
        thread.Messages.Add(message);
        return Ok(new { id = message.Id });
    }

    static string Nonce() => DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString("x12") + Hex(10);

    static IResult NextQuestion(Student student)
    {
        foreach (var old in Questions.Values.Where(question => question.Expires <= DateTime.UtcNow).ToList()) Questions.Remove(old.Token);
        var word = Words[RandomNumberGenerator.GetInt32(Words.Length)];
        string token = Hex(16);
        if (RandomNumberGenerator.GetInt32(2) == 0)
        {
            Questions[token] = new Question(token, student, word, true, word.Text, DateTime.UtcNow.AddMinutes(10));
            return Ok(new
            {
                token, type = "spell", prompt = word.Meaning,
                hint = word.Text[0] + new string('_', word.Text.Length - 1) + "（" + word.Text.Length + " 个字母）",
                choices = (object)null
            });
        }
        var meanings = Words.Where(other => other != word).OrderBy(_ => RandomNumberGenerator.GetInt32(1000)).Take(3)
            .Append(word).OrderBy(_ => RandomNumberGenerator.GetInt32(1000)).ToList();
        var choices = meanings.Select((other, index) => new { id = ((char)('A' + index)).ToString(), text = other.Meaning }).ToList();
        Questions[token] = new Question(token, student, word, false, choices[meanings.IndexOf(word)].id, DateTime.UtcNow.AddMinutes(10));
        return Ok(new { token, type = "choice", prompt = "「" + word.Text + "」的中文意思是哪一个？", hint = "", choices });
    }

    // The first answer to a word each day scores: +1 point when right, -1 (not below zero) when wrong.
    static IResult Answer(Student student, string token, string answer)
    {
        if (token == null || !Questions.TryGetValue(token, out var question) || question.Student != student || question.Expires <= DateTime.UtcNow)
            return Error(410, "question_expired", "这道题已过期，换一题吧。");
        if (question.Answered) return Error(409, "question_answered", "这道题已答过。");
        question.Answered = true;
        bool correct = question.Spell
            ? string.Equals(answer?.Trim(), question.Answer, StringComparison.OrdinalIgnoreCase) : answer == question.Answer;
        bool awarded = student.Scored.Add(DateTime.UtcNow.ToString("yyyy-MM-dd") + "/" + question.Word.Text);
        if (awarded) student.Credits = Math.Max(0, student.Credits + (correct ? 1 : -1));
        return Ok(new
        {
            correct, word = question.Word.Text, meaning = question.Word.Meaning, example = question.Word.Example,
            awarded, seconds = student.Seconds, credits = student.Credits, entry = Entry(student)
        });
    }

    static IResult Status(bool game)
    {
        var now = DateTime.UtcNow;
        int players = game
            ? Tickets.Where(ticket => now - ticket.At < TimeSpan.FromMinutes(10)).Select(ticket => ticket.Role).Distinct().Count()
            : Sessions.Values.Where(session => session.Platform && session.Expires > now).Select(session => session.Site).Distinct().Count();
        return Ok(new { Online = true, Version = "26.3", Players = players, MaxPlayers = 60, Protocol = 777, Error = (string)null });
    }

    static object State() => new
    {
        students = Students.Select(student => new
        {
            student.Login, student.Password, student.Id, site = student.Site?.Login, roles = student.Roles.Select(role => role.name + " (" + role.id + ")"),
            student.Credits, minutes = student.Seconds / 60.0
        }),
        sites = Sites.Select(site => new
        {
            site.Login, site.Uid, site.Nickname, site.FriendCode, online = DateTime.UtcNow - site.Seen < TimeSpan.FromSeconds(30),
            account = Linked(site)?.Login
        }),
        sessions = Sessions.Values.Select(session => new
        {
            session.Token, kind = session.Platform ? "platform" : session.Provider == "privovex" ? "website" : "old MC login",
            student = session.Platform ? session.Site.Login : session.Student.Login, session.Remembered,
            expires = session.Expires.ToString("u"), expired = session.Expires <= DateTime.UtcNow
        }),
        relations = Relations.Select(relation => new
        {
            relation.Id, from = relation.From.Login, to = relation.To.Login, state = relation.Friends ? "friend" : "invited",
            messages = relation.Messages.Select(message => message.From.Login + ": " + message.Body + (message.Read ? "" : " (unread)"))
        }),
        live_tickets = Tickets.Count(ticket => DateTime.UtcNow - ticket.At < TimeSpan.FromMinutes(10))
    };

    static Site SiteByUid(string uid) => uid == null ? null : Sites.FirstOrDefault(site => site.Uid == uid);

    // A 10×10 RGB picture (600 hex digits, SiteProfile.avatar_rgb) drawn from the seed, mirrored like an identicon.
    static string Avatar(string seed)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        var pixels = new StringBuilder(600);
        for (int y = 0; y < 10; y++)
            for (int x = 0; x < 10; x++)
            {
                int column = Math.Min(x, 9 - x), bit = y * 5 + column;
                bool ink = (hash[4 + bit / 8] >> (bit % 8) & 1) == 1;
                pixels.Append(ink ? Convert.ToHexStringLower(hash, 0, 3) : "f4f1ea");
            }
        return pixels.ToString();
    }

    // Silent MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz, mono): a playable MP3 in place of the recording.
    static byte[] SilentMp3(int frames)
    {
        var mp3 = new byte[frames * 417];
        for (int offset = 0; offset < mp3.Length; offset += 417)
        {
            mp3[offset] = 0xFF; mp3[offset + 1] = 0xFB; mp3[offset + 2] = 0x90; mp3[offset + 3] = 0xC4;
        }
        return mp3;
    }

    static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    internal static IResult Ok(object value) => Results.Json(value, Json);
    internal static IResult Error(int status, string code, string message) => Results.Json(new { error = code, message }, Json, statusCode: status);

    internal static async Task<JsonElement> Body(HttpRequest request)
    {
        try { return await JsonSerializer.DeserializeAsync<JsonElement>(request.Body); }
        catch (JsonException) { return default; }
    }

    internal static string Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.String ? field.GetString() : null;

    internal static long? Number(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var field)
            && field.ValueKind == JsonValueKind.Number && field.TryGetInt64(out long number) ? number : null;

    internal static bool Flag(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.True;

    // Handlers run one at a time on the in-memory state.
    internal static Func<HttpContext, Task<IResult>> Open(Func<JsonElement, HttpContext, IResult> handle) => async context =>
    {
        var body = await Body(context.Request);
        lock (Gate) return handle(body, context);
    };

    static Func<HttpContext, Task<IResult>> Signed(bool game, Func<Session, JsonElement, HttpContext, IResult> handle) => async context =>
    {
        var body = await Body(context.Request);
        lock (Gate)
        {
            var session = Find(context, game);
            return session == null ? Error(401, "session_expired", "登录已过期，请重新登录。") : handle(session, body, context);
        }
    };
}
