/*
 * Moves user configuration between machines as a zip package. Export parses each known JSON
 * configuration file and replaces absolute file paths inside its string values with portable
 * tokens, either catalog-relative paths or content-hashed resource entries stored in the archive,
 * then writes a manifest last. Import checks that manifest and turns the tokens back into local
 * paths, extracting resources under a folder keyed by the package hash. It then backs up the
 * current configuration by exporting it before overwriting files. RewriteJson walks every string
 * in a JSON tree and drives both directions, while SafeCombine keeps extracted paths under their
 * intended root.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyreMex.App.Services;

public sealed class ConfigurationTransferService
{
    public const string PackageExtension = ".dlgconfig";

    /// <summary>
    /// Export writes this value into the manifest and ValidateManifest rejects any package whose
    /// version differs, so changing it makes packages with the old number fail to import.
    /// </summary>
    private const int CurrentPackageVersion = 1;
    /// <summary>
    /// Marks a string value that points at a file stored inside the package; the remainder is the
    /// archive entry path, such as "resources/&lt;sha256&gt;&lt;ext&gt;".
    /// </summary>
    private const string ResourcePrefix = "dlg-resource://";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Read from and written to the active local root; each name maps to
    /// "config/local/&lt;name&gt;" in the package.
    /// </summary>
    private static readonly string[] LocalConfigurationFiles =
    {
        "congratulations.json",
        "free-media-layer.json",
        "leaderboards.json",
        "last-activity.json",
        "tts-settings.json",
        "victory-defeat.json"
    };

    private readonly string _projectRoot;
    private readonly string _localRoot;
    private readonly string _appBaseDirectory;
    /// <summary>
    /// Set only by the parameterless constructor; when true, local and project paths come from
    /// AccountProfileStorage, and _localRoot and _projectRoot are not consulted.
    /// </summary>
    private readonly bool _useAccountProfile;

    /// <summary>
    /// Chains to the path-taking constructor first, then switches path resolution to
    /// account-profile storage.
    /// </summary>
    public ConfigurationTransferService() : this(FindProjectRoot(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaLix"), AppContext.BaseDirectory)
        => _useAccountProfile = true;

    /// <summary>
    /// Every root is normalized to a full path so SafeCombine prefix checks and catalog lookups
    /// compare absolute paths.
    /// </summary>
    public ConfigurationTransferService(string projectRoot, string localRoot, string appBaseDirectory)
    {
        _projectRoot = Path.GetFullPath(projectRoot);
        _localRoot = Path.GetFullPath(localRoot);
        _appBaseDirectory = Path.GetFullPath(appBaseDirectory);
    }

    /// <summary>
    /// Builds the package in a ".tmp" sibling and moves it onto the destination only after the
    /// archive is closed, so a failure leaves nothing at destinationPath; the catch deletes the
    /// temp file and rethrows. The result carries the number of configuration files packaged and
    /// the number and total bytes of distinct embedded resources.
    /// </summary>
    public ConfigurationExportResult Export(string destinationPath)
    {
        string fullDestination = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullDestination)!);
        string temporary = fullDestination + ".tmp";
        if (File.Exists(temporary))
            File.Delete(temporary);

        int configurationCount = 0;
        int resourceCount = 0;
        long resourceBytes = 0;
        // Keyed by the SHA-256 hex of file content, so settings pointing at identical files under
        // different paths share one archive entry and are counted once.
        var resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                foreach (var item in ConfigurationFiles())
                {
                    // Missing files are skipped silently, so configurationCount counts only files
                    // actually packaged.
                    if (!File.Exists(item.SourcePath))
                        continue;

                    JsonNode? node = JsonNode.Parse(File.ReadAllText(item.SourcePath));
                    if (node is null)
                        continue;

                    // Every string value in the tree goes through PackagePath; anything that is
                    // not an existing absolute file path comes back unchanged.
                    RewriteJson(node, (propertyName, value, _) => PackagePath(propertyName, value, archive, resources, ref resourceCount, ref resourceBytes));
                    WriteTextEntry(archive, item.PackagePath, node.ToJsonString(JsonOptions));
                    configurationCount++;
                }

                // Published overlay PNGs from the top-level folder are copied verbatim and are not
                // included in resourceCount or resourceBytes.
                string overlayPublished = ProjectConfigurationPath("SelvaLix", "overlays", "published");
                if (Directory.Exists(overlayPublished))
                {
                    foreach (string file in Directory.EnumerateFiles(overlayPublished, "*.png", SearchOption.TopDirectoryOnly))
                        AddFileEntry(archive, file, "config/project/overlays/published/" + Path.GetFileName(file));
                }

                // Built after all other entries so its counts cover everything added above.
                var manifest = new ConfigurationPackageManifest(
                    CurrentPackageVersion,
                    "SelvaLix",
                    DateTimeOffset.UtcNow,
                    configurationCount,
                    resourceCount,
                    resourceBytes,
                    "La cuenta, la sesión, la vinculación de la PC, los registros y las cachés no están incluidos.");
                WriteTextEntry(archive, "manifest.json", JsonSerializer.Serialize(manifest, JsonOptions));
            }

            // Runs after the using block has disposed the archive, so the zip is complete on disk
            // before it is moved into place.
            File.Move(temporary, fullDestination, overwrite: true);
            return new ConfigurationExportResult(fullDestination, configurationCount, resourceCount, resourceBytes);
        }
        catch
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
            throw;
        }
    }

    /// <summary>
    /// Works in two phases: every packaged configuration is first parsed and rewritten in memory,
    /// extracting resources as it goes. Only if at least one configuration was found is a backup
    /// exported and the target files overwritten. An exception in the first phase leaves existing
    /// configuration files untouched, though resources already extracted stay in the import folder.
    /// </summary>
    public ConfigurationImportResult Import(string packagePath)
    {
        string fullPackage = Path.GetFullPath(packagePath);
        using var archive = ZipFile.OpenRead(fullPackage);
        ValidateManifest(archive);

        // The first 16 hex characters of the package hash name the resource folder, so reimporting
        // the same package reuses that folder and RestorePath skips files already present.
        var packageHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(fullPackage))).Substring(0, 16).ToLowerInvariant();
        string importedResourceRoot = Path.Combine(ActiveLocalRoot(), "ImportedConfiguration", packageHash, "resources");
        int configurationCount = 0;
        int restoredResources = 0;
        int clearedGameFolders = 0;
        int unresolvedPaths = 0;
        var prepared = new List<(ConfigurationFile File, string Content)>();

        foreach (var item in ConfigurationFiles())
        {
            ZipArchiveEntry? entry = FindEntry(archive, item.PackagePath);
            if (entry is null)
                continue;

            // An entry that is present but parses to JSON null is rejected rather than skipped.
            JsonNode node = JsonNode.Parse(ReadTextEntry(entry)) ?? throw new InvalidDataException($"La configuración {Path.GetFileName(item.TargetPath)} no es válida.");
            RewriteJson(node, (propertyName, value, parent) => RestorePath(
                propertyName,
                value,
                parent,
                archive,
                importedResourceRoot,
                ref restoredResources,
                ref clearedGameFolders,
                ref unresolvedPaths));
            prepared.Add((item, node.ToJsonString(JsonOptions)));
            configurationCount++;
        }

        ZipArchiveEntry[] overlayEntries = archive.Entries
            .Where(entry => entry.FullName.StartsWith("config/project/overlays/published/", StringComparison.OrdinalIgnoreCase)
                         && entry.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Checked after parsing, so a package with only overlays fails before any backup or write.
        if (configurationCount == 0)
            throw new InvalidDataException("El paquete no contiene configuraciones compatibles.");

        // Taken before any write, so it captures the state being replaced; its path is reported in
        // the result.
        string backupPath = CreateBackup();
        // Each file is replaced on its own through temp-and-move.
        foreach (var item in prepared)
            WriteAtomic(item.File.TargetPath, item.Content);

        if (overlayEntries.Length > 0)
        {
            string targetOverlayRoot = ProjectConfigurationPath("SelvaLix", "overlays", "published");
            Directory.CreateDirectory(targetOverlayRoot);
            foreach (ZipArchiveEntry entry in overlayEntries)
            {
                // GetFileName drops any folder part of the entry name, and SafeCombine still
                // guards the result.
                string destination = SafeCombine(targetOverlayRoot, Path.GetFileName(entry.FullName));
                ExtractAtomic(entry, destination);
            }
        }

        return new ConfigurationImportResult(configurationCount, restoredResources, clearedGameFolders, unresolvedPaths, backupPath);
    }

    /// <summary>
    /// Seeds app-state.json with only the groups from a sample package. It returns 0 without
    /// opening the package when app-state already exists, and otherwise returns the number of
    /// groups written.
    /// </summary>
    public int ImportStarterGroups(string packagePath)
    {
        string appStatePath = ProjectConfigurationPath("SyreMex", "app-state.json");
        if (File.Exists(appStatePath))
            return 0;

        string source = Path.GetFullPath(packagePath);
        using var archive = ZipFile.OpenRead(source);
        ValidateManifest(archive);
        var entry = FindEntry(archive, "config/project/app-state.json")
                    ?? throw new InvalidDataException("El paquete de muestra no contiene grupos.");
        // Names are matched case-insensitively; the state must be an object with a Groups array
        // and a non-null SchemaVersion, or the import fails.
        if (JsonNode.Parse(ReadTextEntry(entry)) is not JsonObject state
            || Property(state, "Groups") is not { Value: JsonArray groups } groupsProperty
            || Property(state, "SchemaVersion") is not { Value: { } schemaVersion })
        {
            throw new InvalidDataException("Los grupos del paquete de muestra no son válidos.");
        }

        // Each group's DirectoryPath is nulled first; RewriteJson skips null children, so
        // RestorePath never sees those folders.
        foreach (var group in groups.OfType<JsonObject>())
        {
            if (Property(group, "DirectoryPath") is { } directoryProperty)
                group[directoryProperty.Key] = null;
        }

        var packageHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))).Substring(0, 16).ToLowerInvariant();
        string importedResourceRoot = Path.Combine(ActiveLocalRoot(), "ImportedConfiguration", packageHash, "resources");
        int restoredResources = 0;
        int clearedGameFolders = 0;
        int unresolvedPaths = 0;
        RewriteJson(groups, (propertyName, value, parent) => RestorePath(
            propertyName,
            value,
            parent,
            archive,
            importedResourceRoot,
            ref restoredResources,
            ref clearedGameFolders,
            ref unresolvedPaths));
        // A JsonNode can have only one parent, so groups must be detached from state before the
        // initializer below adds it to targetState.
        state.Remove(groupsProperty.Key);

        // Only SchemaVersion, a fresh save time and Groups are kept, and every other property of
        // the sample state is dropped; SchemaVersion is deep-cloned because it still belongs to
        // state.
        var targetState = new JsonObject
        {
            ["SchemaVersion"] = schemaVersion.DeepClone(),
            ["SavedAtUtc"] = DateTime.UtcNow,
            ["Groups"] = groups
        };
        WriteAtomic(appStatePath, targetState.ToJsonString(JsonOptions));
        return groups.Count;
    }

    /// <summary>
    /// Requires manifest.json with the exact package version and an ordinal, case-sensitive product
    /// match; any other result throws InvalidDataException.
    /// </summary>
    private static void ValidateManifest(ZipArchive archive)
    {
        ZipArchiveEntry manifestEntry = FindEntry(archive, "manifest.json")
                                       ?? throw new InvalidDataException("El archivo no es una configuración de SelvaLix.");
        ConfigurationPackageManifest manifest = JsonSerializer.Deserialize<ConfigurationPackageManifest>(ReadTextEntry(manifestEntry), JsonOptions)
                                               ?? throw new InvalidDataException("No se pudo leer la información del paquete.");
        if (manifest.PackageVersion != CurrentPackageVersion || !string.Equals(manifest.Product, "SelvaLix", StringComparison.Ordinal))
            throw new InvalidDataException("La versión de esta configuración no es compatible.");
    }

    /// <summary>
    /// Returns the first key that matches case-insensitively, or null; the nullable pair lets
    /// callers pattern-match on its Value.
    /// </summary>
    private static KeyValuePair<string, JsonNode?>? Property(JsonObject node, string name)
    {
        foreach (var pair in node)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                return pair;
        }

        return null;
    }

    private string PackagePath(string propertyName, string value, ZipArchive archive, IDictionary<string, string> resources, ref int resourceCount, ref long resourceBytes)
    {
        if (!Path.IsPathFullyQualified(value) || !File.Exists(value))
            return value;

        string? catalogRelative = TryGetCatalogRelativePath(value);
        if (catalogRelative is not null)
            return "Catalogs/" + catalogRelative.Replace('\\', '/');

        byte[] data = File.ReadAllBytes(value);
        string hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        if (!resources.TryGetValue(hash, out string? packageRelative))
        {
            string extension = Path.GetExtension(value);
            // Example: "photo.JPG" keeps ".jpg", while an extension longer than 12 characters or
            // containing a symbol such as "-" becomes ".bin"; a file with no extension gets an
            // entry named by hash alone.
            if (extension.Length > 12 || extension.Any(character => !char.IsLetterOrDigit(character) && character != '.'))
                extension = ".bin";

            packageRelative = $"resources/{hash}{extension.ToLowerInvariant()}";
            AddFileEntry(archive, value, packageRelative);
            resources[hash] = packageRelative;
            resourceCount++;
            resourceBytes += new FileInfo(value).Length;
        }

        return ResourcePrefix + packageRelative;
    }

    /// <summary>
    /// Inverse of PackagePath, returning the value to store, where null clears the property. Checks
    /// run in order: resource token, catalog path, non-absolute passthrough, DirectoryPath,
    /// existing file, catalog remapping, cloud media reference, and finally clearing and counting
    /// the value as unresolved.
    /// </summary>
    private string? RestorePath(
        string propertyName,
        string value,
        JsonNode parent,
        ZipArchive archive,
        string resourceRoot,
        ref int restoredResources,
        ref int clearedGameFolders,
        ref int unresolvedPaths)
    {
        if (value.StartsWith(ResourcePrefix, StringComparison.Ordinal))
        {
            string relative = value.Substring(ResourcePrefix.Length).Replace('/', Path.DirectorySeparatorChar);
            // Only tokens under "resources/" are accepted.
            if (!relative.StartsWith($"resources{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El paquete contiene una ruta de recurso no válida.");

            ZipArchiveEntry entry = FindEntry(archive, value.Substring(ResourcePrefix.Length))
                                  ?? throw new InvalidDataException("Falta un recurso incluido en la configuración.");
            string target = SafeCombine(resourceRoot, relative.Substring($"resources{Path.DirectorySeparatorChar}".Length));
            if (!File.Exists(target))
            {
                ExtractAtomic(entry, target);
                restoredResources++;
            }

            return target;
        }

        const string catalogPrefix = "Catalogs/";
        // Resolved against the running app's Catalogs folder; when that file is absent the
        // property is nulled and counted unresolved.
        if (value.StartsWith(catalogPrefix, StringComparison.OrdinalIgnoreCase))
        {
            string relative = value.Substring(catalogPrefix.Length).Replace('/', Path.DirectorySeparatorChar);
            string target = SafeCombine(Path.Combine(_appBaseDirectory, "Catalogs"), relative);
            if (File.Exists(target))
                return target;

            unresolvedPaths++;
            return null;
        }

        // Relative paths and plain text such as names pass through unchanged.
        if (!Path.IsPathFullyQualified(value))
            return value;

        // A folder is kept only if it exists on this machine; otherwise the value is cleared and
        // counted as a cleared game folder, not as unresolved.
        if (string.Equals(propertyName, "DirectoryPath", StringComparison.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(value))
                clearedGameFolders++;
            return Directory.Exists(value) ? value : null;
        }

        if (File.Exists(value))
            return value;

        // An absolute path from another machine that contains a catalog folder segment is remapped
        // to this app's Catalogs copy when one exists.
        string? catalogRelative = TryGetCatalogRelativePath(value);
        if (catalogRelative is not null)
        {
            string target = SafeCombine(Path.Combine(_appBaseDirectory, "Catalogs"), catalogRelative);
            if (File.Exists(target))
                return target;
        }

        // When a sibling property ending in "Reference" holds an object, the missing local path is
        // kept and not counted.
        if (HasCloudMediaReference(parent))
            return value;

        unresolvedPaths++;
        return null;
    }

    /// <summary>
    /// Tries the catalog folders in the listed order and finds the last "\&lt;folder&gt;\" segment
    /// of each in the path. It returns the path from that folder name onward if the same file
    /// exists under the app's Catalogs folder. Example: "D:\x\gift_icons\rose.png" gives
    /// "gift_icons\rose.png" when "&lt;app&gt;\Catalogs\gift_icons\rose.png" exists. The result
    /// uses the native separator.
    /// </summary>
    private string? TryGetCatalogRelativePath(string fullPath)
    {
        string normalized = fullPath.Replace('/', Path.DirectorySeparatorChar);
        string[] catalogDirectories =
        {
            "gift_icons",
            "pvz_entity_icons",
            "mario_kart_icons",
            "bbr2_icons",
            "crash_icons",
            "mario_strikers_icons",
            "roblox_parque_icons",
            "roblox_carrera_icons",
            "roblox_batalla_icons",
            "roblox_bolera_icons",
            "camionlive_icons",
            "asediolive_icons"
        };

        foreach (string catalogDirectory in catalogDirectories)
        {
            string marker = $"{Path.DirectorySeparatorChar}{catalogDirectory}{Path.DirectorySeparatorChar}";
            int markerIndex = normalized.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
                continue;

            string? fileName = normalized.Substring(markerIndex + 1);
            if (File.Exists(Path.Combine(_appBaseDirectory, "Catalogs", fileName)))
                return fileName;
        }

        return null;
    }

    /// <summary>
    /// Reuses Export, so the backup is itself an importable package; its name carries the local
    /// time to the second.
    /// </summary>
    private string CreateBackup()
    {
        string resetRoot = Path.Combine(ActiveLocalRoot(), "ConfigurationBackups");
        Directory.CreateDirectory(resetRoot);
        string path = Path.Combine(resetRoot, $"antes-de-importar-{DateTime.Now:yyyyMMdd-HHmmss}.dlgconfig");
        Export(path);
        return path;
    }

    /// <summary>
    /// SourcePath doubles as the import target, so Import writes back exactly where Export reads;
    /// the paths are recomputed on each enumeration.
    /// </summary>
    private IEnumerable<ConfigurationFile> ConfigurationFiles()
    {
        yield return new(ProjectConfigurationPath("SyreMex", "app-state.json"), "config/project/app-state.json");
        yield return new(ProjectConfigurationPath("SelvaLix", "alerts", "general-alert-groups.json"), "config/project/general-alert-groups.json");
        yield return new(ProjectConfigurationPath("SelvaLix", "alerts", "challenge-alerts.json"), "config/project/challenge-alerts.json");
        yield return new(ProjectConfigurationPath("SelvaLix", "overlays", "designs.json"), "config/project/overlay-designs.json");
        foreach (string fileName in LocalConfigurationFiles)
            yield return new(Path.Combine(ActiveLocalRoot(), fileName), "config/local/" + fileName);
    }

    private string ActiveLocalRoot() => _useAccountProfile
        ? AccountProfileStorage.LocalPath()
        : _localRoot;

    private string ProjectConfigurationPath(params string[] parts) => _useAccountProfile
        ? AccountProfileStorage.ProjectPath(parts)
        : parts.Aggregate(Path.Combine(_projectRoot, "UserData"), Path.Combine);

    /// <summary>
    /// Only string values reach transform, and its return replaces the value in place, with null
    /// stored as JSON null. Keys are copied to an array first because assigning obj[key] while
    /// enumerating the object would break the enumeration. Array elements get an empty property
    /// name and the array as parent, so neither the DirectoryPath rule nor HasCloudMediaReference
    /// applies to them.
    /// </summary>
    private static void RewriteJson(JsonNode node, Func<string, string, JsonNode, string?> transform)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (string key in obj.Select(pair => pair.Key).ToArray())
                {
                    JsonNode? child = obj[key];
                    // TryGetValue<string> succeeds only for JSON strings, so numbers and booleans
                    // are left alone.
                    if (child is JsonValue value && value.TryGetValue<string>(out string? text))
                        obj[key] = transform(key, text, obj);
                    else if (child is not null)
                        RewriteJson(child, transform);
                }
                break;
            case JsonArray array:
                for (int index = 0; index < array.Count; index++)
                {
                    JsonNode? child = array[index];
                    if (child is JsonValue value && value.TryGetValue<string>(out string? text))
                        array[index] = transform(string.Empty, text, array);
                    else if (child is not null)
                        RewriteJson(child, transform);
                }
                break;
        }
    }

    /// <summary>
    /// True only when the parent is an object with some property whose name ends in "Reference" and
    /// whose value is a JSON object.
    /// </summary>
    private static bool HasCloudMediaReference(JsonNode parent) =>
        parent is JsonObject obj && obj.Any(pair =>
            pair.Key.EndsWith("Reference", StringComparison.OrdinalIgnoreCase)
            && pair.Value is JsonObject);

    /// <summary>
    /// Writes to a sibling temp file and then moves it over the target, so readers see either the
    /// old content or the new content.
    /// </summary>
    private static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, content);
        File.Move(temporary, path, overwrite: true);
    }

    private static void WriteTextEntry(ZipArchive archive, string path, string content)
    {
        ZipArchiveEntry entry = archive.CreateEntry(path, CompressionLevel.Optimal);
        using var stream = new StreamWriter(entry.Open());
        stream.Write(content);
    }

    private static string ReadTextEntry(ZipArchiveEntry entry)
    {
        using var stream = new StreamReader(entry.Open());
        return stream.ReadToEnd();
    }

    private static void AddFileEntry(ZipArchive archive, string sourcePath, string entryPath)
    {
        // Backslashes become forward slashes so entry names match what FindEntry and the overlay
        // filter look for.
        ZipArchiveEntry entry = archive.CreateEntry(entryPath.Replace('\\', '/'), CompressionLevel.Optimal);
        using FileStream input = File.OpenRead(sourcePath);
        using Stream output = entry.Open();
        input.CopyTo(output);
    }

    private static void ExtractAtomic(ZipArchiveEntry entry, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string temporary = destination + ".tmp";
        using (Stream input = entry.Open())
        using (FileStream output = File.Create(temporary))
        {
            input.CopyTo(output);
        }

        // Uses the same temp-then-move step as WriteAtomic, after the streams are closed.
        File.Move(temporary, destination, overwrite: true);
    }

    /// <summary>
    /// Compares full entry names case-insensitively, and the first match wins.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string path)
    {
        string normalized = path.Replace('\\', '/');
        return archive.Entries.FirstOrDefault(entry => string.Equals(entry.FullName, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves relativePath under root and rejects any result outside it, so "..\..\x.png" throws.
    /// The trailing separator stops a sibling such as "C:\root2" from passing a check against
    /// "C:\root".
    /// </summary>
    private static string SafeCombine(string root, string relativePath)
    {
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(Path.Combine(prefix, relativePath));
        if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El paquete contiene una ruta no segura.");

        return candidate;
    }

    private static string FindProjectRoot() => AccountProfileStorage.FindProjectRoot();

    /// <summary>
    /// TargetPath is just SourcePath, so each file is restored to the path it was exported from.
    /// </summary>
    private sealed record ConfigurationFile(string SourcePath, string PackagePath)
    {
        public string TargetPath => SourcePath;
    }
}
