/*
 * Remembers up to 256 responses by request id so that a repeated id can be answered without
 * running again. One lock guards both the dictionary and the insertion-order queue, and once the
 * count passes 256 the oldest ids are removed first.
 */
using SelvaLix.CrashConnector.Contracts;

namespace SelvaLix.CrashConnector.Actions;

public sealed class CrashRequestDeduplicator
{
    private const int MaximumEntries = 256;

    private readonly object _sync = new();
    private readonly Dictionary<string, CrashEventResponse> _responses = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public bool TryGet(string requestId, out CrashEventResponse response)
    {
        lock (_sync)
        {
            return _responses.TryGetValue(requestId, out response!);
        }
    }

    public void Store(CrashEventResponse response)
    {
        if (string.IsNullOrWhiteSpace(response.RequestId))
        {
            return;
        }

        lock (_sync)
        {
            // The first response stored for an id wins. Dropping later ones keeps the queue free
            // of duplicate ids, so it stays in step with the dictionary.
            if (_responses.ContainsKey(response.RequestId))
            {
                return;
            }

            _responses[response.RequestId] = response;
            _order.Enqueue(response.RequestId);

            while (_order.Count > MaximumEntries)
            {
                _responses.Remove(_order.Dequeue());
            }
        }
    }
}
