/*
 * Turns a ModConfig into one text line of pipe-separated key=value entries behind a format header,
 * and parses such a line back. Encode deduplicates and sorts every collection and writes enums and
 * counts as invariant integers, so neither entry order nor collection order depends on the input.
 * TryDecode splits on pipes, checks the header, and builds a key map that refuses malformed and
 * duplicated entries. It then reads each required key through the Try helpers in a fixed chain
 * that stops at the first failure. Keys the encoder never writes are stored in the map but never
 * read.
 */
using System.Globalization;
using ChestNetwork.Core.Filling;

namespace ChestNetwork.Core.Multiplayer;

/// <summary>
/// The configuration is host-decided, so every remote must reproduce it
/// exactly or planning diverges. The encoding is explicitly versioned and
/// canonical: equal configurations always produce identical bytes, and
/// version mismatches are refused rather than guessed at.
/// </summary>
public static class ModConfigCodec
{
    /// <summary>
    /// Leading token of every encoded line; TryDecode refuses any other first entry.
    /// </summary>
    private const string Header = "cn1";

    /// <summary>
    /// Stands for a null AllowedStationTypes, which keeps null apart from an empty list, since an
    /// empty list encodes as an empty value.
    /// </summary>
    private const string AllTypes = "*";

    public static string Encode(ModConfig config)
    {
        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        string types = config.AllowedStationTypes is null ? AllTypes : Names(config.AllowedStationTypes);
        // Kinds are deduplicated and ordered by enum value, so the same kinds listed in any order
        // encode identically; a null list encodes the same as an empty one.
        IEnumerable<ContainerKind> kinds = (config.ExcludedContainerKinds ?? [])
            .Distinct()
            .OrderBy(kind => kind);
        // Each kind goes out as its underlying integer: for example, kinds with values 3 and 1
        // become "1,3".
        string excluded = string.Join(",", kinds.Select(kind => ((int)kind).ToString(CultureInfo.InvariantCulture)));
        // Missing refuel settings are written as the default settings' values.
        FillSettings refuel = config.AutoRefuelSettings ?? FillSettings.Default;

        // Entries are written in a fixed order for identical bytes; decoding looks them up by key.
        // A null MaxPerAction is written as 0.
        return string.Join("|", [
            Header,
            "rule=" + ((int)config.ConnectionRule).ToString(CultureInfo.InvariantCulture),
            "inclusive=" + Flag(config.InclusiveBoundaries),
            "types=" + types,
            "excluded=" + excluded,
            "quality=" + ((int)config.QualityMatching).ToString(CultureInfo.InvariantCulture),
            "equipped=" + Flag(config.AllowEquippedItems),
            "refuel=" + Flag(config.AutoRefuel),
            "refuelreserve=" + refuel.MinimumReserve.ToString(CultureInfo.InvariantCulture),
            "refuelscope=" + ((int)refuel.ReserveScope).ToString(CultureInfo.InvariantCulture),
            "refuelmax=" + (refuel.MaxPerAction ?? 0).ToString(CultureInfo.InvariantCulture),
            "refuelforbidden=" + Names(refuel.ForbiddenItems ?? [])
        ]);
    }

