/*
 * Bounds a concurrent FIFO of work items. TryEnqueue reserves a slot in _count with a
 * compare-and-swap before adding, and TryDequeue releases one after removing.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace PvZFusionConnector.Runtime;

public sealed class ExecutionWorkItem
{
    public ExecutionWorkItem(string itemKey = "pvz_add_sun_25", int? row = null, int? column = null, ViewerAttribution? attribution = null)
    {
        ItemKey = itemKey;
        Row = row;
        Column = column;
        Attribution = attribution;
        // RunContinuationsAsynchronously keeps code awaiting this result from running inline on
        // the thread that completes it.
        Completion = new TaskCompletionSource<ActionExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public string ItemKey { get; }
    public int? Row { get; }
    public int? Column { get; }
    public ViewerAttribution? Attribution { get; }
    public TaskCompletionSource<ActionExecutionResult> Completion { get; }
}

public sealed class ExecutionQueue
{
    private readonly int _capacity;
    private readonly ConcurrentQueue<ExecutionWorkItem> _queue = new();
    private int _count;

    public ExecutionQueue(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _capacity = capacity;
    }

    /// <summary>
    /// Retries when another thread changes _count between the read and the swap. With capacity 2
    /// and _count at 2 it returns false without queuing. The slot is claimed before Enqueue, so
    /// _count can briefly exceed the items present but never the capacity.
    /// </summary>
    public bool TryEnqueue(ExecutionWorkItem item)
    {
        while (true)
        {
            var current = Volatile.Read(ref _count);
            if (current >= _capacity)
            {
                return false;
            }

            if (Interlocked.CompareExchange(ref _count, current + 1, current) == current)
            {
                _queue.Enqueue(item);
                return true;
            }
        }
    }

    public bool TryDequeue(out ExecutionWorkItem? item)
    {
        if (_queue.TryDequeue(out item))
        {
            Interlocked.Decrement(ref _count);
            return true;
        }

        item = null;
        return false;
    }
}
