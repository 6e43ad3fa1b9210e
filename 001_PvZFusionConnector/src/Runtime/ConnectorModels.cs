/*
 * Pairs an item key with a count as one validated action and holds such actions in a bounded,
 * thread-safe FIFO queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Il2Cpp;
using UnityEngine;

namespace PvZFusionConnector.Runtime
{
    public sealed record ValidatedAction(string ItemKey, int Count);

    public sealed class ActionQueue
    {
        private readonly ConcurrentQueue<ValidatedAction> _queue = new();
        private readonly int _capacity;
        /// <summary>
        /// Counts reserved slots; it rises before Enqueue, so Count can briefly exceed the items
        /// actually stored.
        /// </summary>
        private int _count;
        public ActionQueue(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
        }
        public int Count => Volatile.Read(ref _count);
        /// <summary>
        /// Reserves a slot by compare-and-swap on _count and retries if another thread changed it
        /// first; with capacity 2 and two items held, it returns false without enqueuing.
        /// </summary>
        public bool TryEnqueue(ValidatedAction action)
        {
            while (true)
            {
                int observed = Volatile.Read(ref _count);
                if (observed >= _capacity) return false;
                if (Interlocked.CompareExchange(ref _count, observed + 1, observed) == observed)
                {
                    _queue.Enqueue(action);
                    return true;
                }
            }
        }
        internal bool TryTakeForInspection(out ValidatedAction action)
        {
            if (_queue.TryDequeue(out action!))
            {
                // The slot is freed only after a successful dequeue.
                Interlocked.Decrement(ref _count);
                return true;
            }
            return false;
        }
    }
}
