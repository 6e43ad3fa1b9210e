/*
 * Immutable records describing a park's occupancy snapshot with its waiting list, and the outcome
 * of handling a chat message.
 */
namespace SyreMex.App.Services;

public sealed record RobloxParkPerson(string Name, string HeadshotUrl);

public sealed record RobloxParkSnapshot(
    bool Active,
    bool Connected,
    int InsideCount,
    int Capacity,
    RobloxParkPerson? Latest,
    IReadOnlyList<RobloxParkPerson> Waiting,
    int WaitingCount);

public sealed record RobloxChatOutcome(
    RobloxChatStatus Status,
    string? Username = null,
    int Position = 0)
{
    /// <summary>
    /// One shared instance, created once, with a null Username and Position 0.
    /// </summary>
    public static RobloxChatOutcome Ignored { get; } = new(RobloxChatStatus.Ignored);
}
