/*
 * Immutable snapshot of one cloud asset's identity, naming, type and size fields. It converts both
 * ways with CloudAssetItem so that a stored reference can stand in for a listed asset when the
 * cached file is rebuilt.
 */
namespace SyreMex.App.Services;

/// <summary>
/// An immutable pointer to one cloud asset, keeping the details needed to
/// populate the local cache.
/// </summary>
public sealed record CloudMediaReference(
    string Id,
    string Scope,
    string DisplayName,
    string OriginalFileName,
    string MediaType,
    string MimeType,
    string Extension,
    long SizeBytes)
{
    /// <summary>
    /// Copies the eight identity, naming, type and size fields from the asset. The asset's last two
    /// constructor values are not kept here.
    /// </summary>
    public static CloudMediaReference FromAsset(CloudAssetItem asset)
    {
        return new CloudMediaReference(
            asset.Id,
            asset.Scope,
            asset.DisplayName,
            asset.OriginalFileName,
            asset.MediaType,
            asset.MimeType,
            asset.Extension,
            asset.SizeBytes);
    }

    /// <summary>
    /// Builds an asset from the stored fields alone. The two values the reference does not keep are
    /// filled with DateTimeOffset.MinValue and an empty string, so a round trip through FromAsset
    /// does not preserve them.
    /// </summary>
    public CloudAssetItem ToAsset()
    {
        return new CloudAssetItem(
            Id,
            Scope,
            DisplayName,
            OriginalFileName,
            MediaType,
            MimeType,
            Extension,
            SizeBytes,
            DateTimeOffset.MinValue,
            string.Empty);
    }
}
