/*
 * Keeps a timed hold on the game's clock and puts the saved clock speed back once the hold expires
 * or the service is disposed. Hold records the speed to restore, extends the deadline and starts a
 * single background loop. That loop checks the shared state under the lock every 200 ms and calls
 * Restore once the deadline has passed. Restore clears the frozen state under the lock, then
 * attaches to the process, reads a snapshot and writes the saved speed four bytes past the clock
 * address. If the attach or the read fails, the write is skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelvaLix.StrikersConnector.Memory;

namespace SelvaLix.StrikersConnector.Actions;

public sealed class StrikersClockFreezeService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

    private readonly StrikersProcessService _process;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _sync = new();

    // All below guarded by _sync.
    private DateTimeOffset _deadline;
    private bool _frozen;
    /// <summary>
    /// Falls back to 1 when Hold is given a zero or negative speed.
    /// </summary>
    private float _restoreScale = 1f;
    private Task? _worker;

    public StrikersClockFreezeService(StrikersProcessService process)
    {
        _process = process;
    }

    public bool IsFrozen
    {
        get
        {
            lock (_sync)
            {
                return _frozen;
            }
        }
    }

    public void Hold(float previousScale, TimeSpan duration)
    {
        lock (_sync)
        {
            if (!_frozen)
            {
                // Only remember the real game speed once, never overwrite it with
                // our own 0 that we wrote on a previous Hold.
                _restoreScale = previousScale > 0f ? previousScale : 1f;
            }

            _frozen = true;
            var deadline = DateTimeOffset.UtcNow + duration;
            // Overlapping holds can only extend the deadline: a 10 s hold followed 2 s later by a
            // 3 s hold keeps the 10 s end, not a 5 s one.
            if (deadline > _deadline)
            {
                _deadline = deadline;
            }

            // The worker is created once and never cleared, so every later hold reuses the same
            // loop.
            _worker ??= Task.Run(RunAsync);
        }
    }

    private async Task RunAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(PollInterval);
            while (await timer.WaitForNextTickAsync(_shutdown.Token))
            {
                DateTimeOffset expired;
                lock (_sync)
                {
                    if (!_frozen)
                    {
                        continue;
                    }

                    if (DateTimeOffset.UtcNow < _deadline)
                    {
                        continue;
                    }

                    expired = _deadline;
                }

                // Called outside the lock so the process attach, read and write never run while
                // the lock is held.
                Restore(expired);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Restore() => Restore(null);

    private void Restore(DateTimeOffset? expiredDeadline)
    {
        float restoreTo;
        lock (_sync)
        {
            // Only one caller gets past this check per hold, because the state is cleared under
            // the same lock.
            if (!_frozen || (expiredDeadline.HasValue && _deadline != expiredDeadline.Value))
            {
                return;
            }

            restoreTo = _restoreScale;
            _frozen = false;
            // MinValue makes sure the next Hold's deadline always wins the comparison in Hold.
            _deadline = DateTimeOffset.MinValue;
        }

        var attachment = _process.Attach();
        if (!attachment.Success || attachment.Memory is null)
        {
            return;
        }

        if (!StrikersProcessService.TryReadSnapshot(attachment.Memory, out var snapshot) || snapshot is null)
        {
            return;
        }

        // Writes the saved speed four bytes past the clock address read from the snapshot.
        attachment.Memory.TryWriteSingle(snapshot.Clock.Address + 4u, restoreTo);
    }

    public void Dispose()
    {
        // Never leave the game frozen if the connector is going away.
        Restore();

        // Cancelling makes the timer wait throw, and the loop catches it and exits; the wait below
        // is capped at one second.
        _shutdown.Cancel();
        try
        {
            _worker?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
        }

        _shutdown.Dispose();
    }
}
