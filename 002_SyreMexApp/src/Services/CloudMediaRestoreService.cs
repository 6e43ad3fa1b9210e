/*
 * Walks each assignment's alert media paths and its sound path. Each one is resolved to a cloud
 * asset, and its locally cached file is fetched or reused through the cache service. The result is
 * written back into the assignment. A stored CloudMediaReference is turned straight into an asset.
 * Otherwise the service lists the official and personal scopes once per instance and looks for an
 * asset whose cached path matches the old path. Rebound items and items that still lack a file are
 * counted for the caller.
 */
using System.IO;
using SyreMex.App.ViewModels;

namespace SyreMex.App.Services;

/// <summary>
/// Rebinds persisted local paths to cloud assets and refreshes their cached files.
/// A stored asset reference is reused; legacy paths without a reference are matched
/// against the cached file names of the listed assets.
/// </summary>
public sealed class CloudMediaRestoreService(SelvaLixLibraryClient library, CloudMediaCacheService cache)
{
    private readonly SelvaLixLibraryClient library = library;
    private readonly CloudMediaCacheService cache = cache;
    /// <summary>
    /// Combined official-then-personal asset list, filled on first legacy lookup and reused for the
    /// life of this instance without refresh.
    /// </summary>
    private IReadOnlyList<CloudAssetItem>? _assets;

    /// <summary>
    /// Returns how many items were rebound and how many neither resolved nor exist on disk.
    /// Assignments are processed one after another, awaiting each item in turn.
    /// </summary>
    public async Task<CloudMediaRestoreResult> RestoreAsync(
        IEnumerable<AssignmentListItem> assignments,
        CancellationToken cancellationToken = default)
    {
        var restored = 0;
        var unresolved = 0;

        foreach (var assignment in assignments)
        {
            // Works on copies so the assignment is only touched through SetAlertMedia, and only
            // when something changed.
            var mediaPaths = assignment.AlertMediaPaths.ToArray();
            var mediaReferences = assignment.AlertMediaReferences.ToArray();
            var changed = false;

            for (var index = 0; index < mediaPaths.Length; index++)
            {
                // The reference list may be shorter than the path list, as with paths saved before
                // references existed; missing slots count as no reference.
                var existingReference = index < mediaReferences.Length ? mediaReferences[index] : null;
                var result = await RestoreOneAsync(mediaPaths[index], existingReference, cancellationToken);
                if (result.Reference == null)
                {
                    // An unmatched path that still exists locally is left as is and not counted as
                    // unresolved.
                    if (!File.Exists(mediaPaths[index])) unresolved++;
                    continue;
                }

                mediaPaths[index] = result.Path;
                // Grows the reference array to match the paths. Slots for later unresolved items
                // stay null.
                if (index >= mediaReferences.Length) Array.Resize(ref mediaReferences, mediaPaths.Length);
                mediaReferences[index] = result.Reference;
                changed |= result.Changed;
                if (result.Changed) restored++;
            }

            if (changed) assignment.SetAlertMedia(mediaPaths, mediaReferences);

            if (string.IsNullOrWhiteSpace(assignment.SoundFilePath)) continue;
            // The sound file goes through the same resolution as the alert media and is counted
            // the same way.
            var sound = await RestoreOneAsync(
                assignment.SoundFilePath,
                assignment.SoundMediaReference,
                cancellationToken);
            if (sound.Reference != null)
            {
                if (sound.Changed) restored++;
                assignment.SoundFilePath = sound.Path;
                assignment.SoundMediaReference = sound.Reference;
            }
            else if (!File.Exists(assignment.SoundFilePath))
            {
                unresolved++;
            }
        }

        return new CloudMediaRestoreResult(restored, unresolved);
    }

    /// <summary>Rebinds one alert item by its cloud reference and refreshes
    /// its cached file. This is the single-file counterpart of the bulk restore.</summary>
    public async Task<CloudMediaItemRestoreResult> RestoreItemAsync(
        string path,
        CloudMediaReference? reference,
        CancellationToken cancellationToken = default)
    {
        // With neither a path nor a reference there is nothing to resolve, so this returns an
        // empty, unchanged, not-unresolved result without listing assets.
        if (string.IsNullOrWhiteSpace(path) && reference == null)
        {
            return new CloudMediaItemRestoreResult(string.Empty, null, false, false);
        }

        var result = await RestoreOneAsync(path, reference, cancellationToken);
        return new CloudMediaItemRestoreResult(
            result.Path,
            result.Reference,
            result.Changed,
            result.Reference == null && !string.IsNullOrWhiteSpace(path) && !File.Exists(path));
    }

    private async Task<RestoreOneResult> RestoreOneAsync(
        string path,
        CloudMediaReference? reference,
        CancellationToken cancellationToken)
    {
        // A stored reference skips the listing entirely. Only reference-less paths trigger the
        // legacy search.
        var asset = reference?.ToAsset() ?? await FindLegacyAssetAsync(path, cancellationToken);
        if (asset == null) return new RestoreOneResult(path, null, false);

        var restoredPath = await cache.GetOrDownloadAsync(library, asset, cancellationToken);
        var nextReference = reference ?? CloudMediaReference.FromAsset(asset);
        // Changed is true if the cache path differs ignoring case, or if the reference was newly
        // created. For example, "C:\M\a.png" versus "c:\m\A.PNG" with an existing reference gives
        // false.
        var changed = !string.Equals(path, restoredPath, StringComparison.OrdinalIgnoreCase) || reference == null;
        return new RestoreOneResult(restoredPath, nextReference, changed);
    }

    private async Task<CloudAssetItem?> FindLegacyAssetAsync(string path, CancellationToken cancellationToken)
    {
        // The first match wins. Because official assets precede personal ones in the list, an
        // official asset is chosen when both match.
        return (await AssetsAsync(cancellationToken))
            .FirstOrDefault(asset => cache.MatchesCachedPath(asset, path));
    }

    private async Task<IReadOnlyList<CloudAssetItem>> AssetsAsync(CancellationToken cancellationToken)
    {
        // Both listings run only on the first call; later calls reuse the stored array.
        if (_assets != null) return _assets;
        var official = await library.ListAsync("official", null, cancellationToken);
        var personal = await library.ListAsync("personal", null, cancellationToken);
        _assets = official.Concat(personal).ToArray();
        return _assets;
    }

    private sealed record RestoreOneResult(string Path, CloudMediaReference? Reference, bool Changed);
}

public sealed record CloudMediaRestoreResult(int RestoredCount, int UnresolvedCount);

/// <summary>Outcome of restoring one alert item</summary>
/// <param name="Path">Cached local path</param>
/// <param name="Reference">Resolved cloud reference (null when unresolved)</param>
/// <param name="Changed">Whether the path or the reference was rebound</param>
/// <param name="Unresolved">True when no cloud asset matched and the given path does not exist</param>
public sealed record CloudMediaItemRestoreResult(
    string Path,
    CloudMediaReference? Reference,
    bool Changed,
    bool Unresolved);
