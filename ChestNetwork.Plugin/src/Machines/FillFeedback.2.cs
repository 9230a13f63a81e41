using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Adapters;
using UnityEngine;

namespace ChestNetwork.Plugin.Machines;

/// How a fill action presents itself. The action itself lives in `NetworkAction`, shared with
/// every other network flow.
internal static class FillFeedback
{
    /// The text keys behind the actions, shared by every fill.
    public const string Preparing = "$chestnetwork_fill_preparing";
    public const string MachineBusy = "$chestnetwork_fill_machine_busy";
    public const string AlreadyFull = "$chestnetwork_fill_already_full";
    public const string NothingToAdd = "$chestnetwork_fill_nothing_to_add";
    public const string HoverAction = "$chestnetwork_fill_hover";
    public const string AllHoverAction = "$chestnetwork_fill_all_hover";

    /// Tells the player what a fill added, or why it added nothing.
    public static void Show(Player player, FillStatus status, IReadOnlyList<Withdrawal> inserted)
    {
        // A non-empty insert list always wins; the status only explains an empty result, and other
        // statuses show nothing.
        var message = inserted.Count > 0
            ? Added(inserted)
            : status switch
            {
                FillStatus.Full => AlreadyFull,
                FillStatus.NothingUseful => NothingToAdd,
                _ => null
            };

        if (message != null)
            player.Message(MessageHud.MessageType.Center, message);
    }

    /// Reports a whole kind fill: what went in, how many machines that reached, how many still
    /// wanted something, and how many were skipped as busy.
    public static void ShowAll(Player player, NetworkFillPlan plan, IReadOnlyList<Withdrawal> inserted, int filled, int busy)
    {
        var lines = new List<string>();
        var shorted = plan.MachinesShort.Count;

        if (inserted.Count > 0)
        {
            lines.Add(Localization.instance.Localize("$chestnetwork_fill_all_done",
                Count(filled), Added(inserted)));

            // Machines left short are only reported alongside a fill that added something.
            if (shorted > 0)
                lines.Add(Localization.instance.Localize("$chestnetwork_fill_all_short", Count(shorted)));
        }
        else if (shorted > 0)
        {
            // Nothing added while some machines still want more means the chests had nothing
            // useful.
            lines.Add(Localization.instance.Localize(NothingToAdd));
        }
        else if (plan.Slots.Any(slot => slot.Plan.Status == FillStatus.Full))
        {
            lines.Add(Localization.instance.Localize(AlreadyFull));
        }

        // The busy line is added in every case, so it can be the only line shown.
        if (busy > 0)
            lines.Add(Localization.instance.Localize("$chestnetwork_fill_all_busy", Count(busy)));

        if (lines.Count > 0)
            player.Message(MessageHud.MessageType.Center, string.Join("\n", lines));
    }

    /// <summary>
    /// Invariant culture keeps the counts free of locale-specific digit grouping.
    /// </summary>
    private static string Count(int count) => count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// What a fill actually added, one item kind per clause.
    private static string Added(IReadOnlyList<Withdrawal> inserted) =>
        string.Join(", ", inserted.GroupBy(w => w.ItemId)
            .Select(group => $"+{group.Sum(w => w.Amount)} {Localization.instance.Localize(group.Key)}"));
}
