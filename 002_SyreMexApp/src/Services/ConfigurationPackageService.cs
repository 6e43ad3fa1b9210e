/*
 * Defines immutable result and manifest records for configuration packages: a manifest that counts
 * configuration files, resource files and resource bytes, plus the summaries returned after an
 * export or an import.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;

namespace SyreMex.App.Services;

public sealed record ConfigurationPackageManifest(
    int PackageVersion,
    string Product,
    DateTimeOffset CreatedAtUtc,
    int ConfigurationFiles,
    int ResourceFiles,
    long ResourceBytes,
    string PrivacyNotice);

public sealed record ConfigurationExportResult(
    string PackagePath,
    int ConfigurationFiles,
    int ResourceFiles,
    long ResourceBytes);

/// <summary>
/// Import counts resources restored, game folders cleared and paths left unresolved, alongside the
/// backup location.
/// </summary>
public sealed record ConfigurationImportResult(
    int ConfigurationFiles,
    int RestoredResources,
    int ClearedGameFolders,
    int UnresolvedPaths,
    string BackupPath);
