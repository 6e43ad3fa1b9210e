/*
 * Downloads and installs games from a fixed table, each with its own manifest on one CDN host.
 * FetchManifestAsync reads a manifest, and ParseManifest accepts it only when every field passes
 * its checks. DownloadAndInstallAsync takes that manifest and reuses or downloads a cached zip
 * checked against size and SHA-256. It extracts the zip to a staging folder, writes a version file
 * there and swaps staging into the install folder. InstalledDirectory and InstalledVersion read
 * back that folder and its version file, so a caller can compare the installed version with the
 * published one.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// Sha256 must be upper-case hex, as ParseManifest produces it, because MatchesAsync compares it
/// ordinally with Convert.ToHexString output.
/// </summary>
public sealed record GameDownloadManifest(Version Version, Uri Url, string Sha256, long Bytes);

/// <summary>Descarga e instala los juegos (CamionLive y AsedioLive) desde el CDN
/// público y actualiza los descargados. Cada juego es independiente: publica su
/// versión en <c>/juegos/&lt;carpeta&gt;/ultima-version.json</c>.</summary>
public static class GameDownloadService
{
    /// <summary>
    /// Folder is used both as the URL path segment and as the local install folder name. The
    /// presence of Executable is what marks a game as installed.
    /// </summary>
    private sealed record DownloadableGame(string GameKey, string DisplayName, string Folder, string Executable);

    private static readonly DownloadableGame[] Games =
    [
        new("camionlive", "CamionLive", "camionlive", "CamionLive.exe"),
        new("asediolive", "AsedioLive", "asediolive", "AsedioLive.exe")
    ];

    // El manifiesto se aloja bajo el subdominio descargas del CDN público.
    private const string GameDownloadHost = "descargas.selvalix.example";
    /// <summary>
    /// Upper bound of 2 GiB for the manifest's bytes field.
    /// </summary>
    private const long MaximumPackageBytes = 2L * 1024 * 1024 * 1024;
    private const string VersionFileName = "dlg-juego.json";

    /// <summary>
    /// Returns null for unknown keys, which every public method treats as not downloadable.
    /// </summary>
    private static DownloadableGame? Find(string gameKey)
        => Games.FirstOrDefault(game => string.Equals(game.GameKey, gameKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>True cuando el juego se descarga desde el servidor (CamionLive/AsedioLive).</summary>
    public static bool IsDownloadable(string gameKey) => Find(gameKey) is not null;

    /// <summary>Nombre para mostrar del juego descargable; la propia clave si no lo es.</summary>
    public static string DisplayName(string gameKey) => Find(gameKey)?.DisplayName ?? gameKey;

    public static Uri ManifestUri(string gameKey)
    {
        // Unknown keys still get a URI, with the raw key used as the folder.
        var folder = Find(gameKey)?.Folder ?? gameKey;
        return new Uri($"https://{GameDownloadHost}/juegos/{folder}/ultima-version.json");
    }

    private static string InstallDirectory(DownloadableGame game)
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelvaLix", "games", game.Folder);

    /// <summary>Carpeta local con el juego ya instalado, o null si no está disponible.</summary>
    public static string? InstalledDirectory(string gameKey)
    {
        var game = Find(gameKey);
        if (game is null) return null;
        var directory = InstallDirectory(game);
        // A folder without the executable counts as not installed, even if other files remain in
        // it.
        return File.Exists(Path.Combine(directory, game.Executable)) ? directory : null;
    }

    /// <summary>Versión instalada desde su <c>dlg-juego.json</c>; null si no hay juego o el archivo no existe/es inválido.</summary>
    public static Version? InstalledVersion(string gameKey)
    {
        var directory = InstalledDirectory(gameKey);
        if (directory is null) return null;
        try
        {
            // A missing version file throws an IOException and ends in null, like malformed JSON.
            // GetString on a non-string value throws InvalidOperationException, which is also
            // caught.
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, VersionFileName)));
            return document.RootElement.TryGetProperty("version", out var version)
                && Version.TryParse(version.GetString(), out var parsed)
                ? parsed
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Valida el manifiesto: versión semántica, URL https del host oficial, SHA-256 y tamaño acotado (0–2 GB).</summary>
    public static GameDownloadManifest? ParseManifest(string gameKey, string json)
    {
        var game = Find(gameKey);
        if (game is null) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("version", out var versionElement)
                || !Version.TryParse(versionElement.GetString(), out var version)
                || version.Build < 0
                || version.Revision >= 0)
                return null;
            // The package URL must use https on the same host as the manifest, sit under this
            // game's folder and end in .zip.
            if (!root.TryGetProperty("url", out var urlElement)
                || !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url)
                || url.Scheme != Uri.UriSchemeHttps
                || !string.Equals(url.Host, GameDownloadHost, StringComparison.OrdinalIgnoreCase)
                || !url.AbsolutePath.StartsWith(
                    "/juegos/" + game.Folder + "/",
                    StringComparison.OrdinalIgnoreCase)
                || !url.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return null;
            // Exactly 64 hex characters, the length of a SHA-256 digest written in hex.
            if (!root.TryGetProperty("sha256", out var shaElement)
                || shaElement.GetString() is not { Length: 64 } sha
                || !sha.All(Uri.IsHexDigit))
                return null;
            if (!root.TryGetProperty("bytes", out var bytesElement)
                || !bytesElement.TryGetInt64(out var bytes)
                || bytes <= 0
                || bytes > MaximumPackageBytes)
                return null;
            return new GameDownloadManifest(version, url, sha.ToUpperInvariant(), bytes);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public static async Task<GameDownloadManifest?> FetchManifestAsync(
        string gameKey,
        CancellationToken cancellationToken = default)
    {
        // A new client is created for each call. GetStringAsync throws on network failure, timeout
        // or a non-success status, so null only means the manifest failed validation.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // The timestamp query makes each request URL distinct, so caches along the way do not
        // serve an older manifest.
        var url = $"{ManifestUri(gameKey)}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        var json = await http.GetStringAsync(new Uri(url), cancellationToken);
        return ParseManifest(gameKey, json);
    }

    /// <summary>Descarga el paquete, verificando SHA-256 durante la descarga, y lo instala reemplazando la carpeta.</summary>
    public static async Task<string> DownloadAndInstallAsync(
        string gameKey,
        GameDownloadManifest manifest,
        IProgress<double> progress,
        CancellationToken cancellationToken = default)
    {
        var game = Find(gameKey)
            ?? throw new InvalidOperationException($"{gameKey} no es un juego descargable.");

        var temp = Path.Combine(Path.GetTempPath(), "SelvaLix-Juegos");
        Directory.CreateDirectory(temp);
        // The name includes the version, so a zip cached by an earlier run is reused only for the
        // same version and only if its size and hash still match.
        var package = Path.Combine(temp, $"{game.Folder}-{manifest.Version}.zip");
        if (!File.Exists(package) || !await MatchesAsync(package, manifest, cancellationToken))
        {
            // Downloading under a separate name means a half-finished file is never taken for the
            // verified package.
            var partial = package + ".partial";
            await new ResumableDownload(null).DownloadAsync(manifest.Url, partial, manifest.Bytes, progress, cancellationToken);
            if (!await MatchesAsync(partial, manifest, cancellationToken))
            {
                // The rejected file is deleted, so the next attempt does not find it.
                File.Delete(partial);
                throw new InvalidDataException("La descarga no coincide con la publicada (tamaño o SHA-256). Vuelve a intentarlo.");
            }
            File.Move(partial, package, overwrite: true);
        }
        // Completion is reported even when the cached zip was reused and nothing was downloaded.
        progress.Report(1);

        // Extracción y reemplazo fuera del hilo de la interfaz.
        var directory = InstallDirectory(game);
        // The staging and backup folders sit next to the install folder, so the Directory.Move
        // calls stay on one volume.
        var staging = directory + ".nuevo";
        var previous = directory + ".anterior";
        await Task.Run(() =>
        {
            // Leftovers from an earlier failed run are removed first, because ExtractToDirectory
            // throws when a target file already exists.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            ZipFile.ExtractToDirectory(package, staging);
            if (!File.Exists(Path.Combine(staging, game.Executable)))
            {
                Directory.Delete(staging, recursive: true);
                throw new InvalidDataException("El paquete descargado no trae " + game.Executable + ".");
            }
            // Writing the version file into staging means it appears only together with a complete
            // install, and InstalledVersion reads it back.
            File.WriteAllText(
                Path.Combine(staging, VersionFileName),
                JsonSerializer.Serialize(new
                {
                    version = manifest.Version.ToString(),
                    sha256 = manifest.Sha256
                }));

            // Swap con rollback: si el segundo Move falla, restaura la versión anterior.
            if (Directory.Exists(previous)) Directory.Delete(previous, recursive: true);
            if (Directory.Exists(directory)) Directory.Move(directory, previous);
            try
            {
                Directory.Move(staging, directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The old install is restored only when nothing landed at the target, and the
                // original exception is then rethrown.
                if (!Directory.Exists(directory) && Directory.Exists(previous)) Directory.Move(previous, directory);
                throw;
            }
            if (Directory.Exists(previous)) Directory.Delete(previous, recursive: true);
            // The zip is deleted only after a successful swap, so a failed install keeps the
            // verified package for reuse.
            File.Delete(package);
        }, cancellationToken);
        return directory;
    }

    private static async Task<bool> MatchesAsync(string path, GameDownloadManifest manifest, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // The size is checked first, so a wrongly sized file is rejected without hashing it.
        if (info.Length != manifest.Bytes) return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash) == manifest.Sha256;
    }
}
