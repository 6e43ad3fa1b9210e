using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// Installs, inspects and uninstalls a game's connector package from the folders shipped next to
/// the app. A managed install keeps a registry of the files it wrote, so uninstall removes only
/// those and puts back the backups it made.
/// </summary>
public sealed class ModPackageService
{
    private const string BackupSuffix = ".selvalix.bak";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// PackageDirectory is relative to the package root, TargetDirectory to the game folder. Files
    /// null means the whole package folder.
    /// </summary>
    private sealed record ModPackage(
        string DisplayName,
        string GameExecutable,
        string PackageDirectory,
        string TargetDirectory,
        string MainFile,
        string[]? Files);

    /// <summary>Paths are relative to the game folder.</summary>
    private sealed record InstalledFile(string Path, string? BackupPath);

    private sealed record InstallRegistry(string GameKey, string Version, List<InstalledFile> Files);

    private readonly string _packageRoot;

    /// <summary>A null root uses the app's own output folder.</summary>
    public ModPackageService(string? packageRoot)
    {
        _packageRoot = packageRoot ?? AppContext.BaseDirectory;
    }

    private static ModPackage? Find(string gameKey) => gameKey switch
    {
        "pvz_fusion" => new("PvZFusionConnector", "PlantsVsZombiesRH.exe", "Mods", "Mods",
            "PvZFusionConnector.dll", ["PvZFusionConnector.dll", "SixLabors.ImageSharp.dll"]),
        "mario_kart" => new("MarioKartConnector", "Dolphin.exe", Path.Combine("Connectors", "MarioKartConnector"),
            Path.Combine("SelvaLix", "MarioKartConnector"), "MarioKartConnector.exe", null),
        "bbr2" => new("BBR2Connector", "Game_x64.exe", Path.Combine("Connectors", "BBR2Connector"),
            Path.Combine("SelvaLix", "BBR2Connector"), "BBR2Connector.exe", null),
        _ => null
    };

    /// <summary>File version of the local package's main file; null when the package is missing or incomplete.</summary>
    public string? GetAvailableVersion(string gameKey)
    {
        ModPackage? package = Find(gameKey);
        return package is not null && PackageFiles(package) is not null
            ? FileVersion(Path.Combine(_packageRoot, package.PackageDirectory, package.MainFile))
            : null;
    }

    public ModInspection Inspect(string gameDirectory, string gameKey)
    {
        ModPackage? package = Find(gameKey);
        if (package is null)
            return new(Directory.Exists(gameDirectory), false, false, null,
                "Todavía no existe un paquete instalable para este juego.");
        if (!File.Exists(Path.Combine(gameDirectory, package.GameExecutable)))
            return new(false, false, false, null, $"Selecciona la carpeta que contiene {package.GameExecutable}.");

        string mainFile = Path.Combine(gameDirectory, package.TargetDirectory, package.MainFile);
        if (!File.Exists(mainFile))
            return new(true, false, false, null,
                $"Carpeta verificada: contiene {package.GameExecutable}. {package.DisplayName} todavía no está instalado.");

        // Only an install with a registry counts as managed; a copy placed by hand is portable.
        InstallRegistry? registry = LoadRegistry(gameDirectory, gameKey);
        return registry is not null
            ? new(true, true, true, registry.Version,
                $"Carpeta verificada. {package.DisplayName} {registry.Version} está instalado por SelvaLix.")
            : new(true, true, false, FileVersion(mainFile),
                $"Carpeta verificada. Se detectó {package.DisplayName} instalado fuera de SelvaLix.");
    }

