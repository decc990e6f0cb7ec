// Stands in for the official sources of the first install (src/FirstInstall/FirstInstall.cs): Mojang's piston-meta,
// piston-data, launcher.mojang.com (the client jar's backup), libraries.minecraft.net and
// resources.download.minecraft.net, which serve a small stand-in vanilla game at the sha1-addressed URLs that
// SourceFile.Mojang builds, and GitHub's Temurin 25 release: github.com answers with a 302 to
// release-assets.githubusercontent.com, which serves a zip of the pinned size laid out as the runtime
// (top folder, bin/java.exe and bin/javaw.exe = the game stand-in, lib/modules as filler). The pinned
// SHA-256 of the real Temurin zip can't be produced, so the launcher refuses that zip after downloading it.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

static class Official
{
    internal sealed record Vanilla(string Path, string Url, byte[] Bytes);
    internal const string TemurinUrl = "https://github.com/adoptium/temurin25-binaries/releases/download/jdk-25.0.5.1%2B2/OpenJDK25U-jre_x64_windows_hotspot_25.0.5.1_2.zip";
    internal const long TemurinSize = 58599439;
    internal const string TemurinSha256 = "3260a1b9899f30ac80d737daafc053042c525249f52d066101fbf81d78d73f25";
    const string TemurinAsset = "https://release-assets.githubusercontent.com/github-production-release-asset/stand-in/OpenJDK25U-jre_x64_windows_hotspot_25.0.5.1_2.zip";
    static readonly DateTimeOffset Stamp = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    internal static readonly byte[] Game = File.ReadAllBytes(Environment.GetEnvironmentVariable("STANDIN_GAME") ?? throw new InvalidOperationException("STANDIN_GAME is not set."));
    internal static readonly Vanilla[] Files = BuildVanilla();
    // The runtime/ files the Temurin zip holds, as the signed split layout lists them.
    internal static readonly (string Path, byte[] Bytes)[] Runtime = [("runtime/bin/java.exe", Game), ("runtime/bin/javaw.exe", Game), ("runtime/lib/modules", null)];
    static readonly byte[] Temurin = BuildTemurin();

    public static void Map(WebApplication app)
    {
        var served = Files.ToDictionary(file => file.Url, file => file.Bytes);
        var client = Files.Single(file => file.Path == "game/versions/26.3/26.3.jar");
        served.Add(client.Url.Replace("https://piston-data.mojang.com/", "https://launcher.mojang.com/"), client.Bytes);
        served.Add(TemurinAsset, Temurin);
        app.MapMethods("/{**path}", ["GET", "HEAD"], (HttpContext context) =>
        {
            var url = "https://" + context.Request.Host.Host + context.Request.Path.Value;
            // GitHub's own 302 leads to a signed asset address whose query parameters expire; this
            // stub always redirects to the one fixed TemurinAsset, with no query.
            if (url == Uri.UnescapeDataString(TemurinUrl)) return Results.Redirect(TemurinAsset);
            return served.TryGetValue(url, out var bytes) ? Results.Bytes(bytes, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        }).RequireHost("piston-meta.mojang.com", "piston-data.mojang.com", "launcher.mojang.com", "libraries.minecraft.net",
            "resources.download.minecraft.net", "github.com", "release-assets.githubusercontent.com");
    }

    internal static string Sha1(byte[] bytes) => Convert.ToHexStringLower(SHA1.HashData(bytes));
    internal static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);
    internal static byte[] Jar(string title, string version) =>
        Zip([("META-INF/MANIFEST.MF", Text("Manifest-Version: 1.0\r\nImplementation-Title: " + title + "\r\nImplementation-Version: " + version + "\r\n\r\n"))], CompressionLevel.Optimal);
    internal static byte[] Zip(IEnumerable<(string Name, byte[] Bytes)> entries, CompressionLevel level)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            foreach (var (name, bytes) in entries)
            {
                var entry = zip.CreateEntry(name, level);
                entry.LastWriteTime = Stamp;
                using var stream = entry.Open();
                stream.Write(bytes);
            }
        }
        return memory.ToArray();
    }

    // A few files in the places of the real client: its jar, version and asset index, one asset and two libraries.
    static Vanilla[] BuildVanilla()
    {
        var asset = Text("{\"block_english.stand_in\":\"方块英语\"}\n");
        var index = Text("{\"objects\":{\"minecraft/lang/stand_in.json\":{\"hash\":\"" + Sha1(asset) + "\",\"size\":" + asset.Length + "}}}\n");
        var client = Zip([("version.json", Text("{\"id\":\"26.3\",\"protocol_version\":777}\n")),
            ("META-INF/MANIFEST.MF", Text("Manifest-Version: 1.0\r\nMain-Class: net.minecraft.client.main.Main\r\n\r\n"))], CompressionLevel.Optimal);
        var libraries = new[] { ("com/mojang/brigadier/1.3.10/brigadier-1.3.10.jar", Jar("brigadier (stand-in)", "1.3.10")),
            ("org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3.jar", Jar("lwjgl (stand-in)", "3.3.3")) };
        var version = JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = "26.3",
            type = "release",
            mainClass = "net.minecraft.client.main.Main",
            assetIndex = new { id = "34", sha1 = Sha1(index), size = index.Length, url = "https://piston-meta.mojang.com/v1/packages/" + Sha1(index) + "/34.json" },
            downloads = new { client = new { sha1 = Sha1(client), size = client.Length, url = "https://piston-data.mojang.com/v1/objects/" + Sha1(client) + "/client.jar" } },
            libraries = libraries.Select(library => new { downloads = new { artifact = new { path = library.Item1, sha1 = Sha1(library.Item2), size = library.Item2.Length, url = "https://libraries.minecraft.net/" + library.Item1 } } }),
        });
        return [
            new("game/versions/26.3/26.3.jar", "https://piston-data.mojang.com/v1/objects/" + Sha1(client) + "/client.jar", client),
            new("game/versions/26.3/26.3.json", "https://piston-meta.mojang.com/v1/packages/" + Sha1(version) + "/26.3.json", version),
            new("game/assets/indexes/34.json", "https://piston-meta.mojang.com/v1/packages/" + Sha1(index) + "/34.json", index),
            new("game/assets/objects/" + Sha1(asset)[..2] + "/" + Sha1(asset), "https://resources.download.minecraft.net/" + Sha1(asset)[..2] + "/" + Sha1(asset), asset),
            .. libraries.Select(library => new Vanilla("game/libraries/" + library.Item1, "https://libraries.minecraft.net/" + library.Item1, library.Item2)),
        ];
    }

    // The zip is stored without compression; lib/modules is grown until the zip has exactly the pinned size.
    static byte[] BuildTemurin()
    {
        var filler = 0L;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            Runtime[2].Bytes = new byte[filler];
            var zip = Zip(Runtime.Select(file => ("jdk-25.0.5.1+2-jre/" + file.Path["runtime/".Length..], file.Bytes)), CompressionLevel.NoCompression);
            if (zip.Length == TemurinSize) return zip;
            filler += TemurinSize - zip.Length;
        }
        throw new InvalidOperationException("The Temurin stand-in zip could not be sized.");
    }
}
