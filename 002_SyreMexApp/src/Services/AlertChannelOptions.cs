
/*
 * Lists the two game and three general alert channels for selection, maps a chosen number to its
 * AlertChannel, and gives each channel's poll path.
 */
namespace SyreMex.App.Services;

public sealed record AlertChannelOption(int Number, string Name);

public static class AlertChannels
{
    public static IReadOnlyList<AlertChannelOption> GameOptions { get; } =
    [
        new(1, "Alerta de juego 1"),
        new(2, "Alerta de juego 2")
    ];

    public static IReadOnlyList<AlertChannelOption> GeneralOptions { get; } =
    [
        new(1, "Alerta general 1"),
        new(2, "Alerta general 2"),
        new(3, "Alerta general 3")
    ];

    /// <summary>
    /// Out-of-range numbers clamp to the nearest channel: 0 gives Game1 and 5 gives Game2.
    /// </summary>
    public static AlertChannel Game(int number) => Math.Clamp(number, 1, 2) == 1
        ? AlertChannel.Game1
        : AlertChannel.Game2;

    public static AlertChannel General(int number) => Math.Clamp(number, 1, 3) switch
    {
        1 => AlertChannel.General1,
        2 => AlertChannel.General2,
        _ => AlertChannel.General3
    };

    /// <summary>
    /// General3 and any value not listed fall to the general 3 path.
    /// </summary>
    public static string PollPath(AlertChannel channel) => channel switch
    {
        AlertChannel.Game1 => "/alerts/game/1/poll",
        AlertChannel.Game2 => "/alerts/game/2/poll",
        AlertChannel.General1 => "/alerts/general/1/poll",
        AlertChannel.General2 => "/alerts/general/2/poll",
        _ => "/alerts/general/3/poll"
    };
}
