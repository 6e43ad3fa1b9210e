namespace SyreMex.App.Services;

/// <summary>
/// Maps overlay server paths to the plan feature that serves them, so a layer blocked by the
/// account's plan (AccountLimitsSnapshot.BlockedLayers, or "games" when no groups are allowed) can
/// be closed at the server.
/// </summary>
public static class PlanFeatureRoutes
{
    /// <summary>
    /// A route ending in "/" matches every path below it; any other route matches only itself.
    /// The media and congratulations pages share the "presentation" poll.
    /// </summary>
    private static readonly (string Route, string Feature)[] Routes =
    [
        ("/alerts/game/", "games"),
        ("/layers/overlay/", "games"),
        ("/overlay-design/", "games"),
        ("/layers/roblox", "games"),
        ("/park/roblox", "games"),
        ("/layers/race/", "games"),
        ("/race/state", "games"),
        ("/layers/battle/", "games"),
        ("/battle/state", "games"),
        ("/alerts/challenge", "challenges"),
        ("/challenges/", "challenges"),
        ("/layers/victories", "victory-defeat"),
        ("/score/victories", "victory-defeat"),
        ("/layers/media", "free-media"),
        ("/free-media/poll", "free-media"),
        ("/layers/congratulations", "congratulations"),
        ("/congratulations/poll", "congratulations"),
        ("/presentation/poll", "presentation"),
        ("/layers/tts", "tts"),
        ("/tts/", "tts")
    ];

    /// <summary>
    /// The feature key for the path, compared without case; null for paths open to every plan.
    /// </summary>
    public static string? FeatureForPath(string path)
    {
        var value = path.TrimEnd('/');
        foreach (var (route, feature) in Routes)
        {
            if (route.EndsWith('/')
                    ? value.StartsWith(route, StringComparison.OrdinalIgnoreCase)
                    : value.Equals(route, StringComparison.OrdinalIgnoreCase))
                return feature;
        }
        return null;
    }
}
