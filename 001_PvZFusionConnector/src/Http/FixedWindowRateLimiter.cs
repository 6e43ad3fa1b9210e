/*
 * Caps calls at a fixed count per clock window, which by default is one whole Unix second. A lock
 * guards the window and the count, so concurrent request tasks share a single budget.
 */
namespace PvZFusionConnector.Http;

public sealed class FixedWindowRateLimiter {
    private readonly int _limit;
    private readonly Func<long> _clock;
    private readonly object _gate = new();
    private long _window;
    private int _count;

    public FixedWindowRateLimiter(int limit, Func<long>? clock = null) {
        if (limit <= 0) {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }
        _limit = limit;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _window = _clock();
    }

    public bool TryAcquire() {
        lock (_gate) {
            long currentWindow = _clock();
            if (currentWindow != _window) {
                _window = currentWindow;
                _count = 0;
            }

            _count++;
            // Rejected calls still raise the count. With a limit of 10, the eleventh call in a
            // second returns false; the first call in the next second resets the count to 1 and
            // passes.
            return _count <= _limit;
        }
    }
}
