/*
 * Maps viewer action keys to how they run: counter changes become query strings, controller
 * actions become timed button holds, and two keys stand for resets. Keys merges these into one
 * sorted list. Pending holds keys that are known but left out of Keys. All three collections
 * compare keys ignoring case.
 */
using System.Collections.Concurrent;

namespace SelvaLix.CrashConnector.Actions;

public static class CrashActionCatalog
{
    /// <summary>
    /// The reset keys have no query or pad entry, so they reach Keys only through the explicit
    /// Append calls.
    /// </summary>
    public const string ConsoleResetKey = "crash_console_reset";
    public const string MapRestartKey = "crash_map_restart";

    /// <summary>
    /// Each value names a counter op with either a signed delta or an absolute set value.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Queries =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["crash_life_grant"] = "op=lives&delta=1",
            ["crash_life_steal"] = "op=lives&delta=-1",
            ["crash_wumpa_grant"] = "op=wumpa&delta=1",
            ["crash_wumpa_steal"] = "op=wumpa&delta=-1",
            ["crash_wumpa_reset"] = "op=wumpa&set=0",
            ["crash_lives_reset"] = "op=lives&set=0"
        };

    /// <summary>
    /// Every hold lasts 4000 ms, and only CROSS and SQUARE set Repeat.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PadAction> PadHolds =
        new Dictionary<string, PadAction>(StringComparer.OrdinalIgnoreCase)
        {
            ["crash_pad_left"] = new("LEFT", 4000, false),
            ["crash_pad_right"] = new("RIGHT", 4000, false),
            ["crash_pad_forward"] = new("UP", 4000, false),
            ["crash_pad_back"] = new("DOWN", 4000, false),
            ["crash_pad_jump"] = new("CROSS", 4000, true),
            ["crash_pad_spin"] = new("SQUARE", 4000, true)
        };

    public static readonly IReadOnlySet<string> Pending = new HashSet<string>(
        ["crash_mask_shield", "crash_mask_double", "crash_mask_strip"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static initializers run in text order, so this must stay below Queries and PadHolds or it
    /// would read null.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
        Queries.Keys.Concat(PadHolds.Keys).Append(ConsoleResetKey).Append(MapRestartKey)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToArray();

    public sealed record PadAction(string Button, int Milliseconds, bool Repeat);
}
