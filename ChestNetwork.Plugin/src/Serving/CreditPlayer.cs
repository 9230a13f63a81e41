using UnityEngine;

namespace ChestNetwork.Plugin.Serving;

/// One player as a deposit sees them: a dedicated client, or the host's own seat in a listen session.
internal readonly struct CreditPlayer
{
    private CreditPlayer(long uid, long playerId, string name, Vector3 position) => (Uid, PlayerId, Name, Position) = (uid, playerId, name, position);

    public long Uid { get; }
    public long PlayerId { get; }
    public string Name { get; }
    public Vector3 Position { get; }

    public static CreditPlayer Of(ZNetPeer peer)
    {
        var uid = peer.m_uid;
        var playerId = peer.m_playerID;
        var name = peer.m_playerName;
        var character = ZDOMan.instance.GetZDO(peer.m_characterID);
        // When the character object is not found, the peer's reference position is used instead.
        return new(uid, playerId, name, character is not null ? character.GetPosition() : peer.GetRefPos());
    }

    /// The host's own seat: it has a session id and a profile, and no peer entry.
    public static CreditPlayer Local()
    {
        // Without a running game there is no profile, so the id becomes 0 and the name "host".
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        var avatar = Player.m_localPlayer;
        // Without a spawned avatar, the host's reference position is used instead.
        return new(ZDOMan.GetSessionID(), profile?.GetPlayerID() ?? 0L, profile?.GetName() ?? "host",
            avatar != null ? avatar.transform.position : ZNet.instance.GetReferencePosition());
    }

    /// True for the host's own session and for any player who still has a peer.
    public static bool IsConnected(long uid) => uid == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(uid) is not null;
}
