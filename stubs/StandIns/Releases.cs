// Stands in for the signed release channel https://launcher.example/mc-access/ (release.json, game-install.json,
// the split first install's game-install-files.json, -sources.json and -contract.json; every .sig is base64
// RSA-SHA256 over the exact bytes, made with the private key in STANDIN_KEY), the game packages on
// https://media.launcher.example/private-install-pilot/games/<version>/<sha256>.zip (built here from
// Official's small vanilla files, a block-english jar and runtime/bin/javaw.exe = the game stand-in,
// STANDIN_GAME) and the launcher update on https://privovex.example/downloads/ (STANDIN_LAUNCHER offered as 1.4.31).
// Control, for tests or a person, on https://launcher.example/stand-in/ (POST):
//   cut-package {"bytes":N}  the next package download stops after N bytes (a resumed download continues it);
//   tamper-release-sig       the next release.sig is served with one bit flipped;
//   publish                  publishes the next game version (1.0.0 -> 1.0.1 -> ...); replies with it.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// Each publish builds a complete set of manifests and signatures for version 1.0.patch and swaps
/// the volatile channel dictionary in one assignment, so a request that copies the dictionary first
/// reads one consistent release. Publishing runs under a lock that also guards the patch counter,
/// and it stores each package under "version/sha256.zip" for the media route. The cut and tamper
/// controls set one-shot values that the next matching request takes and resets with
/// Interlocked.Exchange. The sources plan carries no .sig of its own; its SHA-256 appears in both
/// the signed contract and the signed layout, with sequence patch + 1.
/// </summary>
static class Releases
{
    const string LauncherVersion = "1.4.31";
    const string BlockEnglishJar = "game/libraries/ralrivo/block-english/1.0/block-english-1.0.jar";
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
    static readonly RSA Key = LoadKey();
    static readonly byte[] Launcher = File.ReadAllBytes(Environment.GetEnvironmentVariable("STANDIN_LAUNCHER") ?? throw new InvalidOperationException("STANDIN_LAUNCHER is not set."));
    static readonly ConcurrentDictionary<string, byte[]> Packages = new();
    static readonly byte[] LauncherManifest = JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = 1,
        product = "privovex-launcher",
        launcher = new { version = LauncherVersion, url = "downloads/PrivovexLauncher.exe", sha256 = Sha256(Launcher), size = Launcher.LongLength },
    }, Json);
    static readonly byte[] LauncherSignature = Signature(LauncherManifest);
    static volatile Dictionary<string, byte[]> channel = Publish(0);
    static int patch;
    static long cutAfter = -1;
    static int tamper;

    public static void Map(WebApplication app)
    {
        app.MapGet("/mc-access/{name}", (string name) =>
        {
            var files = channel;
            if (!files.TryGetValue(name, out var bytes)) return Results.NotFound();
            if (name == "release.sig" && Interlocked.Exchange(ref tamper, 0) == 1)
            {
                var signature = Convert.FromBase64String(Encoding.ASCII.GetString(bytes));
                signature[^1] ^= 1;
                bytes = Encoding.ASCII.GetBytes(Convert.ToBase64String(signature));
            }
            return Results.Bytes(bytes, name.EndsWith(".json") ? "application/json" : "text/plain");
        }).RequireHost("launcher.example");
        app.MapGet("/mc-access/downloads/RalriVoLauncher.exe", () => Results.Bytes(Launcher, "application/octet-stream", enableRangeProcessing: true)).RequireHost("launcher.example");
        app.MapGet("/private-install-pilot/games/{version}/{name}", async (HttpContext context, string version, string name) =>
        {
            if (!Packages.TryGetValue(version + "/" + name, out var package)) return Results.NotFound();
            var cut = Interlocked.Exchange(ref cutAfter, -1);
            if (cut < 0) return Results.Bytes(package, "application/zip", enableRangeProcessing: true);
            // Announce the whole (remaining) length, send the first bytes and, once the client has read them, drop the connection.
            var from = context.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault()?.From ?? 0;
            context.Response.StatusCode = from > 0 ? 206 : 200;
            context.Response.ContentLength = package.Length - from;
            if (from > 0) context.Response.Headers.ContentRange = $"bytes {from}-{package.Length - 1}/{package.Length}";
            await context.Response.Body.WriteAsync(package.AsMemory((int)from, (int)Math.Min(cut, package.Length - from)));
            await context.Response.Body.FlushAsync();
            await Task.Delay(1000);
            context.Abort();
            return Results.Empty;
        }).RequireHost("media.launcher.example");
        var downloads = app.MapGroup("/downloads").RequireHost("privovex.example");
        downloads.MapGet("/launcher-release.json", () => Results.Bytes(LauncherManifest, "application/json"));
        downloads.MapGet("/launcher-release.sig", () => Results.Bytes(LauncherSignature, "text/plain"));
        downloads.MapGet("/PrivovexLauncher.exe", () => Results.Bytes(Launcher, "application/octet-stream", enableRangeProcessing: true));
        var control = app.MapGroup("/stand-in").RequireHost("launcher.example");
        control.MapPost("/cut-package", async (HttpRequest request) =>
        {
            var bytes = (await JsonSerializer.DeserializeAsync<JsonElement>(request.Body)).GetProperty("bytes").GetInt64();
            Interlocked.Exchange(ref cutAfter, bytes);
            return Results.Text("the next package download stops after " + bytes + " bytes\n");
        });
        control.MapPost("/tamper-release-sig", () =>
        {
            Interlocked.Exchange(ref tamper, 1);
            return Results.Text("the next release.sig is tampered\n");
        });
        control.MapPost("/publish", () =>
        {
            string version;
            lock (Packages) { channel = Publish(++patch); version = "1.0." + patch; }
            return Results.Text(version + "\n");
        });
    }

    // Builds and signs every manifest of game version 1.0.<patch> and keeps its package.
    static Dictionary<string, byte[]> Publish(int patch)
    {
        var version = "1.0." + patch;
        var notes = "方块英语 " + version + "（本机替身发布）：游戏 26.3，协议 777。";
        (string Path, byte[] Bytes)[] vanilla = [.. Official.Files.Select(file => (file.Path, file.Bytes))];
        (string Path, byte[] Bytes)[] files = [.. vanilla, (BlockEnglishJar, Official.Jar("方块英语 (stand-in)", version)), ("runtime/bin/java.exe", Official.Game), ("runtime/bin/javaw.exe", Official.Game)];
        var package = Official.Zip(files, CompressionLevel.Optimal);
        var packageUrl = "games/" + version + "/" + Sha256(package) + ".zip";
        Packages[packageUrl["games/".Length..]] = package;
        var release = Serialize(new
        {
            schema = 1,
            version,
            gameVersion = "26.3",
            protocol = 777,
            account = new { enabled = true, apiUrl = "https://privovex.example/mc-access", certificateSha256 = "0b5905119d2541b9252da116fa5c6306e6982710fa221a42bab440b559adb0a7", gatewayHost = "mc.privovex.example", gatewayPort = 25567 },
            notes,
            serverGameplayVersion = version,
            launcher = new { version = LauncherVersion, url = "downloads/RalriVoLauncher.exe", sha256 = Sha256(Launcher), size = Launcher.LongLength },
        });
        var install = Serialize(new
        {
            schema = 1,
            version,
            gameVersion = "26.3",
            protocol = 777,
            notes,
            serverGameplayVersion = version,
            package = new { url = packageUrl, sha256 = Sha256(package), size = package.LongLength },
            files = Entries(files),
            launch = new
            {
                javaPath = "runtime/bin/javaw.exe",
                classpath = (string[])[.. files.Select(file => file.Path).Where(path => path.StartsWith("game/libraries/")), "game/versions/26.3/26.3.jar"],
                mainClass = "net.minecraft.client.main.Main",
                assetIndex = "34",
                jvmArgs = new[] { "-Djava.library.path=${natives}", "-Dminecraft.launcher.brand=${launcher_name}", "-Dminecraft.launcher.version=${launcher_version}", "-cp", "${classpath}" },
                gameArgs = new[] { "--username", "${username}", "--uuid", "${uuid}", "--version", "${version}", "--gameDir", "${gameDir}", "--assetsDir", "${assetsDir}", "--assetIndex", "34", "--accessToken", "0", "--quickPlayMultiplayer", "${server}" },
            },
        });
        var plan = Serialize(new
        {
            schema = 1,
            vanilla = Official.Files.Select(file => new { path = file.Path, url = file.Url, size = file.Bytes.LongLength, sha1 = Official.Sha1(file.Bytes) }),
            runtime = new { url = Official.TemurinUrl, size = Official.TemurinSize, sha256 = Official.TemurinSha256 },
        });
        var contract = Serialize(new { schema = 1, version, gameVersion = "26.3", protocol = 777, sequence = patch + 1, planSha256 = Sha256(plan) });
        var layout = Serialize(new { schema = 3, version, gameVersion = "26.3", protocol = 777, files = Entries(vanilla.Concat(Official.Runtime)), splitPlanSha256 = Sha256(plan), splitSequence = patch + 1 });
        return new()
        {
            ["release.json"] = release, ["release.sig"] = Signature(release),
            ["game-install.json"] = install, ["game-install.sig"] = Signature(install),
            ["game-install-files.json"] = layout, ["game-install-files.sig"] = Signature(layout),
            ["game-install-files-sources.json"] = plan,
            ["game-install-files-contract.json"] = contract, ["game-install-files-contract.sig"] = Signature(contract),
        };
    }

    static object Entries(IEnumerable<(string Path, byte[] Bytes)> files) => files.Select(file => new { path = file.Path, sha256 = Sha256(file.Bytes), size = file.Bytes.LongLength }).ToArray();
    static byte[] Serialize(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);
    static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    static byte[] Signature(byte[] bytes) => Encoding.ASCII.GetBytes(Convert.ToBase64String(Key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    static RSA LoadKey()
    {
        var key = RSA.Create();
        key.FromXmlString(File.ReadAllText(Environment.GetEnvironmentVariable("STANDIN_KEY") ?? throw new InvalidOperationException("STANDIN_KEY is not set.")));
        return key;
    }
}
