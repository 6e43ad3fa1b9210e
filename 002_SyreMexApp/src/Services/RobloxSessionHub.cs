/*
 * A bounded, expiring, sequence-numbered mailbox that the app fills through Enqueue and a bridge
 * drains by long-polling PollAsync with a cursor. Enqueue stamps each draft with the next sequence
 * number and an expiry time, trims stale or excess entries, then completes the current signal so
 * any waiting poll wakes and re-reads the list. All list, sequence and signal state is guarded by
 * one lock, while the poll and ack counters use Interlocked. TryEnterPoll and ExitPoll keep a
 * counter that caps concurrent polls and that Health also reads as evidence of a live connection.
 * A per-session bearer token is stored as UTF-8 bytes and compared by TokenMatches, and acks are
 * tallied and re-raised as events.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace SyreMex.App.Services;

/// <summary>
/// Shared, bounded mailbox between the app and one Roblox bridge session.
///
/// Every polling bridge receives new messages. Messages expire so a bridge
/// that polls much later does not receive stale requests.
/// </summary>
public sealed class RobloxSessionHub
{
    public const int MessagesPerPoll = 100;
    public static readonly TimeSpan MessageLifetime = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ConnectedWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// When the list is full, the oldest entries are dropped so that the count after adding the new
    /// message stays at most this value.
    /// </summary>
    private const int BufferLimit = 2000;
    private const int MaximumConcurrentPolls = 4;

    private readonly object _gate = new();
    private readonly List<RobloxBridgeMessage> _messages = [];
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Last sequence number assigned; the first message gets 1, so a cursor of 0 means from the
    /// start.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Highest cursor handed to any poll; it never decreases and Health counts queued messages
    /// beyond it.
    /// </summary>
    private long _delivered;
    private int _activePolls;
    private DateTimeOffset? _lastPollAt;
    private int _acknowledged;
    private int _failed;
    /// <summary>
    /// Replaced on every Enqueue; polls wait on the task they captured, which the next Enqueue
    /// completes.
    /// </summary>
    private TaskCompletionSource _signal = NewSignal();
    /// <summary>
    /// Empty means no token is set, and TokenMatches then always returns false.
    /// </summary>
    private byte[] _token = [];

    /// <summary>
    /// First 12 hex characters of a new GUID; a poll carrying a different value has its cursor
    /// reset.
    /// </summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N")[..12];

    public RobloxSessionHub(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    public event EventHandler<RobloxAck>? AckReceived;

    /// <summary>Creates the private random bearer used for both prepare and poll.</summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Null or empty clears the token.
    /// </summary>
    public void SetToken(string? token)
    {
        lock (_gate)
            _token = string.IsNullOrEmpty(token) ? [] : Encoding.UTF8.GetBytes(token);
    }

    public bool HasToken
    {
        get { lock (_gate) return _token.Length != 0; }
    }

    /// <summary>Compares the bearer in constant time.</summary>
    public bool TokenMatches(string? candidate)
    {
        byte[] expected;
        // Only the array reference is read under the lock; FixedTimeEquals returns false when
        // lengths differ.
        lock (_gate)
            expected = _token;
        return expected.Length != 0 && !string.IsNullOrEmpty(candidate) &&
            CryptographicOperations.FixedTimeEquals(expected, Encoding.UTF8.GetBytes(candidate));
    }

    public RobloxBridgeMessage Enqueue(RobloxBridgeMessage draft)
    {
        TaskCompletionSource toWake;
        RobloxBridgeMessage message;

        lock (_gate)
        {
            var now = _clock();
            _messages.RemoveAll(item => item.ExpiresAt <= now);
            // Example: with 2000 live entries, RemoveRange drops one from the front, giving 1999,
            // and Add brings the count back to 2000.
            if (_messages.Count >= BufferLimit)
                _messages.RemoveRange(0, _messages.Count - BufferLimit + 1);

            // The copy overwrites any sequence or expiry already on the draft.
            message = draft with
            {
                Sequence = ++_sequence,
                ExpiresAt = now + MessageLifetime,
            };
            _messages.Add(message);
            toWake = _signal;
            // The signal is swapped inside the lock but completed outside it, so woken polls never
            // run while the lock is held.
            _signal = NewSignal();
        }

        toWake.TrySetResult();
        return message;
    }

    /// <summary>
    /// Bounds the number of open pollers so an abusive local caller cannot park
    /// an unbounded number of request tasks for the entire hold interval.
    /// </summary>
    public bool TryEnterPoll()
    {
        // Increments first and rolls back on overflow: with four polls open, a fifth caller sees
        // 5, decrements, and is refused.
        if (Interlocked.Increment(ref _activePolls) <= MaximumConcurrentPolls)
            return true;
        Interlocked.Decrement(ref _activePolls);
        return false;
    }

    public void ExitPoll() => Interlocked.Decrement(ref _activePolls);

    /// <summary>
    /// Long-poll for messages. A cursor from a previous app process is treated
    /// as stale and reset to the start of the current session.
    /// </summary>
    public async Task<RobloxPollResult> PollAsync(
        string? session,
        long after,
        TimeSpan hold,
        CancellationToken cancellationToken)
    {
        // A null or mismatched session restarts from sequence 0.
        if (!string.Equals(session, SessionId, StringComparison.Ordinal))
            after = 0;

        // A single delay bounds the total wait across loop passes; once cancelled, the next pass
        // throws.
        var timeout = Task.Delay(hold, cancellationToken);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task signal;
            lock (_gate)
            {
                var now = _clock();
                _lastPollAt = now;
                var ready = _messages.Where(message => message.Sequence > after && message.ExpiresAt > now)
                    .Take(MessagesPerPoll).ToArray();
                if (ready.Length > 0 || timeout.IsCompleted)
                {
                    // A full page continues from its last item, so with sequences 1–250 and after
                    // 0 the cursor is 100. Otherwise the cursor jumps to the newest sequence,
                    // skipping evicted or expired gaps, and never moves below after.
                    var cursor = ready.Length == MessagesPerPoll ? ready[^1].Sequence : Math.Max(after, _sequence);
                    _delivered = Math.Max(_delivered, cursor);
                    return new RobloxPollResult(SessionId, cursor, ready);
                }
                // The task is taken under the lock, so an Enqueue that runs right after the lock
                // is released still completes the task this poll awaits.
                signal = _signal.Task;
            }

            // WhenAny does not throw, and the loop re-checks the list after either task finishes.
            await Task.WhenAny(signal, timeout);
        }
    }

    public void Acknowledge(IEnumerable<RobloxAck> acks)
    {
        foreach (var ack in acks)
        {
            // Acks with blank request IDs are neither counted nor raised.
            if (string.IsNullOrWhiteSpace(ack.RequestId))
                continue;
            if (ack.Succeeded) Interlocked.Increment(ref _acknowledged);
            else Interlocked.Increment(ref _failed);
            AckReceived?.Invoke(this, ack);
        }
    }

    public RobloxHubHealth Health()
    {
        lock (_gate)
        {
            var now = _clock();
            // Connected if any poll is open or the last poll was under 30 seconds ago; && binds
            // tighter than ||.
            var connected = Volatile.Read(ref _activePolls) > 0 || _lastPollAt is { } lastPollAt &&
                now - lastPollAt < ConnectedWindow;
            // Counts unexpired messages that no returned cursor has yet covered.
            var queued = _messages.Count(message => message.Sequence > _delivered && message.ExpiresAt > now);
            return new RobloxHubHealth(
                connected,
                _lastPollAt,
                _sequence,
                queued,
                Volatile.Read(ref _acknowledged),
                Volatile.Read(ref _failed));
        }
    }

    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>
/// Null optional fields are left out of the JSON.
/// </summary>
public sealed record RobloxBridgeMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("roblox_user_id")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? RobloxUserId = null,
    [property: JsonPropertyName("roblox_name")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RobloxName = null,
    [property: JsonPropertyName("action_key")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ActionKey = null,
    [property: JsonPropertyName("target")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Target = null,
    [property: JsonPropertyName("viewer_name")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ViewerName = null,
    [property: JsonPropertyName("audio_id")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AudioId = null,
    [property: JsonPropertyName("seconds")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Seconds = null,
    [property: JsonPropertyName("count")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Count = null)
{
    public const string Spawn = "spawn";
    public const string Despawn = "despawn";
    public const string Action = "action";
    public const string Config = "config";

    [JsonPropertyName("seq")] public long Sequence { get; init; }
    /// <summary>
    /// Used only for in-memory expiry and not serialized.
    /// </summary>
    [JsonIgnore] public DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>
/// The bridge sends Session back and uses Cursor as its next after value.
/// </summary>
public sealed record RobloxPollResult(
    [property: JsonPropertyName("session")] string Session,
    [property: JsonPropertyName("cursor")] long Cursor,
    [property: JsonPropertyName("messages")] IReadOnlyList<RobloxBridgeMessage> Messages);
