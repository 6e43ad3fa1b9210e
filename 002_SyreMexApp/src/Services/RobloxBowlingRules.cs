/*
 * Holds the bowling belt timing, win goal and round length, and repairs out-of-range values
 * through Normalized before Payload maps them into the snake_case JSON record. Normalized returns
 * a new record and leaves the original unchanged.
 */
using System.Text.Json.Serialization;

namespace SyreMex.App.Services;

/// <summary>The belt timing, win goal and round length for bowling.</summary>
public sealed record RobloxBowlingRules(
    int BeltMinSeconds = 3,
    int BeltMaxSeconds = 5,
    int WinGoal = 20,
    int RoundSeconds = 180)
{
    /// <summary>
    /// Upper limits for Normalized. Belt times and the win goal are only capped from above, while
    /// round length is clamped at both ends.
    /// </summary>
    public const int MaximumBeltSeconds = 60;
    public const int MaximumWinGoal = 1000;
    public const int MinimumRoundSeconds = 10;
    public const int MaximumRoundSeconds = 3600;
    public static RobloxBowlingRules Default { get; } = new();

    /// <summary>
    /// Any field at zero or below falls back to its Default value instead of being clamped. For
    /// example, RoundSeconds 0 becomes 180, while RoundSeconds 5 becomes 10.
    /// </summary>
    public RobloxBowlingRules Normalized()
    {
        var minimum = BeltMinSeconds <= 0
            ? Default.BeltMinSeconds
            : Math.Min(BeltMinSeconds, MaximumBeltSeconds);
        var maximum = BeltMaxSeconds <= 0
            ? Default.BeltMaxSeconds
            : Math.Min(BeltMaxSeconds, MaximumBeltSeconds);
        var goal = WinGoal <= 0
            ? Default.WinGoal
            : Math.Min(WinGoal, MaximumWinGoal);
        var round = RoundSeconds <= 0
            ? Default.RoundSeconds
            : Math.Clamp(RoundSeconds, MinimumRoundSeconds, MaximumRoundSeconds);
        // BeltMaxSeconds is raised to at least the normalized minimum. For example, min 0 and max
        // 2 give a minimum of 3 (the default), so the max becomes 3.
        return this with
        {
            BeltMinSeconds = minimum,
            BeltMaxSeconds = Math.Max(minimum, maximum),
            WinGoal = goal,
            RoundSeconds = round
        };
    }

    /// <summary>
    /// Copies the fields as they are, so call Normalized first if the values have not been checked.
    /// </summary>
    public RobloxBowlingPayload Payload() =>
        new(BeltMinSeconds, BeltMaxSeconds, WinGoal, RoundSeconds);
}

/// <summary>The JSON shape of the bowling rules.</summary>
public sealed record RobloxBowlingPayload(
    [property: JsonPropertyName("belt_min")] int BeltMin,
    [property: JsonPropertyName("belt_max")] int BeltMax,
    [property: JsonPropertyName("win_goal")] int WinGoal,
    [property: JsonPropertyName("round_seconds")] int RoundSeconds);