    /// <summary>
    /// On failure, config holds ModConfig.Default and error describes the first problem found; on
    /// success, error is empty.
    /// </summary>
    public static bool TryDecode(string? text, out ModConfig config, out string error)
    {
        config = ModConfig.Default;
        if (string.IsNullOrEmpty(text))
        {
            error = "Empty configuration.";
            return false;
        }

        // Escaped names cannot contain a pipe, so each part is exactly one entry.
        string[] parts = text.Split('|');
        // parts has at least one element here because the text is non-empty.
        if (parts[0] != Header)
        {
            error = $"Unknown configuration format '{parts[0]}'.";
            return false;
        }

        Dictionary<string, string> values = new(StringComparer.Ordinal);
        foreach (string part in parts.Skip(1))
        {
            // The key ends at the first '='. A part with no '=', or one that starts with it, is
            // malformed: for example "=1", or the empty part produced by "cn1||rule=0".
            int separator = part.IndexOf('=');
            if (separator <= 0)
            {
                error = $"Malformed entry '{part}'.";
                return false;
            }

            string key = part[..separator];
            // A repeated key is refused rather than letting the last one win, so a line has only
            // one reading.
            if (values.ContainsKey(key))
            {
                error = $"Duplicated key '{key}'.";
                return false;
            }

            values.Add(key, part[(separator + 1)..]);
        }

        // The chain short-circuits, so error carries the message of the first helper that fails
        // and later keys go unchecked.
        if (!TryEnum<ConnectionRule>(values, "rule", out ConnectionRule rule, out error)
            || !TryFlag(values, "inclusive", out bool inclusive, out error)
            || !TryTypes(values, out IReadOnlyCollection<string>? types, out error)
            || !TryKinds(values, out IReadOnlyCollection<ContainerKind> excluded, out error)
            || !TryEnum<QualityMatching>(values, "quality", out QualityMatching quality, out error)
            || !TryFlag(values, "equipped", out bool equipped, out error)
            || !TryFlag(values, "refuel", out bool refuel, out error)
            || !TryCount(values, "refuelreserve", out int reserve, out error)
            || !TryEnum<ReserveScope>(values, "refuelscope", out ReserveScope scope, out error)
            || !TryCount(values, "refuelmax", out int maxPerAction, out error)
            || !TryGet(values, "refuelforbidden", out string forbidden, out error))
        {
            return false;
        }

        // Settings the encoding does not carry keep ModConfig.Default's values.
        config = ModConfig.Default with
        {
            ConnectionRule = rule,
            InclusiveBoundaries = inclusive,
            AllowedStationTypes = types,
            ExcludedContainerKinds = excluded,
            QualityMatching = quality,
            AllowEquippedItems = equipped,
            AutoRefuel = refuel
        };
        // InventoryUse is not encoded and is always set to Never here. A decoded refuelmax of 0
        // becomes null again, mirroring how Encode writes null.
        config.AutoRefuelSettings = FillSettings.Default with
        {
            InventoryUse = InventoryUse.Never,
            MinimumReserve = reserve,
            ReserveScope = scope,
            MaxPerAction = maxPerAction <= 0 ? null : maxPerAction,
            ForbiddenItems = Unescape(forbidden)
        };

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Flags are exactly "1" or "0"; TryFlag accepts nothing else.
    /// </summary>
    private static string Flag(bool value)
    {
        return value ? "1" : "0";
    }

    /// <summary>
    /// Unambiguously escapes each name before joining. A name may contain the
    /// joining characters, and an unescaped join could merge two distinct
    /// configurations into the same bytes — fatal for a signature meant to
    /// detect disagreement.
    /// </summary>
    private static string Names(IEnumerable<string> names)
    {
        // Null and empty names are dropped, and sorting after deduplication makes the result
        // independent of input order. Escaping turns commas into %2C, so Unescape's split on ','
        // falls only between names.
        IEnumerable<string> escaped = names
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .Select(Uri.EscapeDataString);
        return string.Join(",", escaped);
    }

    /// <summary>
    /// An empty value means no names rather than one empty name, matching how Names drops empty
    /// entries.
    /// </summary>
    private static string[] Unescape(string value)
    {
        return value.Length == 0
            ? []
            : value.Split(',').Select(Uri.UnescapeDataString).ToArray();
    }

    private static bool TryCount(Dictionary<string, string> values, string key, out int count, out string error)
    {
        count = 0;
        if (!TryGet(values, key, out string text, out error))
        {
            return false;
        }

        if (!TryInt(text, out count))
        {
            error = $"Invalid count '{text}' for '{key}'.";
            return false;
        }

        return true;
    }

    private static bool TryGet(Dictionary<string, string> values, string key, out string value, out string error)
    {
        // On a missing key, value is null; every caller returns false before reading it.
        if (!values.TryGetValue(key, out value!))
        {
            error = $"Missing key '{key}'.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool TryFlag(Dictionary<string, string> values, string key, out bool flag, out string error)
    {
        flag = false;
        if (!TryGet(values, key, out string text, out error))
        {
            return false;
        }

        if (text != "0" && text != "1")
        {
            error = $"Invalid flag '{text}' for '{key}'.";
            return false;
        }

        flag = text == "1";
        return true;
    }

    /// <summary>
    /// NumberStyles.None accepts plain digits only, so "-1", "+2" and " 5" fail, as does anything
    /// beyond int.MaxValue.
    /// </summary>
    private static bool TryInt(string value, out int number)
    {
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// An enum travels as its integer value and must match a defined member, so a value unknown to
    /// this side fails to decode.
    /// </summary>
    private static bool TryEnum<T>(Dictionary<string, string> values, string key, out T result, out string error) where T : struct, Enum
    {
        result = default;
        if (!TryGet(values, key, out string text, out error))
        {
            return false;
        }

        if (!TryInt(text, out int number) || !Enum.IsDefined(typeof(T), number))
        {
            error = $"Invalid value '{text}' for '{key}'.";
            return false;
        }

        result = (T)Enum.ToObject(typeof(T), number);
        return true;
    }

    /// <summary>
    /// The wildcard gives null (no restriction); any other text, including an empty one, becomes an
    /// unescaped array.
    /// </summary>
    private static bool TryTypes(Dictionary<string, string> values, out IReadOnlyCollection<string>? types, out string error)
    {
        types = null;
        if (!TryGet(values, "types", out string text, out error))
        {
            return false;
        }

        if (text == AllTypes)
        {
            return true;
        }

        types = Unescape(text);
        return true;
    }

    /// <summary>
    /// An empty value means no excluded kinds. Otherwise every comma-separated item must be the
    /// integer of a defined ContainerKind, and one bad item fails the whole key.
    /// </summary>
    private static bool TryKinds(Dictionary<string, string> values, out IReadOnlyCollection<ContainerKind> kinds, out string error)
    {
        kinds = [];
        if (!TryGet(values, "excluded", out string text, out error))
        {
            return false;
        }

        if (text.Length == 0)
        {
            return true;
        }

        List<ContainerKind> list = [];
        foreach (string item in text.Split(','))
        {
            if (!TryInt(item, out int number) || !Enum.IsDefined(typeof(ContainerKind), number))
            {
                error = $"Invalid container kind '{item}'.";
                return false;
            }

            // Duplicates in the text are kept as given, though Encode never writes any.
            list.Add((ContainerKind)number);
        }

        kinds = list;
        return true;
    }
}
