using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ChestNetwork.Core.Credit;

/// <summary>
/// What sits in one <c>debts.N</c> file: the unpaid debts, each beside the saved chests
/// that identified the items it holds.
///
/// Shape of the file:
/// no length fields, decimal and floats round-tripped. Item ids and the world name are the
/// only strings in it and travel percent-encoded rather than being quoted.
///
/// ```
/// ChestNetwork debts 1
/// world &lt;uid&gt; &lt;escaped name&gt;
/// save &lt;n&gt;
/// debt &lt;playerId&gt; &lt;quality&gt; &lt;units&gt; &lt;cause&gt; &lt;escaped itemId&gt;
/// chest &lt;prefab&gt; &lt;x&gt; &lt;y&gt; &lt;z&gt;
/// chest …
/// debt …
/// end &lt;number of debts&gt;
/// ```
///
/// The trailing <c>end</c> record is what tells a clean write from a torn one. It names the
/// number of debts written, and anything after it — or a read that stops before it — makes
/// the file Unreadable.
///
/// <paramref name="SaveNumber"/> is the number baked into the file name too; the copy here
/// is what tells a file left from another save apart.
/// </summary>
public sealed record DebtFile(WorldIdentity World, uint SaveNumber,
    IReadOnlyList<SavedDebt> Debts)
{
    /// <summary>The only format this reader understands.</summary>
    public const int FormatVersion = 1;

    /// <summary>The marker a debts file opens with.</summary>
    private const string Magic = "ChestNetwork debts";

    /// <summary>The prefix the file name carries; the number after it is the save's.</summary>
    private const string Prefix = "debts.";

    /// <summary>The file <paramref name="saveNumber"/> is kept under in every world.</summary>
    public static string FileName(uint saveNumber) =>
        Prefix + saveNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>The save a debts file name belongs to, or null when it is not one at all.</summary>
    public static uint? SaveNumberOf(string fileName)
    {
        // Only plain digits count after the prefix. NumberStyles.None rejects a sign or spaces, so
        // "debts.-1", "debts." and any number past uint.MaxValue all give null.
        return fileName.StartsWith(Prefix, StringComparison.Ordinal)
            && uint.TryParse(fileName[Prefix.Length..],
                NumberStyles.None, CultureInfo.InvariantCulture, out uint saveNumber)
            ? saveNumber
            : null;
    }

    /// <summary>
    /// The world's folder: its name with every character other than a letter, a digit,
    /// '_' or '-' turned into an underscore, then its uid.
    ///
    /// World names are arbitrary — "A/../B" is a world a player can have — so the name
    /// contributes nothing but its sanitised form, and the uid is what makes two worlds
    /// that name the same thing able to live side by side.
    /// </summary>
    public static string FolderName(WorldIdentity world)
    {
        // Example: the name "A/../B" with uid 7 gives "A____B-7".
        var folder = new StringBuilder(world.Name.Length);
        foreach (char c in world.Name)
            folder.Append(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '-'
                ? c
                : '_');
        return folder.Append('-').Append(world.Uid.ToString(CultureInfo.InvariantCulture)).ToString();
    }

    /// <summary>
    /// Which of a world's debts files are obsolete: every save number other than <paramref name="saveNumber"/>
    /// and the one before it, in ordinal order of their names.
    /// </summary>
    public static IReadOnlyList<string> Obsolete(IEnumerable<string> fileNames, uint saveNumber) =>
        fileNames
            .Where(name =>
            {
                if (SaveNumberOf(name) is not { } n) return false;
                // The zero check is needed because saveNumber - 1 is unchecked uint arithmetic; at
                // save 0 it would wrap to uint.MaxValue and spare that file. At save 5, debts.5
                // and debts.4 stay, while debts.3 and debts.6 are both obsolete.
                return n != saveNumber && (saveNumber == 0 || n != saveNumber - 1);
            })
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// <paramref name="debts"/> as referenced from the world, each chest located through
    /// <paramref name="locate"/>. Chests the locator cannot find are left out, which
    /// shortens the reference rather than guessing at it.
    /// </summary>
    public static IReadOnlyList<SavedDebt> Snapshot(IEnumerable<CreditDebt> debts,
        Func<string, SavedChest?> locate) =>
        debts.Select(debt => new SavedDebt(debt.PlayerId, debt.Item, debt.Units, debt.Cause,
            debt.Chests.Select(locate).Where(chest => chest is not null)!
                .Select(chest => chest!.Value).ToList())).ToList();

    /// <summary>Writes the file.</summary>
    public string Encode()
    {
        var builder = new StringBuilder();
        builder.Append(Magic).Append(' ').Append(Number(FormatVersion)).Append('\n');
        // Escaping keeps spaces and line breaks out of the name, which is what lets the reader
        // split every line on single spaces.
        builder.Append("world ").Append(Number(World.Uid)).Append(' ')
            .Append(Uri.EscapeDataString(World.Name)).Append('\n');
        builder.Append("save ").Append(Number(SaveNumber)).Append('\n');
        foreach (var debt in Debts)
        {
            builder.Append("debt ").Append(Number(debt.PlayerId)).Append(' ')
                .Append(Number((long)debt.Item.Quality)).Append(' ')
                .Append(Number(debt.Units)).Append(' ')
                .Append(debt.Cause).Append(' ')
                .Append(Uri.EscapeDataString(debt.Item.ItemId)).Append('\n');
            // Chest lines must follow their debt, because the reader attaches each chest to the
            // most recent debt line.
            foreach (var chest in debt.Chests)
                builder.Append("chest ").Append(Number(chest.Prefab)).Append(' ')
                    .Append(Number(chest.Position.X)).Append(' ')
                    .Append(Number(chest.Position.Y)).Append(' ')
                    .Append(Number(chest.Position.Z)).Append('\n');
        }
        // Written last: a reader that stops before this line did not see the whole file.
        builder.Append("end ").Append(Number(Debts.Count)).Append('\n');
        return builder.ToString();
    }

    /// <summary>Reads a file, judged by the save it is being read under.</summary>
    public static DebtFileRead Read(string? text, WorldIdentity world, uint saveNumber)
    {
        // An absent file is Missing, kept apart from a present file that fails to parse.
        if (text is null) return Nothing(DebtFileStatus.Missing);

        // Split always yields at least one element, so lines[0] exists even for empty text. The
        // final newline leaves an empty last element, which the end check allows.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        string[] header = lines[0].Split(' ');
        if (!lines[0].StartsWith(Magic + " ", StringComparison.Ordinal)
            || header.Length != 3
            || !int.TryParse(header[2], NumberStyles.None, CultureInfo.InvariantCulture, out int version))
            return Nothing(DebtFileStatus.Unreadable);
        // The version is judged before the body is parsed, so a file of another format reports
        // OtherVersion instead of failing as Unreadable on records it does not know.
        if (version != FormatVersion) return Nothing(DebtFileStatus.OtherVersion);

        DebtFile? file = Parse(lines);
        if (file is null) return Nothing(DebtFileStatus.Unreadable);
        // Each status names the first test that failed: only a readable file is compared by world,
        // and only a file of this world by save number.
        if (file.World != world) return Nothing(DebtFileStatus.OtherWorld);
        return file.SaveNumber == saveNumber
            ? new DebtFileRead(DebtFileStatus.Applied, file.Debts)
            : Nothing(DebtFileStatus.OtherSave);
    }

    private static DebtFile? Parse(string[] lines)
    {
        string[] worldLine = lines.Length > 1 ? lines[1].Split(' ') : Array.Empty<string>();
        string[] saveLine = lines.Length > 2 ? lines[2].Split(' ') : Array.Empty<string>();
        // The uid may be negative, but the save number may not.
        if (worldLine.Length != 3 || worldLine[0] != "world"
            || !long.TryParse(worldLine[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long uid)
            || Unescape(worldLine[2]) is not { } worldName
            || saveLine.Length != 2 || saveLine[0] != "save"
            || !uint.TryParse(saveLine[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint saveNumber))
            return null;

        var world = new WorldIdentity(worldName, uid);
        var debts = new List<(SavedDebt Debt, List<SavedChest> Chests)>();
        for (int i = 3; i < lines.Length; i++)
        {
            string[] fields = lines[i].Split(' ');
            // A blank line before the end record arrives here with an empty first field and falls
            // to default, so blank lines are allowed only after end.
            switch (fields[0])
            {
                case "debt":
                    if (fields.Length != 6
                        || ParseDebt(fields) is not { } debt) return null;
                    // ParseDebt built Chests as a List, so the cast hands back that same list and
                    // later chest lines fill the debt in place.
                    debts.Add((debt, (List<SavedChest>)debt.Chests));
                    continue;
                case "chest":
                    // A chest line before any debt has nothing to belong to.
                    if (fields.Length != 5 || debts.Count <= 0
                        || ParseChest(fields) is not { } chest) return null;
                    debts[^1].Chests.Add(chest);
                    continue;
                case "end":
                    // The end record and nothing after it. A count that disagrees with what
                    // was read is a torn file by the same token as a missing one.
                    if (fields.Length != 2
                        || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out int written)
                        || written != debts.Count
                        || lines.Skip(i + 1).Any(line => line.Length > 0))
                        return null;
                    return new DebtFile(world, saveNumber,
                        debts.Select(d => d.Debt).ToList());
                default:
                    return null;
            }
        }
        // Reached the end of the lines without the end record: the write was interrupted.
        return null;
    }

    private static SavedDebt? ParseDebt(string[] fields)
    {
        // Enum.TryParse also accepts numeric strings. IsDefined and the ToString comparison leave
        // only the exact name Encode writes, so "0" or an undefined value is Unreadable. Units
        // take no sign and must be above zero, and the item id must unescape to something
        // non-empty.
        if (!long.TryParse(fields[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long playerId)
            || !int.TryParse(fields[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int quality)
            || !long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out long units)
            || units <= 0
            || !Enum.TryParse(fields[4], out DebtCause cause)
            || !Enum.IsDefined(typeof(DebtCause), cause)
            || cause.ToString() != fields[4]
            || Unescape(fields[5]) is not { Length: > 0 } itemId)
            return null;
        return new SavedDebt(playerId, new ItemKey(itemId, quality), units, cause, new List<SavedChest>());
    }

    private static SavedChest? ParseChest(string[] fields)
    {
        // NumberStyles.Float accepts the exponent form, such as "1E+20", that the "R" format can
        // write.
        if (!int.TryParse(fields[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int prefab)
            || !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            || !float.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            return null;
        return new SavedChest(prefab, new System.Numerics.Vector3(x, y, z));
    }

    /// <summary>The field unescaped, or null when it is not escaped exactly as <see cref="Encode"/> writes it.</summary>
    private static string? Unescape(string field)
    {
        // UnescapeDataString leaves a malformed sequence as it is, so "%zz" re-escapes to "%25zz"
        // and is refused. A lowercase "%2f" is refused too, since EscapeDataString writes
        // uppercase hex.
        string text = Uri.UnescapeDataString(field);
        return Uri.EscapeDataString(text) == field ? text : null;
    }

    private static DebtFileRead Nothing(DebtFileStatus status) =>
        new(status, Array.Empty<SavedDebt>());

    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// "R" is the round-trip format, so a saved position is meant to read back as the same float it
    /// was written from.
    /// </summary>
    private static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);
}
