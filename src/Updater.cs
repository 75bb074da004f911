/*
 * Checks a flat latest.yml release feed for a newer version, then downloads, verifies and launches
 * the installer it names. CheckAsync fetches the feed from FeedUrl. Parse pulls out the version,
 * file name, sha512 and size, and IsNewer compares that version with the running assembly's.
 * DownloadAndStartAsync takes the resulting Release and streams the file into a temp folder while
 * reporting progress. It then checks the Base64 SHA-512 against the feed value, deleting the file
 * on a mismatch, and only then starts it.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pdf;

/// <summary>
/// De zelf-update: PDF leest één statische YML-feed, downloadt de installer,
/// controleert die op de sha512 uit de feed en start hem dan.
/// </summary>
public static class Updater
{
    /// <summary>Map met latest.yml en de setup-exe in het electron-updater-formaat;
    /// override via $PDF_UPDATES.</summary>
    public static readonly string FeedUrl =
        Environment.GetEnvironmentVariable("PDF_UPDATES") is { Length: > 0 } u
            ? u.TrimEnd('/') + "/"
            : "https://updates.example/pdf/";

    /// <summary>
    /// Drops build metadata after '+', so "1.4.2+abc" becomes "1.4.2"; without the attribute the
    /// version is "0.0.0".
    /// </summary>
    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
               ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>True als wij als de geïnstalleerde app draaien.</summary>
    public static bool RunningInstalled =>
        string.Equals(Environment.ProcessPath, Installatie.Exe, StringComparison.OrdinalIgnoreCase);

    static HttpClient Client()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // Every request identifies itself with the running version; each caller creates and
        // disposes its own client.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("PDF/" + CurrentVersion);
        return c;
    }

    /// <summary>De nieuwste release, of null als we al de nieuwste hebben.</summary>
    public static async Task<Release?> CheckAsync(CancellationToken ct = default)
    {
        using var http = Client();
        using var r = await http.GetAsync(FeedUrl + "latest.yml", ct);
        r.EnsureSuccessStatusCode();
        var rel = Parse(await r.Content.ReadAsStringAsync(ct));
        // Also returns null when either version fails Version.TryParse, for example "1.2.0-beta",
        // so such a release is never offered.
        return IsNewer(rel.Version, CurrentVersion) ? rel : null;
    }

    /// <summary>Geen YAML-pakket: latest.yml is plat en alleen deze sleutels
    /// worden gelezen.</summary>
    public static Release Parse(string yml)
    {
        // Returns the value from the first matching line, with surrounding quotes removed.
        // Indented lines count only when indented is true.
        string? Need(string key, bool indented = false)
        {
            foreach (var line in yml.Split('\n'))
            {
                var l = line.TrimEnd('\r');
                if (!indented && l.StartsWith(' ')) continue; // een geneste sleutel, niet de onze
                // Stripping a leading dash lets list entries such as "- url: x" match, but with
                // indented false only unindented lines reach this.
                var t = l.Trim().TrimStart('-').Trim();
                if (t.StartsWith(key + ":", StringComparison.Ordinal))
                    return t[(key.Length + 1)..].Trim().Trim('\'', '"');
            }
            return null;
        }
        var version = Need("version") ?? throw new InvalidDataException("latest.yml heeft geen versie");
        var file = Need("path") ?? throw new InvalidDataException("latest.yml heeft geen bestand");
        var hash = Need("sha512") ?? throw new InvalidDataException("latest.yml heeft geen sha512");
        // A missing or unparsable size leaves 0.
        _ = long.TryParse(Need("size", indented: true), out var size);
        // Rejecting separators and ".." keeps Path.Combine in DownloadAndStartAsync inside the
        // PDF-update temp folder.
        if (file.Contains('/') || file.Contains('\\') || file.Contains(".."))
            throw new InvalidDataException("latest.yml noemt een vreemde bestandsnaam");
        return new Release(version, file, hash, size);
    }

    /// <summary>
    /// Compares numerically, so "1.10.0" is newer than "1.9.0".
    /// </summary>
    public static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out var c) && Version.TryParse(current, out var n) && c > n;

    /// <summary>Download de installer, controleert sha512, start hem.
    /// <paramref name="setupArgs"/> gaat mee naar de installer, standaard /bijwerken.</summary>
    public static async Task DownloadAndStartAsync(Release rel, IProgress<int> percent,
        CancellationToken ct = default, string setupArgs = "/bijwerken")
    {
        var dir = Path.Combine(Path.GetTempPath(), "PDF-update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, rel.File);

        using (var http = Client())
        using (var r = await http.GetAsync(FeedUrl + Uri.EscapeDataString(rel.File),
                   HttpCompletionOption.ResponseHeadersRead, ct))
        {
            r.EnsureSuccessStatusCode();
            // Prefers the server's Content-Length and falls back to the feed size; when both are
            // 0, no progress is reported.
            var total = r.Content.Headers.ContentLength ?? rel.Size;
            using var src = await r.Content.ReadAsStreamAsync(ct);
            using var dst = File.Create(path);
            var buf = new byte[1 << 16];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Example: 32768 of 131072 bytes reports 25.
                if (total > 0) percent.Report((int)(done * 100 / total));
            }
        }

        // Runs after the using block has closed the file stream, so all written bytes are hashed.
        // The Base64 string must match the feed's sha512 exactly.
        var have = Convert.ToBase64String(SHA512.HashData(await File.ReadAllBytesAsync(path, ct)));
        if (have != rel.Sha512)
        {
            File.Delete(path);
            throw new InvalidDataException("De gedownloade installer klopt niet " +
                "(controlegetal wijkt af). Niets geïnstalleerd.");
        }
        // The method returns as soon as the installer has been launched; it does not wait for it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, setupArgs)
            { UseShellExecute = true });
    }

    public sealed record Release(string Version, string File, string Sha512, long Size);
}
