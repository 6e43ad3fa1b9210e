/*
 * Turns battle state snapshots into a bounded admin feed of at most 30 recent actions and keeps
 * one card with the top finishers of the latest reported battle. Ingest reads the snapshot's
 * "events" array and resolves user IDs to display names through its "fighters" array. AddJoin and
 * RecordResult add joins and results from separate calls. The feed and the card are guarded by one
 * lock. A version counter is bumped outside that lock after each change, so pollers can compare
 * Version instead of copying the feed.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// Builds a battle-specific admin feed from the bot's events and keeps the top winners of the
/// last battle as a persistent card.
/// </summary>
public sealed class RobloxBattleBoard
{
    public const string KnockOutKey = "battle_ko";
    /// <summary>
    /// AddLocked trims the oldest entries beyond this count after every append.
    /// </summary>
    private const int KeptFeed = 30;
    /// <summary>
    /// RecordResult keeps the first three result rows in payload order; it does not sort them by
    /// Place.
    /// </summary>
    public const int MaximumAlertWinners = 3;

    private readonly object _gate = new();
    private readonly List<RobloxRaceFeedItem> _feed = new();
    private RobloxBattleWinnersCard? _lastWinners;
    /// <summary>
    /// Pre-incremented under the lock, so IDs start at 1 and strictly increase; ResetSession does
    /// not reset it, so IDs keep growing across sessions.
    /// </summary>
    private long _feedId;
    /// <summary>
    /// Changed only through Interlocked, so Version can be read without taking the lock.
    /// </summary>
    private long _version;

    public long Version => Interlocked.Read(ref _version);

    public void ResetSession()
    {
        lock (_gate)
        {
            _feed.Clear();
            _lastWinners = null;
        }

        Interlocked.Increment(ref _version);
    }

    public void Ingest(JsonElement state, DateTimeOffset now)
    {
        if (state.ValueKind != JsonValueKind.Object)
            return;

        // A snapshot object without an events array still bumps the version, while a non-object
        // snapshot changes nothing.
        if (!state.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
        {
            Interlocked.Increment(ref _version);
            return;
        }

        // Fighter names map user IDs to display names; IDs without a captured name show as guests.
        var names = FighterNames(state);

        lock (_gate)
        {
            foreach (var item in events.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;

                var kind = Text(item, "action_key");
                // Events without a non-empty string action_key are dropped.
                if (kind is not { Length: > 0 })
                    continue;

                // An event with no actor ID gets a null ID and an empty name, not the guest
                // fallback.
                var actor = RobloxRaceBoard.UserId(item, "roblox_user_id") is { } actorId
                    ? Person(names, actorId)
                    : new RobloxRaceFeedPerson(null, "");
                // A missing or non-integer count becomes 1, and others are clamped, so 0 becomes 1
                // and 50000 becomes 10000.
                var count = item.TryGetProperty("count", out var countValue)
                            && countValue.TryGetInt32(out var parsedCount)
                                ? Math.Clamp(parsedCount, 1, 10_000)
                                : 1;
                // Only positive life values are kept; 0 or a negative value becomes null.
                int? health = item.TryGetProperty("life", out var healthValue)
                              && healthValue.TryGetInt32(out var parsedHealth)
                              && parsedHealth > 0
                                  ? parsedHealth
                                  : null;

                AddLocked(kind, actor, Targets(names, item), now, count, health);
            }
        }

        Interlocked.Increment(ref _version);
    }

    public void AddJoin(long userId, string name, DateTimeOffset now)
    {
        // Joins have no targets, and a blank name is shown as the guest name.
        lock (_gate) AddLocked("battle_join", new RobloxRaceFeedPerson(userId, DisplayName(name)), [], now);

        Interlocked.Increment(ref _version);
    }

    public void RecordResult(RobloxBattleResult result, DateTimeOffset now)
    {
        // A null result list counts as empty; from five entries only the first three are kept.
        var rows = (result.Results ?? [])
            .Take(MaximumAlertWinners)
            .ToArray();

        // With no rows, the previous winners card and the version stay unchanged.
        if (rows.Length == 0)
            return;

        lock (_gate)
        {
            _lastWinners = new RobloxBattleWinnersCard(result.Battle, rows, now);
        }

        Interlocked.Increment(ref _version);
    }

    public IReadOnlyList<RobloxRaceFeedItem> Feed(int count)
    {
        // Returns the newest count items, oldest first, as a copy. A count above the feed size
        // returns everything; a count of zero or less returns nothing.
        lock (_gate)
            return _feed.Skip(Math.Max(0, _feed.Count - count)).ToArray();
    }

    public RobloxBattleWinnersCard? LastWinners
    {
        get { lock (_gate) return _lastWinners; }
    }

    private void AddLocked(
        string kind,
        RobloxRaceFeedPerson actor,
        IReadOnlyList<RobloxRaceFeedPerson> targets,
        DateTimeOffset now,
        int count = 1,
        int? life = null)
    {
        // Adding a 31st item removes the single oldest one, keeping the list at 30.
        _feed.Add(new RobloxRaceFeedItem(++_feedId, kind, actor, targets, [], now, count, life));

        if (_feed.Count > KeptFeed)
            _feed.RemoveRange(0, _feed.Count - KeptFeed);
    }

    private static Dictionary<long, string> FighterNames(JsonElement state)
    {
        var result = new Dictionary<long, string>();

        if (!state.TryGetProperty("fighters", out var fighters) || fighters.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var fighter in fighters.EnumerateArray())
        {
            if (fighter.ValueKind != JsonValueKind.Object
                || RobloxRaceBoard.UserId(fighter, "roblox_user_id") is not { } id)
                continue;

            // If a user ID appears twice, the later fighter's name wins.
            result[id] = DisplayName(Text(fighter, "roblox_name"));
        }

        return result;
    }

    internal static RobloxRaceFeedPerson Person(Dictionary<long, string> names, long userId) =>
        new(userId, names.TryGetValue(userId, out var name) ? name : "Invitado");

    internal static RobloxRaceFeedPerson[] Targets(Dictionary<long, string> names, JsonElement item, string property = "targets")
    {
        if (!item.TryGetProperty(property, out var targets) || targets.ValueKind != JsonValueKind.Array)
            return [];

        var result = new List<RobloxRaceFeedPerson>();

        foreach (var value in targets.EnumerateArray())
        {
            // IDs may arrive as numeric strings or JSON numbers. Anything else, or an unparseable
            // string, is skipped, so ["123", 456, true] yields two people.
            long? id = value.ValueKind switch
            {
                JsonValueKind.String when long.TryParse(value.GetString(), out var parsed) => parsed,
                JsonValueKind.Number when value.TryGetInt64(out var parsed) => parsed,
                _ => null,
            };

            if (id is { } userId)
                result.Add(Person(names, userId));
        }

        return result.ToArray();
    }

    internal static string DisplayName(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "Invitado" : name.Trim();

    /// <summary>
    /// Non-string values count as absent and return null.
    /// </summary>
    private static string? Text(JsonElement item, string property) =>
        item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

/// <summary>The winner payload of a finished battle.</summary>
public sealed record RobloxBattleResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("battle")] int Battle,
    [property: System.Text.Json.Serialization.JsonPropertyName("results")]
    IReadOnlyList<RobloxBattleResultEntry> Results);

/// <summary>One battle placement with the original Roblox identity when available.</summary>
public sealed record RobloxBattleResultEntry(
    [property: System.Text.Json.Serialization.JsonPropertyName("place")] int Place,
    [property: System.Text.Json.Serialization.JsonPropertyName("roblox_user_id")]
    [property: System.Text.Json.Serialization.JsonNumberHandling(
        System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)] long? UserId,
    [property: System.Text.Json.Serialization.JsonPropertyName("roblox_name")] string? Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("health")] int? Health);

/// <summary>A battle finalizer submission shown as a persistent podium.</summary>
public sealed record RobloxBattleWinnersCard(
    int Battle,
    IReadOnlyList<RobloxBattleResultEntry> Winners,
    DateTimeOffset At);
