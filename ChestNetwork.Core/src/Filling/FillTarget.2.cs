/*
 * Describes one machine slot to fill: its machine id, slot number, position, remaining room and
 * the item ids it accepts. The accepted ids are copied to an array in both the constructor and the
 * init setter, and a null list becomes empty. Equality compares that list element by element with
 * ordinal comparison instead of by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ChestNetwork.Core.Filling
{
    public sealed record FillTarget
    {
        public string MachineId { get; init; }
        public int Slot { get; init; }
        public Vector3 Position { get; init; }
        public double RemainingCapacity { get; init; }

        private readonly IReadOnlyList<string> _acceptedItems = Array.Empty<string>();

        public IReadOnlyList<string> AcceptedItems
        {
            get => _acceptedItems;
            // Null becomes an empty array, so the field is never null and Equals and GetHashCode
            // can use it directly.
            init => _acceptedItems = value?.ToArray() ?? Array.Empty<string>();
        }

        public FillTarget(string machineId, int slot, Vector3 position, double remainingCapacity, IEnumerable<string> acceptedItems)
        {
            MachineId = machineId;
            Slot = slot;
            Position = position;
            RemainingCapacity = remainingCapacity;
            _acceptedItems = acceptedItems?.ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Two targets built from separate but identical id lists are equal here, because the lists
        /// are compared by content.
        /// </summary>
        public bool Equals(FillTarget? other)
            => other != null
               && string.Equals(MachineId, other.MachineId, StringComparison.Ordinal)
               && Slot == other.Slot
               && Position.Equals(other.Position)
               && RemainingCapacity.Equals(other.RemainingCapacity)
               && _acceptedItems.SequenceEqual(other._acceptedItems, StringComparer.Ordinal);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(MachineId);
            hash.Add(Slot);
            hash.Add(Position);
            hash.Add(RemainingCapacity);
            // Only the count of accepted ids is hashed. This agrees with Equals, because equal
            // lists always have equal counts.
            hash.Add(_acceptedItems.Count);
            return hash.ToHashCode();
        }
    }
}
