/*
 * Holds the Roblox bridge configuration: an access token, park, race, battle and bowling place
 * ids, capacities, timers, background order, an optional private server link, and nested battle
 * and bowling rules. Normalized turns any instance into a consistent one. It blanks a malformed
 * token, clamps numbers, fills missing place ids with fixed fallbacks, and normalizes both rule
 * records.
 */
namespace SyreMex.App.Services;

/// <summary>Settings for the Roblox bridge.</summary>
public sealed record RobloxBridgeSettings(
    string Token,
    int Capacity = 30,
    int IdleMinutes = 15,
    long? PlaceId = null,
    string BackgroundOrder = RobloxBridgeSettings.SequentialOrder,
    string? PrivateServerLink = null,
    long? RacePlaceId = null,
    int RaceCapacity = RobloxBridgeSettings.DefaultRaceCapacity,
    int PairsSeconds = RobloxBridgeSettings.DefaultPairsSeconds,
    long? BattlePlaceId = null,
    int BattleCapacity = RobloxBridgeSettings.DefaultBattleCapacity,
    RobloxBattleRules? BattleRules = null,
    long? BowlingPlaceId = null,
    RobloxBowlingRules? BowlingRules = null)
{
    /// <summary>
    /// BackgroundOrder keeps RandomOrder only on an exact, case-sensitive match. Any other string,
    /// including null, becomes SequentialOrder.
    /// </summary>
    public const string SequentialOrder = "sequential";
    public const string RandomOrder = "random";
    public const int MaximumParkCapacity = 48;
    public const int DefaultPairsSeconds = 30;
    public const int MinimumPairsSeconds = 5;
    public const int MaximumPairsSeconds = 300;
    public const int DefaultRaceCapacity = 40;
    public const int DefaultBattleCapacity = 30;
    public const int MaximumBattleCapacity = 40;

    /// <summary>
    /// Fallback place ids that Normalized substitutes when a place id is null or not positive.
    /// </summary>
    public const long BatallaPlaceId = 91122655247799;
    public const long BoleraPlaceId = 131161841385158;

    public const long DiscotecaPlaceId = 107903082674670;
    public const long CarreraPlaceId = 96413370643439;

    /// <summary>A settings value that means the bridge is off.</summary>
    public static RobloxBridgeSettings Inactive { get; } =
        new(string.Empty);

    public RobloxBridgeSettings Normalized()
    {
        var token = Token ?? string.Empty;
        // The token is kept only if it is exactly 32 characters, all lowercase ASCII hex. Anything
        // else, including uppercase hex, becomes the empty string, which matches the token of
        // Inactive.
        if (token.Length != 32 || token.Any(c => !char.IsAsciiHexDigitLower(c))) token = string.Empty;
        // Battle capacity and pairs seconds treat zero or below as "use the default" (30 each).
        // Capacity and race capacity clamp instead, so a Capacity of 0 becomes 1 and a
        // RaceCapacity of 100 becomes 40. The private server link is kept, trimmed, only when
        // RobloxPrivateServerLink.TryParse accepts it; otherwise it is null.
        var settings = this with
        {
            Token = token,
            Capacity = Math.Clamp(Capacity, 1, MaximumParkCapacity),
            IdleMinutes = Math.Clamp(IdleMinutes, 1, 120),
            PlaceId = PlaceId is > 0 ? PlaceId : DiscotecaPlaceId,
            BackgroundOrder = BackgroundOrder == RandomOrder ? RandomOrder : SequentialOrder,
            PrivateServerLink = RobloxPrivateServerLink.TryParse(
                PrivateServerLink, out _, out _) ? PrivateServerLink!.Trim() : null,
            RacePlaceId = RacePlaceId is > 0 ? RacePlaceId : CarreraPlaceId,
            RaceCapacity = Math.Clamp(RaceCapacity, 1, 40),
            PairsSeconds = PairsSeconds <= 0
                ? DefaultPairsSeconds
                : Math.Clamp(PairsSeconds, MinimumPairsSeconds, MaximumPairsSeconds),
            BattlePlaceId = BattlePlaceId is > 0 ? BattlePlaceId : BatallaPlaceId,
            BattleCapacity = BattleCapacity <= 0
                ? DefaultBattleCapacity
                : Math.Clamp(BattleCapacity, 1, MaximumBattleCapacity),
            BattleRules = (BattleRules ?? RobloxBattleRules.Default).Normalized(),
            BowlingPlaceId = BowlingPlaceId is > 0 ? BowlingPlaceId : BoleraPlaceId,
            BowlingRules = (BowlingRules ?? RobloxBowlingRules.Default).Normalized()
        };
        // Null rule records are replaced by their defaults before normalizing, so BattleRules and
        // BowlingRules are never null in the result.
        return settings;
    }
}
