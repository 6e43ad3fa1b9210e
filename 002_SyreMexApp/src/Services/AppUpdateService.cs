/*
 * Finds, downloads, verifies and launches application updates. FindNewerAsync fetches the JSON
 * manifest and validates it through ParseManifest, keeping it only if its version exceeds
 * CurrentVersion. DownloadAsync then either reuses a cached installer that passes MatchesAsync, or
 * downloads to a partial file, verifies its length and SHA-256, and moves it into place.
 * StartSilentInstall expects the path returned by a successful DownloadAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed record AppUpdateManifest(Version Version, Uri Url, string Sha256, long Bytes);

/// <summary>Actualizaciones AUTOMÁTICAS: un manifiesto JSON, hash SHA-256 y el .exe de
/// Setup en silencio. Para actualizar a todos los usuarios basta con sustituir el .exe y el .json.</summary>
public static class AppUpdateService
{
    /// <summary>Manifiesto publicado junto al .exe.</summary>
    public static readonly Uri ManifestUri = new("https://descargas.selvalix.example/ultima-version.json");

    public const string DownloadHost = "descargas.selvalix.example";
    /// <summary>
    /// The cap is 1 GiB (1024³ = 1,073,741,824 bytes); a manifest declaring more is rejected by
    /// ParseManifest.
    /// </summary>
    private const long MaximumInstallerBytes = 1024L * 1024L * 1024L;

    /// <summary>True when this copy runs from its Inno installer, where uninstall metadata exists.</summary>
    public static bool IsInstalledCopy()
    {
        // Only checks whether the uninstaller file exists next to the executable.
        return File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));
    }

    public static Version CurrentVersion
    {
        get
        {
            var version = typeof(AppUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
            // Reduced to three components so it compares like manifest versions; a missing build
            // (-1) becomes 0, so an assembly version of 1.4 yields 1.4.0.
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }
    }

    public static AppUpdateManifest? ParseManifest(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var versionElement)
                || !Version.TryParse(versionElement.GetString(), out var version)
                || version.Build < 0 || version.Revision >= 0
                || !root.TryGetProperty("url", out var urlElement)
                || !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url)
                || url.Scheme != Uri.UriSchemeHttps
                || !string.Equals(url.Host, DownloadHost, StringComparison.OrdinalIgnoreCase)
                || !url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || !root.TryGetProperty("sha256", out var hashElement)
                || hashElement.GetString() is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit)
                || !root.TryGetProperty("bytes", out var bytesElement)
                || !bytesElement.TryGetInt64(out var bytes)
                || bytes is <= 0 or > MaximumInstallerBytes)
                return null;

            // Uppercased so it equals the Convert.ToHexString output compared in MatchesAsync.
            return new AppUpdateManifest(version, url, hash.ToUpperInvariant(), bytes);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public static async Task<AppUpdateManifest?> FindNewerAsync(CancellationToken cancellationToken)
    {
        // Network failures and the 6-second timeout propagate to the caller; only manifest
        // problems become null.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        // The Unix-seconds query value changes the URL every second, so cached copies of the
        // manifest are bypassed.
        var uri = new Uri($"{ManifestUri}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        var manifest = ParseManifest(await http.GetStringAsync(uri, cancellationToken));
        // Strictly greater: an equal or older version returns null.
        return manifest is not null && manifest.Version > CurrentVersion ? manifest : null;
    }

    /// <summary>Descarga (reanudable) y verifica el SHA-256. Devuelve la ruta del instalador o null.</summary>
    public static async Task<string?> DownloadAsync(
        AppUpdateManifest manifest,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        var directory = Path.Combine(Path.GetTempPath(), "SelvaLix-Update");
        Directory.CreateDirectory(directory);
        // The name includes the version, so a verified earlier download of the same release is
        // reused.
        var path = Path.Combine(directory, $"SelvaLix-Setup-{manifest.Version}.exe");

        if (File.Exists(path) && await MatchesAsync(path, manifest, cancellationToken))
        {
            progress.Report(1);
            return path;
        }

        // Data goes to a .partial file so the final path only ever holds a verified installer.
        var temporary = $"{path}.partial";
        var download = new ResumableDownload(null);
        await download.DownloadAsync(manifest.Url, temporary, manifest.Bytes, progress, cancellationToken);
        // A mismatched download is deleted, so the next attempt starts from scratch rather than
        // continuing bad data.
        if (!await MatchesAsync(temporary, manifest, cancellationToken))
        {
            File.Delete(temporary);
            return null;
        }
        // Overwrites any existing file at the final path.
        File.Move(temporary, path, true);
        return path;
    }

    public static void StartSilentInstall(string installerPath)
    {
        // Starts the installer and returns without waiting for it to finish.
        Process.Start(new ProcessStartInfo(installerPath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELANZAR=1")
        {
            UseShellExecute = true
        });
    }

    /// <summary>Compara el tamaño y calcula el hash en streaming. Nunca carga el instalador completo en RAM.</summary>
    private static async Task<bool> MatchesAsync(string path, AppUpdateManifest manifest, CancellationToken cancellationToken)
    {
        var size = new FileInfo(path).Length;
        // Comparing the length first avoids hashing a file that cannot match.
        if (size != manifest.Bytes)
            return false;

        await using var stream = File.OpenRead(path);
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        var hash = Convert.ToHexString(hashBytes);
        // Ordinal comparison is enough because both strings are uppercase hex.
        return hash == manifest.Sha256;
    }
}
