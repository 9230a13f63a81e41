/*
 * Small helpers for a settings screen: an edit buffer that compares a working value with its
 * start, a lookup that finds a value's list position, a visibility rule by scope, builders for
 * localisation tokens, a slider step table and a multilingual text catalog. SliderScale.Steps
 * produces the sorted array that SliderScale.IndexOf searches. TextCatalog gathers texts across
 * Add calls into per-language maps that Resolve reads. Problems is static and checks one map on
 * its own, without touching that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrador.ConfigurationParasite
{
    public sealed class PendingEdit<T>
    {
        public PendingEdit(T initial)
        {
            Initial = initial;
            Current = initial;
        }

        public T Initial { get; }
        public T Current { get; set; }

        /// <summary>
        /// This uses T's default equality, so a reference type without its own Equals counts as
        /// changed whenever Current is a different instance, even if the contents match.
        /// </summary>
        public bool IsChanged => !EqualityComparer<T>.Default.Equals(Current, Initial);
    }

    public static class EnumChoice
    {
        public static int IndexOf<T>(IReadOnlyList<T> values, T current)
        {
            for (var index = 0; index < values.Count; index++)
            {
                if (EqualityComparer<T>.Default.Equals(values[index], current))
                    return index;
            }

            // When current is absent, or the list is empty, this returns 0, so an unknown stored
            // value selects the first entry.
            return 0;
        }
    }

    public static class SettingVisibility
    {
        /// <summary>
        /// Player settings show everywhere, while ServerImposed settings and their aliases Server
        /// and HostedAll show only where isClient is false.
        /// </summary>
        public static bool IsVisible(SettingScope scope, bool isClient) => scope == SettingScope.Player || !isClient;
    }

    public static class SettingTokens
    {
        /// <summary>
        /// Parts are joined with underscores and lowercased; for example, prefix "Mod", section
        /// "Audio" and key "Volume" give "$mod_audio_volume".
        /// </summary>
        public static string Label(string prefix, string section, string key) => Token(prefix + "_" + section + "_" + key);

        public static string Description(string prefix, string section, string key) =>
            Token(prefix + "_" + section + "_" + key + "_desc");

        public static string Section(string prefix, string section) => Token(prefix + "_section_" + section);

        public static string EnumValue(string prefix, string enumTypeName, string value) =>
            Token(prefix + "_" + enumTypeName + "_" + value);

        public static string Choice(string prefix, string section, string key, string choice) =>
            Token(prefix + "_" + section + "_" + key + "_" + choice);

        private static string Token(string name) => "$" + name.ToLowerInvariant();
    }

    public static class SliderScale
    {
        public const int MaxLinearSteps = 100;

        // Steps a slider covers between two bounds: every value of a small
        // range, a readable 1-2-5 ladder over a wide one, always both bounds.
        public static int[] Steps(int min, int max, int current)
        {
            // Swapping the bounds lets callers pass them in either order.
            if (max < min)
            {
                (min, max) = (max, min);
            }

            // The current value is clamped into range and added, so the slider can land on it even
            // when it falls off the ladder; the sorted set keeps the steps ordered and unique.
            var steps = new SortedSet<int> { min, max, Clamp(current, min, max) };

            // The long cast keeps max - min from overflowing on wide ranges, such as -2000000000
            // to 2000000000.
            if ((long)max - min <= MaxLinearSteps)
            {
                // A long counter lets the loop end when max is int.MaxValue, where an int counter
                // would wrap around.
                for (var value = (long)min; value <= max; value++) steps.Add((int)value);
            }
            else
            {
                // The loop walks 1, 10, 100 and so on up to max, adding 1, 2 and 5 times each
                // magnitude when strictly between the bounds. For example, min 0, max 1000 and
                // current 37 give 0, 1, 2, 5, 10, 20, 37, 50, 100, 200, 500, 1000. A range wholly
                // below 1 gets only its bounds and the current value.
                for (long magnitude = 1; magnitude <= max; magnitude *= 10)
                {
                    foreach (var mantissa in new long[] { 1, 2, 5 })
                    {
                        var value = magnitude * mantissa;
                        if (value > min && value < max) steps.Add((int)value);
                    }
                }
            }

            return steps.ToArray();
        }

        public static int IndexOf(int[] steps, int value)
        {
            if (steps.Length == 0) return 0;

            var clamped = Clamp(value, steps[0], steps[steps.Length - 1]);
            var index = Array.BinarySearch(steps, clamped);
            // A value between two steps maps to the next larger one. For example, in steps 0, 1,
            // 2, 5, 10 the value 7 misses, and ~index is 4, which selects 10.
            return index < 0 ? Math.Min(steps.Length - 1, ~index) : index;
        }

        private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    public sealed class TextCatalog
    {
        public const string Fallback = "English";

        public static readonly IReadOnlyList<string> Languages =
            ["English", "French", "German", "Spanish", "Portuguese_Brazilian", "Polish", "Russian", "Chinese"];

        /// <summary>
        /// Keys are held without their leading "$", as Normalize leaves them.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _byLanguage =
            new(StringComparer.Ordinal);

        public void Add(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> byLanguage)
        {
            foreach (var language in byLanguage)
            {
                if (!_byLanguage.TryGetValue(language.Key, out var texts))
                {
                    texts = new Dictionary<string, string>(StringComparer.Ordinal);
                    _byLanguage[language.Key] = texts;
                }

                // A later Add overwrites earlier texts for the same normalized key, so the last
                // map added wins.
                foreach (var text in language.Value) texts[Normalize(text.Key)] = text.Value;
            }
        }

        public IReadOnlyList<KeyValuePair<string, string>> Resolve(string language)
        {
            if (!_byLanguage.TryGetValue(Fallback, out var english))
                return Array.Empty<KeyValuePair<string, string>>();

            _byLanguage.TryGetValue(language, out var translated);

            // English decides which keys appear and in what ordinal order. A translation only
            // replaces values for those keys, and a language with no texts falls back entirely to
            // English.
            return english
                .OrderBy(text => text.Key, StringComparer.Ordinal)
                .Select(text => new KeyValuePair<string, string>(
                    text.Key,
                    translated is not null && translated.TryGetValue(text.Key, out var value) ? value : text.Value))
                .ToList();
        }

        public static IReadOnlyList<string> Problems(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> byLanguage)
        {
            var problems = new List<string>();

            // Without English there is no key set to compare against, so checking stops at this
            // one problem.
            if (!byLanguage.TryGetValue(Fallback, out var english))
            {
                problems.Add(Fallback + ": missing language");
                return problems;
            }

            var keys = new HashSet<string>(english.Keys.Select(Normalize), StringComparer.Ordinal);

            // English is checked too, so blank English texts are reported as missing.
            foreach (var language in Languages)
            {
                if (!byLanguage.TryGetValue(language, out var texts))
                {
                    problems.Add(language + ": missing language");
                    continue;
                }

                // Texts that are blank or only whitespace count as missing.
                var present = new HashSet<string>(
                    texts.Where(text => text.Value.Trim().Length > 0).Select(text => Normalize(text.Key)),
                    StringComparer.Ordinal);

                problems.AddRange(keys.Where(key => !present.Contains(key))
                    .OrderBy(key => key, StringComparer.Ordinal)
                    .Select(key => language + ": missing " + key));

                problems.AddRange(texts.Keys.Select(Normalize).Where(key => !keys.Contains(key))
                    .OrderBy(key => key, StringComparer.Ordinal)
                    .Select(key => language + ": orphan " + key));
            }

            // Languages outside the fixed list are reported, but their keys are not checked.
            problems.AddRange(byLanguage.Keys.Where(language => !Languages.Contains(language))
                .OrderBy(language => language, StringComparer.Ordinal)
                .Select(language => language + ": unknown language"));

            return problems;
        }

        /// <summary>
        /// Only one leading "$" is removed.
        /// </summary>
        private static string Normalize(string key) => key.StartsWith("$", StringComparison.Ordinal) ? key[1..] : key;
    }
}
