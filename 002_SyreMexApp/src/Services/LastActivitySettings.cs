namespace SyreMex.App.Services;

/// <summary>
/// Titles shown on the six "last activity" layers, one per kind.
/// </summary>
public sealed record LastActivitySettings(
    string FollowerTitle,
    string GifterTitle,
    string LikeTitle,
    string ShareTitle,
    string ChatterTitle,
    string SubscriberTitle)
{
    public static LastActivitySettings Default => new(
        "Último seguidor",
        "Último donador",
        "Último Me gusta",
        "Último compartido",
        "Último comentario",
        "Último suscriptor");

    public string Title(LastActivityKind kind) => kind switch
    {
        LastActivityKind.Follower => FollowerTitle,
        LastActivityKind.Gifter => GifterTitle,
        LastActivityKind.Like => LikeTitle,
        LastActivityKind.Share => ShareTitle,
        LastActivityKind.Subscriber => SubscriberTitle,
        _ => ChatterTitle
    };

    /// <summary>
    /// Titles are trimmed; a blank or missing title gets its default.
    /// </summary>
    public LastActivitySettings Normalize()
    {
        var defaults = Default;
        return new(
            OrDefault(FollowerTitle, defaults.FollowerTitle),
            OrDefault(GifterTitle, defaults.GifterTitle),
            OrDefault(LikeTitle, defaults.LikeTitle),
            OrDefault(ShareTitle, defaults.ShareTitle),
            OrDefault(ChatterTitle, defaults.ChatterTitle),
            OrDefault(SubscriberTitle, defaults.SubscriberTitle));
    }

    private static string OrDefault(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
