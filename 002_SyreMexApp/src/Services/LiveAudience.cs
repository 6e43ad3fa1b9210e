using SyreMex.Core.Live;

namespace SyreMex.App.Services;

/// <summary>
/// Who may trigger an assignment: its audience keys, their labels and summaries, the "Users" list,
/// and the check of one live event against them.
/// </summary>
public static class LiveAudience
{
    public static IReadOnlyList<(string Key, string Label)> Options { get; } =
    [
        ("Anyone", "Cualquier espectador"),
        ("Followers", "Seguidores"),
        ("Friends", "Amigos"),
        ("Users", "Usuarios específicos"),
        ("SuperFans", "Super Fans"),
        ("TopDonors", "Top donadores")
    ];

    /// <summary>The matching key in its own casing; a missing or unknown value is "Anyone".</summary>
    public static string Normalize(string? audience) =>
        Options.FirstOrDefault(option => string.Equals(option.Key, audience?.Trim(), StringComparison.OrdinalIgnoreCase)).Key ?? "Anyone";

    /// <summary>
    /// Names separated by commas, semicolons or white space, without the leading "@", each kept
    /// once whatever its letter case.
    /// </summary>
    public static IReadOnlyList<string> ParseUsers(string? users) =>
        (users ?? string.Empty)
            .Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(user => user.TrimStart('@'))
            .Where(user => user.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>Empty for "Anyone", so the event's own summary stays as it is.</summary>
    public static string Summary(string? audience, string? users) => Normalize(audience) switch
    {
        "Followers" => "Solo seguidores",
        "Friends" => "Solo amigos",
        "Users" => "Solo " + string.Join(", ", ParseUsers(users).Select(user => "@" + user)),
        "SuperFans" => "Solo Super Fans",
        "TopDonors" => "Solo top donadores",
        _ => string.Empty
    };

    /// <summary>
    /// A follow event counts as coming from a follower. "Users" compares the event's handle with
    /// the list, ignoring "@" and letter case.
    /// </summary>
    public static bool Allows(string? audience, string? users, NormalizedLiveEvent liveEvent) => Normalize(audience) switch
    {
        "Followers" => liveEvent.IsFollower || liveEvent.IsFriend || liveEvent.Type == LiveEventType.Follow,
        "Friends" => liveEvent.IsFriend,
        "Users" => ParseUsers(users).Contains((liveEvent.UserHandle ?? string.Empty).Trim().TrimStart('@'), StringComparer.OrdinalIgnoreCase),
        "SuperFans" => liveEvent.IsSuperFan,
        "TopDonors" => liveEvent.IsTopDonor,
        _ => true
    };
}
