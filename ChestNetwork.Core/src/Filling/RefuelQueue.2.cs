using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Filling
{
    /// <summary>
    /// FIFO of machine ids waiting for a refuel check. Identical ids are queued once.
    /// </summary>
    public sealed class RefuelQueue
    {
        private readonly Queue<string> _order = new();
        private readonly HashSet<string> _queued = new(StringComparer.Ordinal);

        /// <summary>
        /// The set and queue always hold the same ids, so either count would do.
        /// </summary>
        public int Count => _queued.Count;

        /// <summary>Returns false when the machine is already queued.</summary>
        public bool Enqueue(string machineId)
        {
            // Null ids are rejected, and a machine can be queued again only after it has been
            // dequeued.
            if (machineId == null || !_queued.Add(machineId))
                return false;
            _order.Enqueue(machineId);
            return true;
        }

        public bool TryDequeue(out string machineId)
        {
            if (_order.Count == 0)
            {
                // The out value is empty on failure only to satisfy the non-null signature; check
                // the return value instead.
                machineId = string.Empty;
                return false;
            }
            machineId = _order.Dequeue();
            _queued.Remove(machineId);
            return true;
        }

        public void Clear()
        {
            _order.Clear();
            _queued.Clear();
        }
    }
}
