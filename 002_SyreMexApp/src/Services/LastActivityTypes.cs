/*
 * Defines the stored last-activity entry and converts the six activity kinds to and from lowercase
 * string keys, with a fixed list of all kinds for iteration.
 */
namespace SyreMex.App.Services;

public sealed record LastActivityEntry(string DisplayName, string? AvatarUrl);

public static class LastActivityKinds
{
    /// <summary>
    /// Inverse of TryParse for the six kinds; any other value maps to "chatter".
    /// </summary>
    public static string Key(LastActivityKind kind) => kind switch
    {
        LastActivityKind.Follower => "follower",
        LastActivityKind.Gifter => "gifter",
        LastActivityKind.Like => "like",
        LastActivityKind.Share => "share",
        LastActivityKind.Subscriber => "subscriber",
        _ => "chatter"
    };

    public static bool TryParse(string value, out LastActivityKind kind)
    {
        // Matching ignores case, so "Gifter" parses to Gifter and returns true. An unknown value
        // returns false and leaves kind set to Follower.
        var normalized = value.ToLowerInvariant();
        kind = normalized switch
        {
            "follower" => LastActivityKind.Follower,
            "gifter" => LastActivityKind.Gifter,
            "like" => LastActivityKind.Like,
            "share" => LastActivityKind.Share,
            "chatter" => LastActivityKind.Chatter,
            "subscriber" => LastActivityKind.Subscriber,
            _ => LastActivityKind.Follower
        };
        return normalized is "follower" or "gifter" or "like" or "share" or "chatter" or "subscriber";
    }

    /// <summary>
    /// Lists the six kinds in a fixed order for callers that iterate over them.
    /// </summary>
    public static IReadOnlyList<LastActivityKind> All { get; } =
    [
        LastActivityKind.Follower, LastActivityKind.Gifter, LastActivityKind.Like,
        LastActivityKind.Share, LastActivityKind.Chatter, LastActivityKind.Subscriber
    ];
}
