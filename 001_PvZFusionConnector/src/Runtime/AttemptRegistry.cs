/*
 * Deduplicates requests by id so that each id runs its action once while it is stored. Register
 * checks the id under a lock: a matching fingerprint gets the first run's task back, a different
 * fingerprint is refused, and a full store first drops the oldest finished entry. The action then
 * runs outside the lock through CompleteAsync, which stamps the completion time and queues a
 * marker. Each Register, Get and Count call first removes entries finished longer than the
 * expiration ago.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PvZFusionConnector.Runtime;

public sealed record AttemptFinalResult(
    int HttpStatus,
    string Status,
    string Delivery,
    bool Executed,
    string Action,
    int Amount);

public sealed record AttemptSnapshot(
    string Status,
    string Delivery);

public enum AttemptRegistrationKind
{
    Created,
    Existing,
    Conflict,
    CapacityExceeded
}

public sealed record AttemptRegistration(
    AttemptRegistrationKind Kind,
    Task<AttemptFinalResult>? Result);

public sealed class AttemptRegistry
{
    public const int DefaultCapacity = 4096;

    private readonly int _capacity;
    private readonly TimeSpan _expiration;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Entry> _entries = new();
    /// <summary>
    /// Min-heap of finished entries ordered by completion ticks; a marker can outlive its entry, so
    /// every removal checks that the id still maps to the same Entry instance.
    /// </summary>
    private readonly PriorityQueue<CompletedMarker, long> _completed = new();

    public AttemptRegistry(
        int capacity = DefaultCapacity,
        TimeSpan? expiration = null,
        Func<DateTimeOffset>? clock = null)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        _expiration = expiration ?? TimeSpan.FromMinutes(15);
        // Checked after the default is applied, so null gives 15 minutes while zero or a negative
        // span throws.
        if (_expiration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(expiration));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public AttemptRegistration Register(
        Guid requestId,
        string fingerprint,
        Func<Task<AttemptFinalResult>> execute)
    {
        Entry entry;
        lock (_gate)
        {
            // Purging first lets an id whose earlier run has expired start fresh instead of
            // getting the old result.
            RemoveExpiredLocked();
            if (_entries.TryGetValue(requestId, out var existing))
            {
                return existing.Fingerprint == fingerprint
                    ? new AttemptRegistration(AttemptRegistrationKind.Existing, existing.Completion.Task)
                    : new AttemptRegistration(AttemptRegistrationKind.Conflict, null);
            }
            // Only finished entries carry markers, so when every stored entry is still running
            // nothing is freed and the next check reports CapacityExceeded.
            if (_entries.Count >= _capacity)
            {
                RemoveOldestCompletedLocked();
            }
            if (_entries.Count >= _capacity)
            {
                return new AttemptRegistration(AttemptRegistrationKind.CapacityExceeded, null);
            }
            entry = new Entry(
                fingerprint,
                _clock(),
                new TaskCompletionSource<AttemptFinalResult>(TaskCreationOptions.RunContinuationsAsynchronously));
            _entries.Add(requestId, entry);
        }

        // Started after the lock is released so execute never runs while holding _gate;
        // CompleteAsync catches execute's exceptions, so the discarded task does not fault.
        _ = CompleteAsync(requestId, entry, execute);
        return new AttemptRegistration(AttemptRegistrationKind.Created, entry.Completion.Task);
    }

    public AttemptSnapshot? Get(Guid requestId)
    {
        lock (_gate)
        {
            RemoveExpiredLocked();
            if (!_entries.TryGetValue(requestId, out var entry)) return null;
            if (!entry.Completion.Task.IsCompletedSuccessfully)
            {
                return new AttemptSnapshot("in_progress", "delivery_unknown");
            }
            // Result does not block here because the check above confirmed successful completion.
            var result = entry.Completion.Task.Result;
            var status = result.Delivery switch
            {
                "delivery_confirmed" => "executed",
                "delivery_unknown" => "unknown",
                "delivery_rejected" => "rejected",
                // Completed results are normally all confirmed, unknown, or
                // rejected. A future unrelated Delivery value cannot receive
                // the unrelated Status value `executed`.
                _ => "rejected"
            };
            return new AttemptSnapshot(status, result.Delivery);
        }
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                RemoveExpiredLocked();
                return _entries.Count;
            }
        }
    }
    public int Capacity => _capacity;

    private async Task CompleteAsync(Guid requestId, Entry entry, Func<Task<AttemptFinalResult>> execute)
    {
        AttemptFinalResult result;
        try
        {
            result = await execute().ConfigureAwait(false);
        }
        catch
        {
            // Any exception from execute becomes a 504 with delivery_unknown, so waiters still
            // receive a result.
            result = new AttemptFinalResult(504, "action_unknown", "delivery_unknown", false, "", 0);
        }
        entry.Completion.TrySetResult(result);
        lock (_gate)
        {
            // The marker is queued only if the id still maps to this exact entry.
            if (_entries.TryGetValue(requestId, out var current) && ReferenceEquals(current, entry))
            {
                entry.CompletedAt = _clock();
                _completed.Enqueue(new CompletedMarker(requestId, entry), entry.CompletedAt.Value.UtcDateTime.Ticks);
            }
        }
    }

    private void RemoveExpiredLocked()
    {
        // With a 15-minute expiration and the clock at minute 30, entries finished at minute 15 or
        // earlier are removed.
        var cutoff = (_clock() - _expiration).UtcDateTime.Ticks;
        // The heap yields the earliest completion first, so the loop stops at the first unexpired
        // marker.
        while (_completed.TryPeek(out var marker, out var completedTicks) && completedTicks <= cutoff)
        {
            _completed.Dequeue();
            if (_entries.TryGetValue(marker.RequestId, out var entry) && ReferenceEquals(entry, marker.Entry))
            {
                _entries.Remove(marker.RequestId);
            }
        }
    }

    private void RemoveOldestCompletedLocked()
    {
        while (_completed.TryDequeue(out var marker, out _))
        {
            // Stale markers are discarded until one matching a live entry is found, so at most one
            // entry is removed per call.
            if (!_entries.TryGetValue(marker.RequestId, out var entry) || !ReferenceEquals(entry, marker.Entry))
            {
                continue;
            }
            _entries.Remove(marker.RequestId);
            return;
        }
    }

    private sealed class Entry
    {
        public Entry(
            string fingerprint,
            DateTimeOffset createdAt,
            TaskCompletionSource<AttemptFinalResult> completion)
        {
            Fingerprint = fingerprint;
            CreatedAt = createdAt;
            Completion = completion;
        }
        public string Fingerprint { get; }
        public DateTimeOffset CreatedAt { get; }
        public TaskCompletionSource<AttemptFinalResult> Completion { get; }
        /// <summary>
        /// Null while the action runs; set once on completion, which is also when the marker is
        /// queued.
        /// </summary>
        public DateTimeOffset? CompletedAt { get; set; }
    }

    /// <summary>
    /// Holds the Entry reference so that stale markers can be told apart from a newer entry under
    /// the same id.
    /// </summary>
    private sealed record CompletedMarker(Guid RequestId, Entry Entry);
}
