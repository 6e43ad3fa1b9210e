/*
 * Keeps a lock-guarded roster of viewers in a park with a seat limit. People who arrive when it is
 * full can wait in an optional first-in-first-out queue, and knocked-out members sit in a separate
 * list. Join, Prioritize and Touch place or refresh viewers, matching them by exact ordinal viewer
 * string, while KnockOut and Revive match by user id. Remove and Expire free seats and then call
 * Fill, which promotes people from the front of the queue and reports who spawned and despawned.
 * Every instance member that reads or changes the lists takes the same _gate lock.
 */
namespace SyreMex.App.Services;

public sealed class RobloxParkRoster
{
    public const int DefaultCapacity = 30;
    /// <summary>
    /// Upper bound used when clamping Capacity.
    /// </summary>
    public const int UnlimitedCapacity = 100_000;
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(15);

    private readonly object _gate = new();
    private readonly List<RobloxParkMember> _inside = [];
    private readonly List<RobloxParkMember> _waiting = [];
    private readonly List<RobloxParkMember> _knockedOut = [];
    private int _capacity = DefaultCapacity;
    private TimeSpan _idleTimeout = DefaultIdleTimeout;
    /// <summary>
    /// Queue entries outlive inside members four times over: 60 minutes with the default 15-minute
    /// idle timeout.
    /// </summary>
    private TimeSpan WaitingTimeout => _idleTimeout * 4;
    private bool _queueEnabled = true;

    public bool QueueEnabled
    {
        get { lock (_gate) return _queueEnabled; }
        // Turning the queue off discards everyone waiting without reporting them, while members
        // inside stay.
        set { lock (_gate) { _queueEnabled = value; if (!value) _waiting.Clear(); } }
    }

    public int Capacity
    {
        get { lock (_gate) return _capacity; }
        // Out-of-range values are clamped, so 0 or a negative becomes 1. Lowering the limit evicts
        // nobody; Fill simply stops promoting until the count drops below it.
        set { lock (_gate) _capacity = Math.Clamp(value, 1, UnlimitedCapacity); }
    }

    public TimeSpan IdleTimeout
    {
        get { lock (_gate) return _idleTimeout; }
        // Anything under one minute, including zero or negative, is raised to one minute.
        set { lock (_gate) _idleTimeout = value < TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : value; }
    }

    public int InsideCount { get { lock (_gate) return _inside.Count; } }
    public int WaitingCount { get { lock (_gate) return _waiting.Count; } }

    public IReadOnlyList<RobloxParkMember> Inside()
    {
        // Returns a new list so callers can iterate without holding the lock.
        lock (_gate) return [.. _inside];
    }

    public IReadOnlyList<RobloxParkMember> Waiting()
    {
        lock (_gate) return [.. _waiting];
    }

    public bool IsInside(string viewer)
    {
        lock (_gate) return IndexOf(_inside, viewer) >= 0;
    }

    public bool IsKnockedOut(string viewer)
    {
        lock (_gate) return IndexOf(_knockedOut, viewer) >= 0;
    }

    public int KnockedOutCount { get { lock (_gate) return _knockedOut.Count; } }

    /// <summary>Takes a character out of the park until revived or removed.</summary>
    public RobloxParkMember? KnockOut(long userId)
    {
        lock (_gate)
        {
            // Only the first member with this user id is moved. No Fill runs here, so the queue
            // does not advance into the freed seat.
            int index = _inside.FindIndex(member => member.UserId == userId);
            if (index < 0) return null;
            RobloxParkMember member = _inside[index];
            _inside.RemoveAt(index);
            _knockedOut.Add(member);
            return member;
        }
    }

    /// <summary>Brings a knocked-out character back into the park.</summary>
    public RobloxParkMember? Revive(long userId)
    {
        lock (_gate)
        {
            int index = _knockedOut.FindIndex(member => member.UserId == userId);
            if (index < 0) return null;
            RobloxParkMember member = _knockedOut[index];
            _knockedOut.RemoveAt(index);
            // The member is re-added without a capacity check, so the inside count can exceed
            // Capacity until people leave.
            _inside.Add(member);
            return member;
        }
    }

