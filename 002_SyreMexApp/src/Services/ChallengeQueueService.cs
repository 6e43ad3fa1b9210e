
/*
 * Runs challenge requests one at a time. Enqueue adds to a bounded list and starts a single
 * background loop, which takes the oldest item and publishes it to the overlay server. The loop
 * then waits until the server reports that id as completed, SkipCurrent or Reset resolves it, or a
 * timeout passes. The pending list, current item, completion source and processing flag are shared
 * state guarded by one lock. Every change raises SnapshotChanged with a fresh snapshot.
 */
namespace SyreMex.App.Services;

/// <summary>
/// Cola de retos como un único carril FIFO: ningún reto interrumpe a otro.
/// Un reto empieza cuando el anterior ha terminado.
/// </summary>
public sealed class ChallengeQueueService
{
    /// <summary>
    /// Enqueue returns false once 200 items are pending; the item on screen doesn't count because
    /// it has already been removed from the list.
    /// </summary>
    private const int MaximumQueued = 200;
    /// <summary>
    /// Added to the wait cap, so DurationMs 8000 and SoundDelayMs 500 give a 13500 ms limit.
    /// </summary>
    private const int GuardMarginMs = 5000;
    private const int GapBetweenChallengesMs = 300;

    private readonly OverlayWebServer _server;
    private readonly object _gate = new();
    private readonly List<ChallengeRequest> _queue = [];
    private ChallengeRequest? _current;
    private TaskCompletionSource<bool>? _completion;
    /// <summary>
    /// Set and checked under the lock so that at most one ProcessQueueAsync loop runs.
    /// </summary>
    private bool _processing;

    public ChallengeQueueService(OverlayWebServer server)
    {
        _server = server;
        _server.ChallengeCompleted += Server_ChallengeCompleted;
    }

    public event EventHandler<ChallengeQueueSnapshot>? SnapshotChanged;

    public bool Enqueue(ChallengeRequest request)
    {
        lock (_gate)
        {
            if (_queue.Count >= MaximumQueued) return false;
            _queue.Add(request);
        }

        // Raised outside the lock; Snapshot takes the lock itself, and handlers run without
        // holding it.
        NotifyChanged();
        StartProcessor();
        return true;
    }

    /// <summary>Cierra el reto visible y pasa al siguiente.</summary>
    public void SkipCurrent()
    {
        TaskCompletionSource<bool>? completion;
        // When nothing is showing, _completion is null and this does nothing; TrySetResult also
        // tolerates repeated calls.
        lock (_gate) completion = _completion;
        completion?.TrySetResult(true);
    }

    /// <summary>Vacía lo pendiente sin tocar el reto visible.</summary>
    public void Clear()
    {
        lock (_gate) _queue.Clear();
        NotifyChanged();
    }

    /// <summary>Vacía todo, visible y pendiente, sin dejar nada programado.</summary>
    public void Reset()
    {
        // Pending items are cleared before skipping, so the loop woken by SkipCurrent finds an
        // empty list and exits.
        lock (_gate) _queue.Clear();
        SkipCurrent();
        NotifyChanged();
    }

    public ChallengeQueueSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new ChallengeQueueSnapshot(
                _current is null ? null : Describe(_current),
                _queue.Select(Describe).ToArray());
        }
    }

    private static string Describe(ChallengeRequest item) =>
        string.IsNullOrWhiteSpace(item.Title) ? "Reto sin título" : item.Title;

    private void StartProcessor()
    {
        lock (_gate)
        {
            // If a loop is already running, it will pick up the new item itself.
            if (_processing || _queue.Count == 0) return;
            _processing = true;
        }

        // The task is not awaited, so the caller returns at once.
        _ = ProcessQueueAsync();
    }

    private async Task ProcessQueueAsync()
    {
        try
        {
            while (true)
            {
                TaskCompletionSource<bool> completion;
                ChallengeRequest next;
                lock (_gate)
                {
                    if (_queue.Count == 0) return;
                    next = _queue[0];
                    _queue.RemoveAt(0);
                    _current = next;
                    // RunContinuationsAsynchronously keeps the loop's continuation off the thread
                    // that completes it, such as the server event handler or a SkipCurrent caller.
                    _completion = completion = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                }

                NotifyChanged();
                try
                {
                    _server.PublishChallenge(next.ToWebMessage());
                    // Duración prevista + margen; si el overlay se queda mudo, no bloquea la cola.
                    await Task.WhenAny(completion.Task,
                        Task.Delay(next.DurationMs + next.SoundDelayMs + GuardMarginMs));
                }
                finally
                {
                    // Runs even if PublishChallenge throws, so the overlay is cleared and _current
                    // is reset.
                    _server.ClearChallenge(next.Id);
                    lock (_gate)
                    {
                        _current = null;
                        _completion = null;
                    }

                    NotifyChanged();
                }

                // Runs only after a normal finish; an exception leaves the loop straight through
                // the outer finally.
                await Task.Delay(GapBetweenChallengesMs);
            }
        }
        finally
        {
            bool hasPending;
            lock (_gate)
            {
                _processing = false;
                hasPending = _queue.Count > 0;
            }

            // Catches an Enqueue that arrived after the loop saw an empty list but before
            // _processing was reset, which StartProcessor would have turned away. It also restarts
            // after an exception ended the loop.
            if (hasPending) StartProcessor();
        }
    }

    private void Server_ChallengeCompleted(object? sender, Guid id)
    {
        TaskCompletionSource<bool>? completion = null;
        lock (_gate)
        {
            // Only the current id resolves the wait, so completion events for earlier challenges
            // are ignored.
            if (_current?.Id == id) completion = _completion;
        }

        completion?.TrySetResult(true);
    }

    private void NotifyChanged() => SnapshotChanged?.Invoke(this, Snapshot());
}

public sealed record ChallengeRequest(
    Guid Id,
    Guid AlertId,
    string? Title,
    string? DisplayName,
    string? AvatarUrl,
    string? EventImagePath,
    int DurationMs,
    string? MediaPath,
    bool SoundEnabled,
    string? SoundPath,
    double SoundVolume,
    int SoundDelayMs,
    string? Position,
    string? Size,
    string? EnterAnimation,
    string? ExitAnimation,
    string? TitleColor)
{
    public ChallengeWebMessage ToWebMessage() => new(
        Id, AlertId, Title, DisplayName, AvatarUrl, EventImagePath, DurationMs, MediaPath,
        SoundEnabled, SoundPath, SoundVolume, SoundDelayMs, Position, Size,
        EnterAnimation, ExitAnimation, TitleColor, null, null, null, false);
}

/// <summary>Vista compacta de la cola para pintarla en la consola.</summary>
public sealed record ChallengeQueueSnapshot(string? CurrentTitle, IReadOnlyList<string> Pending)
{
    /// <summary>
    /// Example: current "A" with two pending gives "En pantalla: A · 2 en espera".
    /// </summary>
    public string StatusText => (CurrentTitle, Pending.Count) switch
    {
        (null, 0) => "Sin retos en cola",
        (null, _) => PendingText,
        (_, 0) => $"En pantalla: {CurrentTitle}",
        _ => $"En pantalla: {CurrentTitle} · {PendingText}"
    };

    private string PendingText => Pending.Count switch
    {
        0 => "nada en espera",
        1 => "1 en espera",
        _ => $"{Pending.Count} en espera"
    };
}
