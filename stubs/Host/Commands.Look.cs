// What the player can look at in the world: its inventory and what it wears, the pieces around,
// chests' contents, machines' states, armor stands, items lying on the ground.
using System.Linq;
using UnityEngine;

namespace ChestNetwork.Host;

internal static partial class Commands
{
    /// <summary>
    /// Prints what the world holds by reading the game's own components and ZDOs through Host: the
    /// player's inventory and worn items, each placed piece with its distance and creator, chests,
    /// machines and armor stands, and items on the ground. The plural commands loop over
    /// World.Pieces and call the single-piece commands by piece name.
    /// </summary>
    [Command("inv", "", "the player's inventory (row 0 is the hotbar) and what it wears")]
    private static void Inv(string[] args)
    {
        var player = Host.Player;
        Host.ShowInventory(player.GetInventory());
        var worn = new[] { player.m_helmetItem, player.m_chestItem, player.m_legItem, player.m_shoulderItem, player.m_utilityItem, player.m_rightItem, player.m_leftItem }
            .Where(item => item != null).Select(item => Localization.instance.Localize(item.m_shared.m_name));
        Host.Say("wears: " + (worn.Any() ? string.Join(", ", worn) : "nothing"));
    }

    [Command("pieces", "", "the pieces of the world by name: place, distance from the player, creator")]
    private static void Pieces(string[] args)
    {
        foreach (var placed in Host.World.Pieces)
        {
            var at = Vector3.Distance(Host.Player.transform.position, placed.Position);
            string state;
            try
            {
                // Any ArgumentException here is printed in place of the state, so one piece that
                // cannot be resolved does not stop the listing.
                var piece = Host.Find(placed.Name).GetComponent<Piece>();
                state = $"{Localization.instance.Localize(piece.m_name)}, creator {piece.GetCreator()}";
            }
            catch (System.ArgumentException e)
            {
                state = e.Message;
            }
            Host.Say($"{placed.Name,-10} {placed.Prefab,-10} at {Parse.Of(placed.Position),-10} {at,6:0.0} m  {state}");
        }
    }

    [Command("chest", "NAME", "a chest's contents (as its ZDO holds them), its owner, whether it is in use")]
    private static void Chest(string[] args)
    {
        var container = Host.Find(args[0]).GetComponent<Container>() ?? throw new System.ArgumentException($"{args[0]} is no chest");
        Host.ShowInventory(container.GetInventory());
        Host.Say($"owner: {Owner(container.m_nview.GetZDO().GetOwner())}{(container.IsInUse() ? ", in use" : string.Empty)}");
    }

    [Command("chests", "", "every chest's contents")]
    private static void Chests(string[] args)
    {
        foreach (var placed in Host.World.Pieces.Where(p => Host.World.Prefab(p.Prefab).GetComponent<Container>() != null))
        {
            Host.Say(placed.Name + ":");
            Chest(new[] { placed.Name });
        }
    }

    [Command("machine", "NAME", "a machine's state: queued ore, fuel, burning")]
    private static void Machine(string[] args)
    {
        var go = Host.Find(args[0]);
        var zdo = go.GetComponent<ZNetView>().GetZDO();
        if (go.GetComponent<Smelter>() is { } smelter)
        {
            var queue = Enumerable.Range(0, smelter.GetQueueSize()).Select(i => zdo.GetString("item" + i)).GroupBy(n => n).Select(g => $"{g.Key} x{g.Count()}");
            Host.Say($"{Localization.instance.Localize(smelter.m_name)}: ore {smelter.GetQueueSize()}/{smelter.m_maxOre} ({string.Join(", ", queue)})"
                     + (smelter.m_maxFuel > 0 ? $", fuel {smelter.GetFuel():0.##}/{smelter.m_maxFuel}" : string.Empty));
        }
        else if (go.GetComponent<CookingStation>() is { } cooking)
            Host.Say($"{Localization.instance.Localize(cooking.m_name)}: fuel {cooking.GetFuel():0.##}/{cooking.m_maxFuel}");
        else if (go.GetComponent<Fireplace>() is { } fire)
            Host.Say($"{Localization.instance.Localize(fire.m_name)}: fuel {zdo.GetFloat(ZDOVars.s_fuel):0.##}/{fire.m_maxFuel}, {(fire.IsBurning() ? "burning" : "out")}");
        else if (go.GetComponent<ArmorStand>() is { } stand)
            for (var i = 0; i < stand.m_slots.Count; i++)
                Host.Say($"{stand.m_slots[i].m_slot,-9} {(stand.HaveAttachment(i) ? stand.GetAttachedItem(i) : "-")}");
        else
            throw new System.ArgumentException($"{args[0]} is no machine");
        Host.Say($"owner: {Owner(zdo.GetOwner())}");
    }

    [Command("machines", "", "every machine's and armor stand's state")]
    private static void Machines(string[] args)
    {
        foreach (var placed in Host.World.Pieces.Where(p => Host.World.Prefab(p.Prefab) is var prefab
                     && (prefab.GetComponent<Smelter>() ?? prefab.GetComponent<CookingStation>() ?? (Component)prefab.GetComponent<Fireplace>() ?? prefab.GetComponent<ArmorStand>()) != null))
        {
            Host.Say(placed.Name + ":");
            Machine(new[] { placed.Name });
        }
    }

    [Command("stand", "NAME", "an armor stand's slots")]
    private static void Stand(string[] args) => Machine(args);

    [Command("drops", "", "the items lying on the ground")]
    private static void Drops(string[] args)
    {
        var drops = ItemDrop.s_instances.Where(d => d && d.gameObject.activeInHierarchy).ToList();
        Host.Say(drops.Count == 0 ? "nothing on the ground" : $"{drops.Count} on the ground:");
        foreach (var drop in drops) Host.Say($"  {Host.Describe(drop.m_itemData)} at {Parse.Of(drop.transform.position)}");
    }

    /// <summary>"server" for this session, the peer's name for a peer's.</summary>
    internal static string Owner(long uid) =>
        uid == 0L ? "nobody" : uid == ZDOMan.GetSessionID() ? "server (local player)" : ZNet.instance.GetPeer(uid)?.m_playerName ?? uid.ToString();
}
