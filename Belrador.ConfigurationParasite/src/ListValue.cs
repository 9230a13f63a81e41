using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrador.ConfigurationParasite
{
    public static class ListValue
    {
        /// <summary>
        /// Null and empty give an empty array; blank entries and spaces around commas are dropped,
        /// so " a,,b " yields ["a","b"].
        /// </summary>
        public static string[] Split(string? value) =>
            (value ?? string.Empty).Split(',').Select(entry => entry.Trim()).Where(entry => entry.Length > 0).ToArray();

        // The given checked set fixes which choices come out, in the order of
        // the choices; anything outside the choices given follows them in the
        // order it had. A null result means nothing changed.
        public static string? Edit(string? initial, IReadOnlyList<string> choices, IEnumerable<string> checkedChoices)
        {
            // Ordinal comparison: choices differing only in case stay distinct.
            var wanted = new HashSet<string>(checkedChoices, StringComparer.Ordinal);
            var isChoice = new HashSet<string>(choices, StringComparer.Ordinal);
            var start = Split(initial);

            // Checked choices come first in choice order, then kept foreign entries; Distinct
            // removes repeats from either side.
            var picked = choices.Where(wanted.Contains)
                .Concat(start.Where(entry => !isChoice.Contains(entry)))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            // Compared as sets, so a reordering alone counts as no change and returns null.
            return new HashSet<string>(start, StringComparer.Ordinal).SetEquals(picked)
                ? null
                : string.Join(",", picked);
        }

        public static bool Contains(string? value, string choice) => Split(value).Contains(choice, StringComparer.Ordinal);
    }
}
