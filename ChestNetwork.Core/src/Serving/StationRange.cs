/*
 * Computes a station's range as its base plus one step for each nearby extension of the same type.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ChestNetwork.Core.Serving;

// Nearby extensions of the station's type each add extraRangePerLevel,
// unstackable extensions counting once per name.
public static class StationRange
{
    public static float BuildRange(Vector3 position, string stationType, float baseRange, float extraRangePerLevel, IEnumerable<StationExtensionSnapshot> extensions)
    {
        // Its count sets the bonus, and its names block repeated unstackable extensions.
        var counted = new List<string>();
        foreach (var extension in extensions)
        {
            if (extension is null || !string.Equals(extension.StationType, stationType, StringComparison.Ordinal)) continue;
            // Uses 3D distance against each extension's own reach.
            if (Vector3.Distance(extension.Position, position) >= extension.MaxStationDistance) continue;
            // A name counted once already, even by a stacking extension, blocks an unstackable one
            // of that name.
            if (!extension.Stacks && counted.Contains(extension.Name)) continue;
            counted.Add(extension.Name);
        }
        // Base 20, step 5 and three counted names give 35.
        return baseRange + counted.Count * extraRangePerLevel;
    }
}
