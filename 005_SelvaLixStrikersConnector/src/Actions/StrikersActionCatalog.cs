/*
 * Maps the action keys that requests carry to what the executor runs: item grants, score changes,
 * item clears and clock changes. Each of the nine items in the table yields two keys, one for the
 * streamer's team and one for the rival, so the power-up map holds eighteen entries next to three
 * score keys, two clear keys and four clock keys. Every lookup ignores case. Keys lists all of
 * them in sorted order, and Contains tells whether any table knows a key.
 */
using SelvaLix.StrikersConnector.Memory;

namespace SelvaLix.StrikersConnector.Actions;

public static class StrikersActionCatalog
{
    public const string ClearOwnItemKey = "strikers_item_clear";
    public const string ClearRivalItemKey = "strikers_rival_item_clear";
    public const string TimeAddKey = "strikers_time_add";
    public const string TimeSubtractKey = "strikers_time_subtract";
    public const string TimeFreezeKey = "strikers_time_freeze";
    public const string PeriodEndKey = "strikers_period_end";
    /// <summary>
    /// Seconds moved by each add or subtract time action.
    /// </summary>
    public const float TimeStepSeconds = 15f;
    /// <summary>
    /// Length of one freeze, so ten seconds per request.
    /// </summary>
    public const int FreezeMilliseconds = 10000;

    /// <summary>
    /// The slug becomes the tail of both keys built for the item.
    /// </summary>
    static readonly (StrikersPowerUp PowerUp, string Slug)[] Items =
    {
        (StrikersPowerUp.GreenShell, "green_shell"),
        (StrikersPowerUp.RedShell, "red_shell"),
        (StrikersPowerUp.SpinyShell, "spiny_shell"),
        (StrikersPowerUp.FreezeShell, "freeze_shell"),
        (StrikersPowerUp.Banana, "banana"),
        (StrikersPowerUp.Bobomb, "bobomb"),
        (StrikersPowerUp.ChainChomp, "chain_chomp"),
        (StrikersPowerUp.Mushroom, "mushroom"),
        (StrikersPowerUp.Star, "star"),
    };

    public static readonly IReadOnlyDictionary<string, StrikersPowerUpAction> PowerUps = BuildPowerUps();

    static Dictionary<string, StrikersPowerUpAction> BuildPowerUps()
    {
        Dictionary<string, StrikersPowerUpAction> map = new(StringComparer.OrdinalIgnoreCase);
        foreach ((StrikersPowerUp powerUp, string slug) in Items)
        {
            // For example "banana" gives "strikers_item_banana" for the streamer's team and
            // "strikers_rival_banana" with the rival flag set.
            map[$"strikers_item_{slug}"] = new StrikersPowerUpAction(powerUp, false);
            map[$"strikers_rival_{slug}"] = new StrikersPowerUpAction(powerUp, true);
        }

        return map;
    }

    /// <summary>
    /// "strikers_goal_steal" takes one goal from the streamer's own team; the executor clamps the
    /// result to 0 through 99.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, StrikersScoreAction> Scores =
        new Dictionary<string, StrikersScoreAction>(StringComparer.OrdinalIgnoreCase)
        {
            ["strikers_goal_for"] = new StrikersScoreAction(false, 1),
            ["strikers_goal_against"] = new StrikersScoreAction(true, 1),
            ["strikers_goal_steal"] = new StrikersScoreAction(false, -1),
        };

    public static readonly IReadOnlySet<string> ClockKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            TimeAddKey,
            TimeSubtractKey,
            TimeFreezeKey,
            PeriodEndKey,
        };

    public static readonly IReadOnlySet<string> ClearKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ClearOwnItemKey,
            ClearRivalItemKey,
        };

    /// <summary>
    /// Static initializers run in text order, so this list must stay below the four tables it reads
    /// or it would see them still null.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } = PowerUps.Keys
        .Concat(Scores.Keys)
        .Concat(ClearKeys)
        .Concat(ClockKeys)
        .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// The executor calls this before taking its lock, so unknown keys are turned away without
    /// waiting.
    /// </summary>
    public static bool Contains(string key) =>
        PowerUps.ContainsKey(key) || Scores.ContainsKey(key) ||
        ClearKeys.Contains(key) || ClockKeys.Contains(key);
}