    public ModOperationResult Install(string gameDirectory, string gameKey)
    {
        ModPackage? package = Find(gameKey);
        if (package is null)
            return new(false, "Todavía no existe un paquete instalable para este juego.");
        if (!File.Exists(Path.Combine(gameDirectory, package.GameExecutable)))
            return new(false, $"La carpeta seleccionada no contiene {package.GameExecutable}.");

        string source = Path.Combine(_packageRoot, package.PackageDirectory);
        string[]? files = PackageFiles(package);
        string? version = files is null ? null : FileVersion(Path.Combine(source, package.MainFile));
        if (files is null || version is null)
            return new(false, $"El paquete local de {package.DisplayName} no está completo junto a la aplicación.");

        try
        {
            // Files registered by an earlier managed install keep their first backup, so an update
            // does not back up this app's own copy over the user's original file.
            List<InstalledFile> previous = LoadRegistry(gameDirectory, gameKey)?.Files ?? [];
            List<InstalledFile> installed = [];
            foreach (string file in files)
            {
                string relative = Path.Combine(package.TargetDirectory, file);
                string target = Path.Combine(gameDirectory, relative);
                InstalledFile? registered = previous.FirstOrDefault(entry => SamePath(entry.Path, relative));
                string? backup = registered?.BackupPath;
                if (registered is null && File.Exists(target))
                {
                    backup = relative + BackupSuffix;
                    File.Move(target, Path.Combine(gameDirectory, backup), overwrite: true);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(source, file), target, overwrite: true);
                installed.Add(new InstalledFile(relative, backup));
            }

            // Files of the earlier version that the new package no longer has are removed.
            foreach (InstalledFile stale in previous.Where(entry => !installed.Any(file => SamePath(file.Path, entry.Path))))
                Remove(gameDirectory, stale);

            SaveRegistry(gameDirectory, new InstallRegistry(gameKey, version, installed));
            return new(true, $"{package.DisplayName} {version} quedó instalado en {Path.Combine(gameDirectory, package.TargetDirectory)}.", version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(false, $"No se pudo instalar {package.DisplayName}: {exception.Message}");
        }
    }

    public ModOperationResult Uninstall(string gameDirectory, string gameKey)
    {
        string displayName = Find(gameKey)?.DisplayName ?? "el mod";
        InstallRegistry? registry = LoadRegistry(gameDirectory, gameKey);
        if (registry is null)
            return new(false, $"No hay una instalación de {displayName} registrada por SelvaLix en esta carpeta; no se retiró ningún archivo.");

        List<InstalledFile> remaining = [.. registry.Files];
        try
        {
            foreach (InstalledFile entry in registry.Files)
            {
                Remove(gameDirectory, entry);
                remaining.Remove(entry);
            }

            File.Delete(RegistryPath(gameDirectory, gameKey));
            return new(true, $"{displayName} se desinstaló: se retiraron {registry.Files.Count} archivos registrados y se restauraron los respaldos que existían.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The registry keeps only the files not yet handled, so a retry never deletes a
            // restored original.
            SaveRegistry(gameDirectory, registry with { Files = remaining });
            return new(false, $"No se pudo desinstalar {displayName}: {exception.Message}");
        }
    }

    /// <summary>Relative paths of the package files, or null when the main file or a listed file is missing.</summary>
    private string[]? PackageFiles(ModPackage package)
    {
        string source = Path.Combine(_packageRoot, package.PackageDirectory);
        if (!File.Exists(Path.Combine(source, package.MainFile))) return null;
        string[] files = package.Files ?? Directory.GetFiles(source, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(source, file))
            .ToArray();
        return files.All(file => File.Exists(Path.Combine(source, file))) ? files : null;
    }

    private static string? FileVersion(string path)
    {
        string? version = FileVersionInfo.GetVersionInfo(path).FileVersion;
        return string.IsNullOrWhiteSpace(version) ? null : version;
    }

    private static void Remove(string gameDirectory, InstalledFile entry)
    {
        string target = Path.Combine(gameDirectory, entry.Path);
        if (File.Exists(target)) File.Delete(target);
        if (entry.BackupPath is not null && File.Exists(Path.Combine(gameDirectory, entry.BackupPath)))
            File.Move(Path.Combine(gameDirectory, entry.BackupPath), target);
    }

    private static bool SamePath(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static string RegistryPath(string gameDirectory, string gameKey) =>
        Path.Combine(gameDirectory, "SelvaLix", gameKey + "-install.json");

    private static InstallRegistry? LoadRegistry(string gameDirectory, string gameKey)
    {
        string path = RegistryPath(gameDirectory, gameKey);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<InstallRegistry>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void SaveRegistry(string gameDirectory, InstallRegistry registry)
    {
        string path = RegistryPath(gameDirectory, registry.GameKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporaryFilePath = path + ".tmp";
        File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(registry, JsonOptions));
        File.Move(temporaryFilePath, path, overwrite: true);
    }
}
