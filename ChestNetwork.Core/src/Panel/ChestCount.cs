/*
 * Formats an item count for display, showing "999+" above the cap and 0 for negatives.
 */
using System;
using System.Globalization;

namespace ChestNetwork.Core.Panel;

// The count cap.
public static class ChestCount
{
    public const int Cap = 999;

    public static string Format(int count)
        => count > Cap ? $"{Cap.ToString(CultureInfo.InvariantCulture)}+" : Math.Max(0, count).ToString(CultureInfo.InvariantCulture);
}
