/*
 * Remembers the response for each request id so that a repeated request gets the first answer
 * instead of running again. At most 256 ids are kept, and the oldest is evicted first once that is
 * exceeded; a single lock guards both the map and the queue. Ids are compared ordinally, so they
 * are case-sensitive.
 */
using SelvaLix.StrikersConnector.Contracts;

namespace SelvaLix.StrikersConnector.Actions;

public sealed class StrikersRequestDeduplicator
{
    const int MaximumEntries = 256;

    readonly object _sync = new();
    readonly Dictionary<string, StrikersEventResponse> _responses = new(StringComparer.Ordinal);
    readonly Queue<string> _order = new();

    public bool TryGet(string requestId, out StrikersEventResponse response)
    {
        lock (_sync)
        {
            return _responses.TryGetValue(requestId, out response!);
        }
    }

    public void Store(StrikersEventResponse response)
    {
        // Blank ids are never cached.
        if (string.IsNullOrWhiteSpace(response.RequestId)) return;

        lock (_sync)
        {
            // The first stored response wins; a later Store for the same id changes nothing,
            // including its place in the eviction order.
            if (_responses.ContainsKey(response.RequestId)) return;

            _responses[response.RequestId] = response;
            _order.Enqueue(response.RequestId);
            while (_order.Count > MaximumEntries)
                _responses.Remove(_order.Dequeue());
        }
    }
}
