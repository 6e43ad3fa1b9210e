using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyreMex.App.Services;

/// <summary>
/// Local copies of cloud library assets, one file per asset named "name--&lt;16 hex&gt;.ext",
/// where the hex digits identify the asset by scope and id.
/// </summary>
public sealed class CloudMediaCacheService
{
    /// <summary>The copies live under the user's local app data, shared by every account.</summary>
    private readonly string _directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvaLix", "cloud-media");

    /// <summary>
    /// Returns the cached copy, downloading it first when it is missing or its size differs from
    /// the asset's.
    /// </summary>
    public async Task<string> GetOrDownloadAsync(
        SelvaLixLibraryClient library,
        CloudAssetItem asset,
        CancellationToken cancellationToken = default)
    {
        var path = CachedPath(asset);
        if (IsComplete(path, asset)) return path;

        Directory.CreateDirectory(_directory);
        // The download goes to its own temporary name, so a broken or concurrent download never
        // leaves a half file under the cached name.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await library.DownloadAsync(asset, temporary, cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return path;
    }

    /// <summary>Copies a file just uploaded as <paramref name="asset"/> into the cache, so it needs no download.</summary>
    public async Task StoreLocalCopyAsync(
        CloudAssetItem asset,
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        var path = CachedPath(asset);
        Directory.CreateDirectory(_directory);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var destination = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                await source.CopyToAsync(destination, cancellationToken);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// True when the file name of <paramref name="path"/> carries this asset's hex suffix, in any
    /// folder; the name before the suffix may differ.
    /// </summary>
    public bool MatchesCachedPath(CloudAssetItem asset, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var name = Path.GetFileNameWithoutExtension(path);
        return name.EndsWith("--" + AssetKey(asset.Scope, asset.Id), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>16 lower-case hex digits from the SHA-256 of "scope/id".</summary>
    internal static string AssetKey(string scope, string id)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(scope + "/" + id));
        return Convert.ToHexStringLower(hash, 0, 8);
    }

    private string CachedPath(CloudAssetItem asset)
    {
        var name = asset.DisplayName.Trim();
        if (name.Length > 60) name = name[..60].TrimEnd();
        if (name.Length == 0) name = "media";
        // The server's extension may come with or without its dot; the original file name's
        // extension stands in when it is empty.
        var extension = string.IsNullOrWhiteSpace(asset.Extension)
            ? Path.GetExtension(asset.OriginalFileName)
            : "." + asset.Extension.Trim().TrimStart('.');
        var fileName = $"{name}--{AssetKey(asset.Scope, asset.Id)}{extension.ToLowerInvariant()}";
        // Characters a file name cannot hold, path separators among them, become underscores.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(invalid, '_');
        return Path.Combine(_directory, fileName);
    }

    /// <summary>An unknown size (0 or less) accepts any existing copy.</summary>
    private static bool IsComplete(string path, CloudAssetItem asset)
    {
        if (!File.Exists(path)) return false;
        return asset.SizeBytes <= 0 || new FileInfo(path).Length == asset.SizeBytes;
    }
}
