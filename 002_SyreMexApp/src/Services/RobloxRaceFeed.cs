namespace SyreMex.App.Services;

/// <summary>Someone shown in a feed banner; UserId is null when the game sent no readable id.</summary>
public sealed record RobloxRaceFeedPerson(long? UserId, string Name);

/// <summary>
/// One feed banner: who acted, on whom, who blocked it, when, and the combo count and life gained
/// (battle only).
/// </summary>
public sealed record RobloxRaceFeedItem(
    long Id,
    string Kind,
    RobloxRaceFeedPerson Actor,
    IReadOnlyList<RobloxRaceFeedPerson> Targets,
    IReadOnlyList<RobloxRaceFeedPerson> Blocked,
    DateTimeOffset At,
    int Count,
    int? Life);
