using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SyreMex.App.Services;

/// <summary>
/// The race board behind the race layers: the live feed of joins and gifts, the last winner, the
/// viewers' photos, and the lap records and circuit shape kept in the account's <c>race.json</c>.
/// </summary>
public sealed class RobloxRaceBoard
{
    public const string FileName = "race.json";
    private const int KeptFeed = 30;

    private readonly object _gate = new();
    private readonly List<RobloxRaceFeedItem> _feed = new();
    private readonly Dictionary<long, RobloxRaceRecord> _records = new();
    private readonly Dictionary<long, string> _photos = new();
    private double[][]? _track;
    private RobloxRaceWinnerCard? _lastWinner;
    private string? _folder;
    private long _feedId;
    private long _version;

    public long Version => Interlocked.Read(ref _version);

    /// <summary>Reads the records and the circuit of the account folder; no folder means none.</summary>
    public void Load(string? folder)
    {
        StoredRace? stored = null;
        try
        {
            var path = folder is null ? null : Path.Combine(folder, FileName);
            if (path is not null && File.Exists(path))
                stored = JsonSerializer.Deserialize<StoredRace>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Un archivo ilegible vale como si no existiera.
        }

        lock (_gate)
        {
            _folder = folder;
            _records.Clear();
            foreach (var record in stored?.Records ?? [])
                if (record is not null)
                    _records[record.UserId] = record;
            _track = stored?.Track;
        }

        Interlocked.Increment(ref _version);
    }

    /// <summary>Empties the feed, the winner alert and the photos; records and circuit stay.</summary>
    public void ResetSession()
    {
        lock (_gate)
        {
            _feed.Clear();
            _lastWinner = null;
            _photos.Clear();
        }

        Interlocked.Increment(ref _version);
    }

