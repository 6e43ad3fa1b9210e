/*
 * Copies captured almanac thumbnails from the game installation into a catalog override folder
 * kept under the project root. Inspect and Import apply the same filter to a candidate. It must be
 * a top-level PNG whose name matches the icon pattern, whose base name is a key in the bundled
 * plant or zombie catalogs, and whose header carries the PNG signature. Inspect only counts
 * candidates and compares them with the existing override copies. Import requires the
 * administrator flag, replaces each override file through a temporary copy, writes an import.json
 * summary and clears the game's catalog cache.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyreMex.App.Services;

public sealed partial class PvZAlmanacIconService
{
    private const long MaximumIconBytes = 20 * 1024 * 1024;
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Used only to write the import.json summary; no naming policy is set, so property names keep
    /// their C# spelling.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// CanImport is true only when at least one candidate is new or differs from its override copy,
    /// while AvailableCount counts every candidate. For example, 10 candidates with 3 differing
    /// give (true, 10) and a message naming 3.
    /// </summary>
    public AlmanacIconInspection Inspect(string selectedDirectory)
    {
        var exportDirectory = ResolveExportDirectory(selectedDirectory);
        if (exportDirectory is null)
        {
            return new AlmanacIconInspection(false, 0, "Selecciona primero una carpeta válida de PvZ Fusion.");
        }

        if (!Directory.Exists(exportDirectory))
        {
            return new AlmanacIconInspection(
                false,
                0,
                "Aún no hay capturas. Actualiza el conector, abre el juego y entra en las secciones Plantas y Zombis del Almanaque.");
        }

        // Only top-level files named like "plant_type_12.png" or "zombie_type_3.png" count, and
        // only those that Import would accept (catalog key and PNG check); others are ignored here.
        var knownKeys = LoadKnownKeys();
        var available = Directory.EnumerateFiles(exportDirectory, "*.png", SearchOption.TopDirectoryOnly)
            .Where(path => IconFileNameRegex().IsMatch(Path.GetFileName(path)))
            .Where(path => knownKeys.Contains(Path.GetFileNameWithoutExtension(path)) && IsValidPng(path))
            .ToArray();
        if (available.Length == 0)
        {
            return new AlmanacIconInspection(false, 0, "El conector todavía no ha capturado tarjetas del Almanaque.");
        }

        // A missing override file, or one that cannot be read, makes FilesEqual return false, so
        // it counts as changed.
        var changed = available.Count(source => !FilesEqual(
            source,
            Path.Combine(OverrideDirectory, Path.GetFileName(source))));

        return changed > 0
            ? new AlmanacIconInspection(true, available.Length, $"Hay {changed:N0} miniaturas nuevas o modificadas listas para importar.")
            : new AlmanacIconInspection(
                false,
                available.Length,
                $"Catálogo actualizado: {available.Length:N0} miniaturas. Repite el procedimiento solamente cuando una nueva versión de PvZ Fusion cambie o agregue entidades.");
    }

    /// <summary>
    /// Failures of the I/O, access or invalid-operation kinds come back as a result with Success
    /// false and zero counts instead of being thrown.
    /// </summary>
    public AlmanacIconImportResult Import(string selectedDirectory, bool administratorAuthorized)
    {
        try
        {
            // Checked before any file system access, so an unauthorized call reads and writes
            // nothing.
            if (!administratorAuthorized)
            {
                throw new InvalidOperationException("Esta operación requiere permisos de administrador.");
            }

            var exportDirectory = ResolveExportDirectory(selectedDirectory)
                ?? throw new InvalidOperationException("No se encontró una carpeta válida de PvZ Fusion.");

            if (!Directory.Exists(exportDirectory))
            {
                throw new InvalidOperationException("Todavía no existe una captura del Almanaque.");
            }

            var knownKeys = LoadKnownKeys();
            var destinationDirectory = OverrideDirectory;
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(destinationDirectory);

            var imported = 0;
            var skipped = 0;
            foreach (var source in Directory.EnumerateFiles(exportDirectory, "*.png", SearchOption.TopDirectoryOnly))
            {
                var fileName = Path.GetFileName(source);
                var match = IconFileNameRegex().Match(fileName);
                // Every top-level PNG that fails a check counts as skipped, including names such
                // as "cover.png" that are not icons at all.
                if (!match.Success || !knownKeys.Contains(Path.GetFileNameWithoutExtension(fileName)) || !IsValidPng(source))
                {
                    skipped++;
                    continue;
                }

                var destination = Path.Combine(destinationDirectory, fileName);
                // The copy lands under a ".tmp" name first and is then moved over the target, so
                // the final name only ever refers to a fully copied file.
                var temporary = destination + ".tmp";
                File.Copy(source, temporary, overwrite: true);
                File.Move(temporary, destination, overwrite: true);
                imported++;
            }

            // With nothing imported, no summary is written and the cache is left alone.
            if (imported == 0)
            {
                throw new InvalidOperationException("No se encontraron miniaturas PNG válidas que pertenezcan al catálogo actual.");
            }

            // Rewritten on every successful import; the counters appear as "imported" and
            // "skipped" because the anonymous members take the local variable names.
            File.WriteAllText(
                Path.Combine(destinationDirectory, "import.json"),
                JsonSerializer.Serialize(new { Version = 1, ImportedAt = DateTimeOffset.UtcNow, Source = exportDirectory, imported, skipped }, JsonOptions));
            // Lists built after this point pick up the new thumbnails; selectors that are already
            // open keep their old data.
            CatalogService.ClearGameCache("pvz_fusion");

            return new AlmanacIconImportResult(
                true,
                $"Se importaron {imported:N0} miniaturas del Almanaque" + (skipped > 0 ? $" y se omitieron {skipped:N0} archivos no válidos." : ".") + " Las listas nuevas ya usarán este catálogo; vuelve a abrir cualquier selector que estuviera abierto.",
                imported,
                skipped);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new AlmanacIconImportResult(false, exception.Message, 0, 0);
        }
    }

    /// <summary>
    /// Computed again on every access from the project root that AccountProfileStorage finds.
    /// </summary>
    internal static string OverrideDirectory => Path.Combine(
        FindProjectRoot(),
        "UserData",
        "SelvaLix",
        "catalogs",
        "pvz_entity_icons");

    /// <summary>
    /// Accepts either the folder that holds the game executable or its parent when the executable
    /// sits in a "Game Files" subfolder. For a parent folder F, the result is F/Game
    /// Files/UserData/SelvaLix/PvZAlmanacIcons. Returns null when neither location holds the
    /// executable; it does not check that the export folder exists.
    /// </summary>
    private static string? ResolveExportDirectory(string selectedDirectory)
    {
        if (string.IsNullOrWhiteSpace(selectedDirectory))
        {
            return null;
        }

        // A relative selection is resolved against the process's current directory.
        var directory = Path.GetFullPath(selectedDirectory);
        if (!File.Exists(Path.Combine(directory, "PlantsVsZombiesRH.exe")))
        {
            var fusionDirectory = Path.Combine(directory, "Game Files");
            directory = File.Exists(Path.Combine(fusionDirectory, "PlantsVsZombiesRH.exe")) ? fusionDirectory : "";
        }

        return string.IsNullOrWhiteSpace(directory)
            ? null
            : Path.Combine(directory, "UserData", "SelvaLix", "PvZAlmanacIcons");
    }

    /// <summary>
    /// Collects every "key" value from the plant and zombie catalogs shipped beside the application
    /// binaries, reading them again on each call. Matching is ordinal, so case matters, and keys
    /// that appear in both catalogs collapse into one entry.
    /// </summary>
    private static HashSet<string> LoadKnownKeys()
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        using (var plants = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "Catalogs", "pvz_plants.json"))))
        {
            foreach (var plant in plants.RootElement.GetProperty("plants").EnumerateArray())
            {
                keys.Add(plant.GetProperty("key").GetString()!);
            }
        }

        using (var zombies = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "Catalogs", "pvz_zombies.json"))))
        {
            foreach (var zombie in zombies.RootElement.GetProperty("zombies").EnumerateArray())
            {
                keys.Add(zombie.GetProperty("key").GetString()!);
            }
        }

        return keys;
    }

    /// <summary>
    /// Sizes are compared first, and the SHA-256 of both files is computed only when their lengths
    /// match.
    /// </summary>
    private static bool FilesEqual(string source, string destination)
    {
        try
        {
            if (!File.Exists(destination))
            {
                return false;
            }

            var sourceInfo = new FileInfo(source);
            var destinationInfo = new FileInfo(destination);
            if (sourceInfo.Length != destinationInfo.Length)
            {
                return false;
            }

            using var sourceStream = File.OpenRead(source);
            using var destinationStream = File.OpenRead(destination);
            return SHA256.HashData(sourceStream).AsSpan().SequenceEqual(SHA256.HashData(destinationStream));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// A file counts as PNG when it starts with the eight-byte PNG signature; an unreadable file
    /// does not.
    /// </summary>
    private static bool IsValidPng(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[8];
            return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
                && header.SequenceEqual(PngSignature);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string FindProjectRoot() => AccountProfileStorage.FindProjectRoot();

    /// <summary>
    /// Anchored and case-sensitive, so "plant_type_7.png" matches but "Plant_type_7.png" and
    /// "plant_type_7.PNG" do not, even though the "*.png" enumeration can return them.
    /// </summary>
    [GeneratedRegex("^(?:plant|zombie)_type_[0-9]+\\.png$", RegexOptions.CultureInvariant)]
    private static partial Regex IconFileNameRegex();
}

/// <summary>
/// CanImport tells the UI whether an import would change anything; AvailableCount is the number of
/// valid candidates found.
/// </summary>
public sealed record AlmanacIconInspection(bool CanImport, int AvailableCount, string Message);

public sealed record AlmanacIconImportResult(bool Success, string Message, int ImportedCount, int SkippedCount);