    public RobloxJoinResult Join(string viewer, long userId, string name, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Knocked-out viewers are refused before any other rule and cannot rejoin until
            // revived or removed.
            if (IndexOf(_knockedOut, viewer) >= 0)
                return new RobloxJoinResult(RobloxJoinStatus.KnockedOut, 0, RobloxRosterChange.Empty);
            RobloxParkMember arrival = new(viewer, userId, name, now);
            int insideIndex = IndexOf(_inside, viewer);
            if (insideIndex >= 0)
            {
                RobloxParkMember previous = _inside[insideIndex];
                // The replacement carries the new user id, name and activity time.
                _inside[insideIndex] = arrival;
                // A repeated command for the same identity only resets activity.
                return previous.UserId == userId
                    ? new RobloxJoinResult(RobloxJoinStatus.AlreadyInside, 0, RobloxRosterChange.Empty)
                    : new RobloxJoinResult(RobloxJoinStatus.Entered, 0, new RobloxRosterChange([arrival], [previous]));
            }

            int waitingIndex = IndexOf(_waiting, viewer);
            if (waitingIndex >= 0)
            {
                _waiting[waitingIndex] = arrival;
                // Position is one-based; the stored entry is refreshed but keeps its place in
                // line.
                return new RobloxJoinResult(RobloxJoinStatus.AlreadyWaiting, waitingIndex + 1, RobloxRosterChange.Empty);
            }

            // Precedence is inside, then waiting, then a free seat, then the queue or Full.
            if (_inside.Count < _capacity)
            {
                _inside.Add(arrival);
                return new RobloxJoinResult(RobloxJoinStatus.Entered, 0, new RobloxRosterChange([arrival], []));
            }

            if (!_queueEnabled)
                return new RobloxJoinResult(RobloxJoinStatus.Full, 0, RobloxRosterChange.Empty);
            _waiting.Add(arrival);
            // The position is the new queue length, so a third person in line gets 3.
            return new RobloxJoinResult(RobloxJoinStatus.Waiting, _waiting.Count, RobloxRosterChange.Empty);
        }
    }

    /// <summary>
    /// Refreshes LastActivity only; name and user id stay unchanged, and knocked-out or unknown
    /// viewers return false.
    /// </summary>
    public bool Touch(string viewer, DateTimeOffset now)
    {
        lock (_gate)
        {
            int insideIndex = IndexOf(_inside, viewer);
            if (insideIndex >= 0)
            {
                _inside[insideIndex] = _inside[insideIndex] with { LastActivity = now };
                return true;
            }

            int waitingIndex = IndexOf(_waiting, viewer);
            if (waitingIndex < 0) return false;
            _waiting[waitingIndex] = _waiting[waitingIndex] with { LastActivity = now };
            return true;
        }
    }

    /// <summary>Enters at once when there is room; otherwise waits at the front of the queue.</summary>
    public RobloxJoinResult Prioritize(string viewer, long userId, string name, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Someone already inside or knocked out just gets the normal join handling.
            if (IndexOf(_inside, viewer) >= 0 || IndexOf(_knockedOut, viewer) >= 0)
                return Join(viewer, userId, name, now);
            int waitingIndex = IndexOf(_waiting, viewer);
            // Any existing queue entry is dropped so the viewer is re-added at the front with the
            // new details.
            if (waitingIndex >= 0) _waiting.RemoveAt(waitingIndex);
            RobloxParkMember member = new(viewer, userId, name, now);
            if (_inside.Count < _capacity)
            {
                _inside.Add(member);
                return new RobloxJoinResult(RobloxJoinStatus.Entered, 0, new RobloxRosterChange([member], []));
            }

            if (!_queueEnabled)
                return new RobloxJoinResult(RobloxJoinStatus.Full, 0, RobloxRosterChange.Empty);
            // Front insertion pushes everyone already waiting back by one.
            _waiting.Insert(0, member);
            return new RobloxJoinResult(RobloxJoinStatus.Waiting, 1, RobloxRosterChange.Empty);
        }
    }

    public RobloxRosterChange Expire(DateTimeOffset now)
    {
        lock (_gate)
        {
            // The comparison is inclusive. With a 15-minute timeout, a member last active at 10:00
            // expires at exactly 10:15.
            RobloxParkMember[] expired = _inside.Where(member => now - member.LastActivity >= _idleTimeout).ToArray();
            foreach (RobloxParkMember member in expired)
                _inside.Remove(member);
            // Stale queue entries are dropped silently and do not appear in the returned change.
            _waiting.RemoveAll(member => now - member.LastActivity >= WaitingTimeout);
            return Fill(now, expired);
        }
    }

    public RobloxRosterChange Remove(string viewer, DateTimeOffset now)
    {
        lock (_gate)
        {
            int waitingIndex = IndexOf(_waiting, viewer);
            if (waitingIndex >= 0) _waiting.RemoveAt(waitingIndex);
            // A knocked-out viewer holds no seat, so they are reported as despawned without
            // filling from the queue.
            int knockedIndex = IndexOf(_knockedOut, viewer);
            if (knockedIndex >= 0)
            {
                RobloxParkMember member = _knockedOut[knockedIndex];
                _knockedOut.RemoveAt(knockedIndex);
                return new RobloxRosterChange([], [member]);
            }

            int insideIndex = IndexOf(_inside, viewer);
            if (insideIndex < 0) return RobloxRosterChange.Empty;
            RobloxParkMember departed = _inside[insideIndex];
            _inside.RemoveAt(insideIndex);
            return Fill(now, [departed]);
        }
    }

    /// <summary>Removes everyone not explicitly kept.</summary>
    public RobloxRosterChange Clear(IReadOnlySet<long>? keep = null)
    {
        lock (_gate)
        {
            // The keep set applies only to members inside. Knocked-out members are always removed,
            // and cleared waiters are not reported.
            RobloxParkMember[] removed = _inside.Where(member => keep is null || !keep.Contains(member.UserId))
                .Concat(_knockedOut)
                .ToArray();
            _inside.RemoveAll(member => keep is null || !keep.Contains(member.UserId));
            _knockedOut.Clear();
            _waiting.Clear();
            return new RobloxRosterChange([], removed);
        }
    }

    /// <summary>
    /// Assumes the caller already holds _gate; it takes no lock itself.
    /// </summary>
    private RobloxRosterChange Fill(DateTimeOffset now, IReadOnlyList<RobloxParkMember> leaving)
    {
        List<RobloxParkMember> spawned = [];
        while (_inside.Count < _capacity && _waiting.Count > 0)
        {
            // Promoted members get a fresh activity time, so they have a full idle timeout from
            // the moment they enter.
            RobloxParkMember next = _waiting[0] with { LastActivity = now };
            _waiting.RemoveAt(0);
            _inside.Add(next);
            spawned.Add(next);
        }

        // Returns the shared Empty instance when nothing moved.
        return leaving.Count == 0 && spawned.Count == 0
            ? RobloxRosterChange.Empty
            : new RobloxRosterChange(spawned, leaving);
    }

    /// <summary>
    /// Matching is case-sensitive, so names that differ only in letter case count as separate
    /// viewers.
    /// </summary>
    private static int IndexOf(List<RobloxParkMember> members, string viewer)
        => members.FindIndex(member => string.Equals(member.Viewer, viewer, StringComparison.Ordinal));
}

/// <summary>One viewer's place in the park.</summary>
public sealed record RobloxParkMember(string Viewer, long UserId, string Name, DateTimeOffset LastActivity);

/// <summary>
/// Position is one-based in the queue and 0 whenever the viewer is not waiting.
/// </summary>
public sealed record RobloxJoinResult(
    RobloxJoinStatus Status,
    int Position,
    RobloxRosterChange Change);

/// <summary>
/// Despawned lists members who left; Spawned lists members who entered the park.
/// </summary>
public sealed record RobloxRosterChange(
    IReadOnlyList<RobloxParkMember> Spawned,
    IReadOnlyList<RobloxParkMember> Despawned)
{
    public static RobloxRosterChange Empty { get; } = new([], []);
}
