using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using Filling = ChestNetwork.Core.Filling;

namespace ChestNetwork.Plugin.Machines;

/// <summary>What the fill answers on screen. Shared by the single and the all-machines fill: the wording per
/// item is one formula, and the two differ only in what they summarize.</summary>
internal static class FillFeedback
{
    public const string Preparing = "$chestnetwork_fill_preparing";
    public const string MachineBusy = "$chestnetwork_fill_machine_busy";
    public const string AlreadyFull = "$chestnetwork_fill_already_full";
    public const string NothingToAdd = "$chestnetwork_fill_nothing_to_add";
    public const string HoverAction = "$chestnetwork_fill_hover";
    public const string AllHoverAction = "$chestnetwork_fill_all_hover";

    public static void Show(Player player, Filling.FillStatus status, IReadOnlyList<Withdrawal> inserted)
    {
        // Inserted items take precedence over the status. With nothing inserted, only NothingAvailable
        // and AlreadyFull produce a message, and every other status shows nothing.
        string key = inserted.Count > 0 ? Added(inserted)
            : status == Filling.FillStatus.NothingAvailable ? NothingToAdd
            : status == Filling.FillStatus.AlreadyFull ? AlreadyFull
            : null;
        if (key != null) player.Message(MessageHud.MessageType.Center, key);
    }

    /// <summary>One line for what was added, plus one each for machines left short and machines found
    /// busy.</summary>
    public static void ShowAll(Player player, Filling.NetworkFillPlan plan, IReadOnlyList<Withdrawal> inserted,
        int filled, int busy)
    {
        var lines = new List<string>();

        var shortage = plan.MachinesShort.Count;
        // The shortage line only accompanies a success line. With nothing inserted, any shortage
        // reports nothing to add, which outranks already full.
        if (inserted.Count > 0)
        {
            lines.Add(Localization.instance.Localize("$chestnetwork_fill_all_done", Count(filled), Added(inserted)));
            if (shortage > 0) lines.Add(Localization.instance.Localize("$chestnetwork_fill_all_short", Count(shortage)));
        }
        else if (shortage > 0) lines.Add(Localization.instance.Localize(NothingToAdd));
        else if (plan.Slots.Any(slot => slot.Plan.Status == Filling.FillStatus.AlreadyFull)) lines.Add(Localization.instance.Localize(AlreadyFull));

        // The busy line is added in every case, so a fill that found only busy machines shows just
        // this line.
        if (busy > 0) lines.Add(Localization.instance.Localize("$chestnetwork_fill_all_busy", Count(busy)));

        if (lines.Count > 0) player.Message(MessageHud.MessageType.Center, string.Join("\n", lines));
    }

    /// <summary>
    /// The invariant culture keeps counts free of locale-specific formatting.
    /// </summary>
    private static string Count(int count) => count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Amounts are summed per item across all withdrawals, in order of each item's first
    /// appearance. For example, 3 and 5 of one item become "+8" followed by its localized name.
    /// </summary>
    private static string Added(IReadOnlyList<Withdrawal> inserted) =>
        string.Join(", ", inserted.GroupBy(w => w.ItemId).Select(group =>
            $"+{group.Sum(w => w.Amount)} {Localization.instance.Localize(group.Key)}"));
}
