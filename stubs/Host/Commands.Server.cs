// What a modded peer's plug-in sends the server besides its handshake: its asks to the credit
// desk (ChestNetwork_Credit) and the wear of the kept chests it sees (ChestNetwork_Wear), written
// with the core's own codecs; and the chests' world data as the server holds it, loaded or not.
using System;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Keeping;
using UnityEngine;

namespace ChestNetwork.Host;

internal static partial class Commands
{
    [Command("credit", "NAME ask ITEM N [MIN]|use ID ITEM N|release ID|answer ID ASKED GIVEN",
        "a peer's plug-in at the credit desk: asks for chest items, uses a credit, gives it back, answers a reclaim")]
    private static void Credit(string[] args)
    {
        var peer = PeerNamed(args[0]);
        CreditMessage message = args[1] switch
        {
            "ask" => new CreditMessage.Ask(Item(args[2]), Int(args[3]), args.Length > 4 ? Int(args[4]) : 0),
            "use" => new CreditMessage.Acknowledge(new Consumed(Int(args[2]), Item(args[3]), Int(args[4]))),
            "release" => new CreditMessage.Release(Int(args[2])),
            "answer" => new CreditMessage.Answer(new Returned(Int(args[2]), Int(args[3]), Int(args[4]))),
            _ => throw new ArgumentException("credit NAME ask|use|release|answer ..."),
        };
        var package = new ZPackage();
        package.Write(CreditCodec.Encode(new[] { message }));
        peer.Client.Invoke("ChestNetwork_Credit", package);
        Host.Frames(1);
    }

    [Command("wear", "NAME CHEST DAMAGE [SUPPORT]", "a peer's plug-in reports the wear of a kept chest it sees (damage dealt, support left)")]
    private static void Wear(string[] args)
    {
        var peer = PeerNamed(args[0]);
        var zdo = ChestData(args[1]) ?? throw new ArgumentException($"no chest '{args[1]}'");
        var report = new WearReport(new ObjectId(zdo.m_uid.UserID, zdo.m_uid.ID), Parse.Float(args[2]), args.Length > 3 ? Parse.Float(args[3]) : null, null, null);
        var package = new ZPackage();
        package.Write(WearCodec.Encode(report));
        peer.Client.Invoke("ChestNetwork_Wear", package);
        Host.Frames(1);
    }

    [Command("kept", "", "every chest's world data as the server holds it: owner, loaded here or not, in use, health")]
    private static void Kept(string[] args)
    {
        foreach (var placed in Host.World.Pieces.Where(p => Host.World.Prefab(p.Prefab).GetComponent<Container>() != null))
        {
            var zdo = ChestData(placed.Name);
            if (zdo == null) Host.Say($"{placed.Name,-10} gone");
            else Host.Say($"{placed.Name,-10} owner {Owner(zdo.GetOwner())}, {(zdo.Created ? "loaded" : "not loaded")}"
                          + $"{(zdo.GetInt(ZDOVars.s_inUse) == 1 ? ", in use" : string.Empty)}, health {zdo.GetFloat(ZDOVars.s_health, Host.World.Prefab(placed.Prefab).GetComponent<WearNTear>()?.m_health ?? 0f):0.#}");
        }
    }

    /// <summary>A chest's world object, found by its prefab and place whether or not it is loaded.</summary>
    private static ZDO ChestData(string name)
    {
        var placed = Host.World.Pieces.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        return placed == null ? null : ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(zdo =>
            zdo.GetPrefab() == placed.Prefab.GetStableHashCode() && Vector3.Distance(zdo.GetPosition(), placed.Position) < 0.01f);
    }

    /// <summary>An item of the world file by its prefab name, as the plug-in keys it (quality 1).</summary>
    private static ItemKey Item(string prefab) => new(Host.World.Prefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1);
}