    /// <summary>Takes the game's race state: its events enter the feed and a new circuit is kept.</summary>
    public void Ingest(JsonElement state, DateTimeOffset now)
    {
        if (state.ValueKind != JsonValueKind.Object)
            return;

        Interlocked.Increment(ref _version);

        var names = PilotNames(state);
        var track = ReadTrack(state);

        lock (_gate)
        {
            if (track is not null && !SameTrack(track, _track))
            {
                _track = track;
                SaveLocked();
            }

            if (!state.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
                return;

            foreach (var item in events.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;

                var kind = item.TryGetProperty("action_key", out var key) && key.ValueKind == JsonValueKind.String
                    ? key.GetString()
                    : null;
                if (kind is not { Length: > 0 })
                    continue;

                var actor = UserId(item, "roblox_user_id") is { } actorId
                    ? RobloxBattleBoard.Person(names, actorId)
                    : new RobloxRaceFeedPerson(null, "");
                AddLocked(kind, actor, RobloxBattleBoard.Targets(names, item), RobloxBattleBoard.Targets(names, item, "blocked"), now);
            }
        }
    }

    /// <summary>A pilot who just entered the race.</summary>
    public void AddJoin(long userId, string name, DateTimeOffset now)
    {
        lock (_gate)
            AddLocked(RobloxBridge.RaceJoinActionKey, new RobloxRaceFeedPerson(userId, RobloxBattleBoard.DisplayName(name)), [], [], now);

        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// Keeps the winner for the alert and each timed finisher's best lap as a record.
    /// </summary>
    public void RecordResult(RobloxRaceResult result, DateTimeOffset now)
    {
        var rows = result.Results ?? [];
        if (rows.Count == 0)
            return;

        lock (_gate)
        {
            var first = rows[0];
            if (first.Time is { } winnerTime)
                _lastWinner = new RobloxRaceWinnerCard(result.Race, first.UserId, RobloxBattleBoard.DisplayName(first.Name), winnerTime, now);

            var changed = false;
            foreach (var entry in rows)
            {
                // Generic identities (ids of zero or below) belong to one session and hold no record.
                if (entry.Time is not { } time || entry.UserId is not { } id || id <= 0)
                    continue;
                if (_records.TryGetValue(id, out var best) && best.Time <= time)
                    continue;

                _records[id] = new RobloxRaceRecord(id, RobloxBattleBoard.DisplayName(entry.Name), time, now);
                changed = true;
            }

            if (changed)
                SaveLocked();
        }

        Interlocked.Increment(ref _version);
    }

    /// <summary>The newest feed items, oldest first.</summary>
    public IReadOnlyList<RobloxRaceFeedItem> Feed(int count)
    {
        lock (_gate)
            return _feed.Skip(Math.Max(0, _feed.Count - count)).ToArray();
    }

    /// <summary>The fastest laps, one per pilot.</summary>
    public IReadOnlyList<RobloxRaceRecord> Records(int count)
    {
        lock (_gate)
            return _records.Values.OrderBy(record => record.Time).ThenBy(record => record.At).Take(count).ToArray();
    }

    public RobloxRaceWinnerCard? LastWinner
    {
        get { lock (_gate) return _lastWinner; }
    }

    /// <summary>The circuit as [x, z] points, or null until the game reports one.</summary>
    public IReadOnlyList<double[]>? Track
    {
        get { lock (_gate) return _track; }
    }

    /// <summary>Keeps the viewer's live profile picture for a Roblox id; a null picture changes nothing.</summary>
    public void RememberPhoto(long userId, Uri? photo)
    {
        if (photo is null)
            return;

        lock (_gate)
            _photos[userId] = photo.ToString();
    }

    /// <summary>The picture remembered for a Roblox id, or null.</summary>
    public string? Photo(long userId)
    {
        lock (_gate)
            return _photos.TryGetValue(userId, out var photo) ? photo : null;
    }

    /// <summary>A Roblox user id sent as a JSON number or a numeric string; anything else is null.</summary>
    public static long? UserId(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt64(out var number) => number,
            JsonValueKind.String when long.TryParse(value.GetString(), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null,
        };
    }

    private void AddLocked(
        string kind,
        RobloxRaceFeedPerson actor,
        IReadOnlyList<RobloxRaceFeedPerson> targets,
        IReadOnlyList<RobloxRaceFeedPerson> blocked,
        DateTimeOffset now)
    {
        _feed.Add(new RobloxRaceFeedItem(++_feedId, kind, actor, targets, blocked, now, 1, null));
        if (_feed.Count > KeptFeed)
            _feed.RemoveRange(0, _feed.Count - KeptFeed);
    }

    private void SaveLocked()
    {
        if (_folder is not null)
            RobloxBridge.SaveJson(_folder, FileName, new StoredRace(_records.Values.ToArray(), _track));
    }

    private static Dictionary<long, string> PilotNames(JsonElement state)
    {
        var result = new Dictionary<long, string>();
        if (!state.TryGetProperty("pilots", out var pilots) || pilots.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var pilot in pilots.EnumerateArray())
        {
            if (pilot.ValueKind != JsonValueKind.Object || UserId(pilot, "roblox_user_id") is not { } id)
                continue;

            result[id] = RobloxBattleBoard.DisplayName(pilot.TryGetProperty("roblox_name", out var name) && name.ValueKind == JsonValueKind.String
                ? name.GetString()
                : null);
        }

        return result;
    }

    /// <summary>The state's <c>track</c> as [x, z] points, from [x, z] pairs or {x, z} objects.</summary>
    private static double[][]? ReadTrack(JsonElement state)
    {
        if (!state.TryGetProperty("track", out var track) || track.ValueKind != JsonValueKind.Array)
            return null;

        var points = new List<double[]>();
        foreach (var point in track.EnumerateArray())
        {
            if (point.ValueKind == JsonValueKind.Array && point.GetArrayLength() >= 2
                && point[0].ValueKind == JsonValueKind.Number && point[1].ValueKind == JsonValueKind.Number)
                points.Add([point[0].GetDouble(), point[1].GetDouble()]);
            else if (point.ValueKind == JsonValueKind.Object
                     && point.TryGetProperty("x", out var x) && x.ValueKind == JsonValueKind.Number
                     && point.TryGetProperty("z", out var z) && z.ValueKind == JsonValueKind.Number)
                points.Add([x.GetDouble(), z.GetDouble()]);
        }

        return points.Count > 0 ? points.ToArray() : null;
    }

    private static bool SameTrack(double[][] track, double[][]? held) =>
        held is not null && held.Length == track.Length
        && track.Zip(held).All(pair => pair.First.AsSpan().SequenceEqual(pair.Second));

    /// <summary>What <c>race.json</c> holds.</summary>
    private sealed record StoredRace(IReadOnlyList<RobloxRaceRecord>? Records, double[][]? Track);
}
