/*
 * Keeps two leaderboards, coin donors from gifts and likers from like events, and serves ranked
 * snapshots of them. Apply adds each qualifying event's amount to the sender's running total.
 * Snapshot, SnapshotAll and IsTopDonor all rank by total, highest first, with the earlier last
 * activity winning ties. The dictionaries are read and written only inside one lock, so calls from
 * different threads do not touch them at the same time.
 */
using SyreMex.Core.Live;

namespace SyreMex.App.Services;

public sealed class LiveLeaderboardService
{
    private readonly object _gate = new();
    private readonly Dictionary<string, LeaderboardParticipant> _donors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LeaderboardParticipant> _likers = new(StringComparer.Ordinal);

    public bool Apply(NormalizedLiveEvent liveEvent)
    {
        // Gifts count only once they are final, using their coin value. Likes and tap batches
        // count their quantity whatever IsFinal is, and anything else gives 0 and is ignored.
        int amount = liveEvent.Type switch
        {
            LiveEventType.Gift when liveEvent.IsFinal => liveEvent.Coins,
            LiveEventType.Like or LiveEventType.TapBatch => liveEvent.Quantity,
            _ => 0
        };
        if (amount <= 0) return false;
        var board = liveEvent.Type == LiveEventType.Gift ? _donors : _likers;
        // Without a session id the display name becomes the key, so viewers without an id who
        // share a name also share one entry.
        string id = string.IsNullOrWhiteSpace(liveEvent.ActorSessionId) ? liveEvent.DisplayName ?? "anonymous" : liveEvent.ActorSessionId;
        lock (_gate)
        {
            if (!board.TryGetValue(id, out var participant))
                board[id] = participant = new LeaderboardParticipant(id);
            // Name and avatar are overwritten on every event, so the board shows the latest ones.
            participant.DisplayName = string.IsNullOrWhiteSpace(liveEvent.DisplayName) ? "Espectador" : liveEvent.DisplayName;
            participant.AvatarUrl = liveEvent.AvatarUri?.ToString();
            // The total saturates at long.MaxValue instead of overflowing. Example: long.MaxValue
            // - 5 plus 10 is first cut to long.MaxValue - 10, then ends at long.MaxValue.
            participant.Value = Math.Min(long.MaxValue - amount, participant.Value) + amount;
            participant.LastActivity = liveEvent.ReceivedAt;
        }
        return true;
    }

    /// <summary>
    /// count is clamped to 1..20, so 0 returns the top entry and 50 returns at most 20.
    /// </summary>
    public IReadOnlyList<LeaderboardEntry> Snapshot(LeaderboardKind kind, int count)
        => Ranked(kind, Math.Clamp(count, 1, 20));

    public bool IsTopDonor(string actorSessionId, int count)
    {
        lock (_gate)
        {
            if (!_donors.ContainsKey(actorSessionId)) return false;
            // Uses the same ordering and clamp as Snapshot, so the answer agrees with what a
            // snapshot of that size would show.
            var participants = _donors.Values.OrderByDescending(item => item.Value).ThenBy(item => item.LastActivity).Take(Math.Clamp(count, 1, 20));
            return participants.Any(item => string.Equals(item.Id, actorSessionId, StringComparison.Ordinal));
        }
    }

    public IReadOnlyList<LeaderboardEntry> SnapshotAll(LeaderboardKind kind)
        => Ranked(kind, int.MaxValue);

    /// <summary>
    /// Positions are 1-based and follow the sorted order, so equal totals still get distinct
    /// positions, with the earlier activity ranked first.
    /// </summary>
    private LeaderboardEntry[] Ranked(LeaderboardKind kind, int count)
    {
        lock (_gate)
        {
            var source = kind == LeaderboardKind.Donors ? _donors : _likers;
            return source.Values
                .OrderByDescending(item => item.Value)
                .ThenBy(item => item.LastActivity)
                .Take(count)
                .Select((item, index) => new LeaderboardEntry(index + 1, item.DisplayName, item.AvatarUrl, item.Value))
                .ToArray();
        }
    }

    public void Reset()
    {
        lock (_gate) { _donors.Clear(); _likers.Clear(); }
    }

    /// <summary>
    /// Replaces both boards with eight entries each, valued 16000/index and 22000/index with
    /// integer division, so index 3 gives 5333 donor coins.
    /// </summary>
    public void AddSampleData()
    {
        lock (_gate)
        {
            _donors.Clear(); _likers.Clear();
            for (int index = 1; index <= 8; index++)
            {
                _donors[$"sample-d-{index}"] = new LeaderboardParticipant($"sample-d-{index}") { DisplayName = $"Donador {index}", Value = 16000 / index, LastActivity = DateTimeOffset.Now.AddSeconds(index) };
                _likers[$"sample-l-{index}"] = new LeaderboardParticipant($"sample-l-{index}") { DisplayName = $"Espectador {index}", Value = 22000 / index, LastActivity = DateTimeOffset.Now.AddSeconds(index) };
            }
        }
    }

    private sealed class LeaderboardParticipant
    {
        public LeaderboardParticipant(string id) { Id = id; DisplayName = "Espectador"; }
        public string Id { get; }
        public string DisplayName { get; set; }
        public string AvatarUrl { get; set; }
        public long Value { get; set; }
        public DateTimeOffset LastActivity { get; set; }
    }
}

public sealed record LeaderboardEntry(int Position, string DisplayName, string AvatarUrl, long Value);

/// <summary>
/// Alignment is "Left" unless given; both defaults show 5 entries with avatars.
/// </summary>
public sealed record LeaderboardConfiguration(string Title, int VisibleCount, bool ShowAvatars, string Alignment = "Left")
{
    public static LeaderboardConfiguration DonorsDefault => new("Principales donadores", 5, true);
    public static LeaderboardConfiguration LikesDefault => new("Principales de Me gusta", 5, true);
}

public sealed record LeaderboardSettings(LeaderboardConfiguration Donors, LeaderboardConfiguration Likes);
