/*
 * Turns the host's ModConfig into one pipe-separated line of key=value fields and back. Encode
 * writes the header and then every field, sorting and de-duplicating collections so equal settings
 * give equal text. TryDecode checks the header, builds a key map, then parses each required field
 * through the Try helpers and stops at the first bad one. Both sides must agree on key names and
 * on how list values are escaped, and a setting Encode does not write cannot come back from
 * TryDecode.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Uri = System.Uri;
using ChestNetwork.Core.Filling;

namespace ChestNetwork.Core.Multiplayer;

/// <summary>
/// The host's settings, shared with every client. Missing fields are rejected,
/// so a malformed or truncated message can never become a default setting.
/// </summary>
public static class ModConfigCodec
{
    /// <summary>
    /// Must be the first pipe-separated part of the text; TryDecode rejects anything else before it
    /// reads any field.
    /// </summary>
    private const string Header = "cn1";
    /// <summary>
    /// Encodes a null AllowedStationTypes; an empty collection encodes as an empty value instead,
    /// so null and empty stay distinct after a round trip.
    /// </summary>
    private const string AllTypes = "*";

    /// <summary>
    /// Throws on a null config; null collections and a null AutoRefuelSettings are written as empty
    /// or default values, so every key TryDecode asks for is present in the output.
    /// </summary>
    public static string Encode(ModConfig config)
    {
        if (config == null)
        {
            throw new System.ArgumentNullException(nameof(config));
        }

        string types = config.AllowedStationTypes == null
            ? AllTypes
            : Names(config.AllowedStationTypes);
        // A missing fill setting is written as FillSettings.Default's values rather than left out.
        FillSettings fill = config.AutoRefuelSettings ?? FillSettings.Default;
        // Kinds go out as their numeric values, de-duplicated and sorted: kinds 4, 1, 4 become
        // "1,4", which TryKinds reads back.
        string excluded = string.Join(
            ",",
            (config.ExcludedContainerKinds ?? System.Array.Empty<ContainerKind>())
                .Distinct()
                .OrderBy(kind => kind)
                .Select(kind => ((int)kind).ToString(CultureInfo.InvariantCulture)));
        // Field order does not matter to TryDecode, which looks keys up by name. A null
        // MaxPerAction is written as 0, which decodes back to null; ChestReserve and
        // OpeningSafetyDelay are clamped to 0 because TryInt accepts only unsigned digits.
        // InventoryUse is not written.
        return string.Join(
            "|",
            Header,
            "rule=" + ((int)config.ConnectionRule).ToString(CultureInfo.InvariantCulture),
            "inclusive=" + Flag(config.InclusiveBoundaries),
            "types=" + types,
            "excluded=" + excluded,
            "quality=" + ((int)config.QualityMatching).ToString(CultureInfo.InvariantCulture),
            "equipped=" + Flag(config.AllowEquippedItems),
            "keep=" + Flag(config.ServerKeepsChests),
            "refuel=" + Flag(config.AutoRefuel),
            "refuelreserve=" + fill.MinimumReserve.ToString(CultureInfo.InvariantCulture),
            "refuelscope=" + ((int)fill.ReserveScope).ToString(CultureInfo.InvariantCulture),
            "refuelmax=" + (fill.MaxPerAction ?? 0).ToString(CultureInfo.InvariantCulture),
            "refuelforbidden=" + Names(fill.ForbiddenItems ?? System.Array.Empty<string>()),
            "chestreserve=" + System.Math.Max(0, config.ChestReserve).ToString(
                CultureInfo.InvariantCulture),
            "openingdelay=" + System.Math.Max(0, config.OpeningSafetyDelay).ToString(
                CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// On any failure config stays ModConfig.Default and error names the first problem; on success
    /// error is empty.
    /// </summary>
    public static bool TryDecode(
        string text,
        out ModConfig config,
        out string error)
    {
        config = ModConfig.Default;
        if (string.IsNullOrEmpty(text))
        {
            error = "Empty configuration.";
            return false;
        }
        string[] lines = text.Split('|');
        // Split always returns at least one part, so lines[0] exists; text without '|' is compared
        // whole against the header.
        if (lines[0] != Header)
        {
            error = "Unknown configuration format '" + lines[0] + "'.";
            return false;
        }

        var values = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // Keys are case-sensitive; keys that no Try call asks for are stored and then ignored.
        foreach (string line in lines.Skip(1))
        {
            int separator = line.IndexOf('=');
            // Requires a non-empty key, so "=x" and "x" fail. Only the first '=' splits, so
            // "a=b=c" gives key "a" and value "b=c".
            if (separator <= 0)
            {
                error = "Malformed entry '" + line + "'.";
                return false;
            }
            string key = line.Substring(0, separator);
            // A repeated key fails the whole decode rather than letting one copy win.
            if (values.ContainsKey(key))
            {
                error = "Duplicated key '" + key + "'.";
                return false;
            }
            values.Add(key, line.Substring(separator + 1));
        }

        // Short-circuits, so error comes from the first failing field in this order and later
        // fields are not checked.
        if (!TryEnum(values, "rule", out ConnectionRule rule, out error) ||
            !TryFlag(values, "inclusive", out bool inclusive, out error) ||
            !TryTypes(values, out IReadOnlyCollection<string>? types, out error) ||
            !TryKinds(values, out IReadOnlyCollection<ContainerKind>? kinds, out error) ||
            !TryEnum(values, "quality", out QualityMatching quality, out error) ||
            !TryFlag(values, "equipped", out bool equipped, out error) ||
            !TryFlag(values, "refuel", out bool refuel, out error) ||
            !TryCount(values, "refuelreserve", out int reserve, out error) ||
            !TryEnum(values, "refuelscope", out ReserveScope scope, out error) ||
            !TryCount(values, "refuelmax", out int maximum, out error) ||
            !TryGet(values, "refuelforbidden", out string forbidden, out error) ||
            !TryFlag(values, "keep", out bool keepChests, out error) ||
            !TryCount(values, "chestreserve", out int chestReserve, out error) ||
            !TryCount(values, "openingdelay", out int openingDelay, out error))
        {
            return false;
        }

        // Starting from Default means any setting the message does not carry keeps its default
        // value.
        config = ModConfig.Default with
        {
            ConnectionRule = rule,
            InclusiveBoundaries = inclusive,
            AllowedStationTypes = types,
            ExcludedContainerKinds = kinds,
            QualityMatching = quality,
            AllowEquippedItems = equipped,
            AutoRefuel = refuel,
        };
        // InventoryUse is not in the message, so decoded settings always carry Never; a refuelmax
        // of 0 turns back into a null limit.
        config.AutoRefuelSettings = FillSettings.Default with
        {
            InventoryUse = InventoryUse.Never,
            MinimumReserve = reserve,
            ReserveScope = scope,
            MaxPerAction = maximum <= 0 ? (int?)null : maximum,
            ForbiddenItems = Unescape(forbidden),
        };
        config.ServerKeepsChests = keepChests;
        config.ChestReserve = chestReserve;
        config.OpeningSafetyDelay = openingDelay;
        error = string.Empty;
        return true;
    }

    private static string Flag(bool value) => value ? "1" : "0";

    /// <summary>
    /// Drops null or empty names, de-duplicates and sorts ordinally, then percent-escapes each so a
    /// comma, pipe or '=' inside a name cannot break the separators: ["b","a","b",""] becomes
    /// "a,b".
    /// </summary>
    private static string Names(IEnumerable<string> names) => string.Join(
        ",",
        names.Where(name => !string.IsNullOrEmpty(name))
            .Distinct(System.StringComparer.Ordinal)
            .OrderBy(name => name, System.StringComparer.Ordinal)
            .Select(Uri.EscapeDataString));

    /// <summary>
    /// Inverse of Names; an empty value gives an empty array rather than one empty name.
    /// </summary>
    private static string[] Unescape(string value) => value.Length == 0
        ? System.Array.Empty<string>()
        : value.Split(',').Select(Uri.UnescapeDataString).ToArray();
    /// <summary>
    /// A missing key keeps TryGet's "Missing key" error; text that is present but not digits
    /// reports "Invalid count".
    /// </summary>
    private static bool TryCount(
        Dictionary<string, string> values,
        string key,
        out int count,
        out string error)
    {
        count = 0;
        if (!TryGet(values, key, out string text, out error))
        {
            return false;
        }
        if (!TryInt(text, out count))
        {
            error = "Invalid count '" + text + "' for '" + key + "'.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every reader goes through this lookup, so any absent key fails with the same message.
    /// </summary>
    private static bool TryGet(
        Dictionary<string, string> values,
        string key,
        out string value,
        out string error)
    {
        if (!values.TryGetValue(key, out value!))
        {
            error = "Missing key '" + key + "'.";
            return false;
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Only "0" and "1" are valid; "true" or an empty value fail instead of defaulting.
    /// </summary>
    private static bool TryFlag(
        Dictionary<string, string> values,
        string key,
        out bool flag,
        out string error)
    {
        flag = false;
        if (!TryGet(values, key, out string text, out error))
        {
            return false;
        }
        if (text != "0" && text != "1")
        {
            error = "Invalid flag '" + text + "' for '" + key + "'.";
            return false;
        }
        flag = text == "1";
        return true;
    }

    /// <summary>
    /// NumberStyles.None accepts plain digits that fit in an int: "12" passes, while "-1", "+1", "
    /// 1" and "2147483648" fail.
    /// </summary>
    private static bool TryInt(string value, out int number) =>
        int.TryParse(
            value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out number);

    /// <summary>
    /// The number must be a declared member of T, so a value such as 99 fails instead of becoming
    /// an undefined enum value.
    /// </summary>
    private static bool TryEnum<T>(
        Dictionary<string, string> values,
        string key,
        out T result,
        out string error) where T : struct, System.Enum
    {
        result = default;
        if (!TryGet(values, key, out string text, out error))
        {
            return false;
        }
        if (!TryInt(text, out int number) || !System.Enum.IsDefined(typeof(T), number))
        {
            error = "Invalid value '" + text + "' for '" + key + "'.";
            return false;
        }
        result = (T)System.Enum.ToObject(typeof(T), number);
        return true;
    }

    private static bool TryTypes(
        Dictionary<string, string> values,
        out IReadOnlyCollection<string>? types,
        out string error)
    {
        types = null;
        if (!TryGet(values, "types", out string text, out error))
        {
            return false;
        }
        // The marker maps back to null; any other text, including an empty one, becomes a list.
        if (text == AllTypes)
        {
            return true;
        }
        types = Unescape(text);
        return true;
    }

    private static bool TryKinds(
        Dictionary<string, string> values,
        out IReadOnlyCollection<ContainerKind> kinds,
        out string error)
    {
        kinds = System.Array.Empty<ContainerKind>();
        if (!TryGet(values, "excluded", out string text, out error))
        {
            return false;
        }
        // Empty text means no exclusions; otherwise each comma part must be a defined
        // ContainerKind, so "1,,2" fails on its empty part.
        if (text.Length == 0)
        {
            return true;
        }
        var parsed = new List<ContainerKind>();
        foreach (string value in text.Split(','))
        {
            if (!TryInt(value, out int number) || !System.Enum.IsDefined(typeof(ContainerKind), number))
            {
                error = "Invalid container kind '" + value + "'.";
                return false;
            }
            parsed.Add((ContainerKind)number);
        }
        kinds = parsed;
        return true;
    }
}
