namespace SyreMex.App.Services;

/// <summary>Upload limits the library API publishes at v1/media-policy.</summary>
public sealed record CloudMediaPolicy(CloudMediaSizeLimits MaximumBytes, long PersonalQuotaBytes);

/// <summary>Largest accepted file per media type, in bytes.</summary>
public sealed record CloudMediaSizeLimits(long Image, long Video, long Audio)
{
    /// <summary>Limit for "image", "video" or "audio"; any other type gets 0, so nothing passes.</summary>
    public long For(string mediaType) => mediaType switch
    {
        "image" => Image,
        "video" => Video,
        "audio" => Audio,
        _ => 0
    };
}
