using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ChestNetwork.Core.Serving;

/// <summary>A chest's privacy setting, in the game's own order.</summary>
public enum ChestPrivacy
{
    Private,
    Group,
    Public,
}

// Who may read a chest.
public static class ChestAccess
{
    public static bool IsAccessible(ChestPrivacy privacy, long creator, long playerId, bool checksWards, Vector3 position, IEnumerable<WardSnapshot> wards)
    {
        var allowed = privacy switch
        {
            ChestPrivacy.Public => true,
            ChestPrivacy.Private => creator == playerId,
            _ => false
        };
        // Denied chests, and calls that skip wards, return here without enumerating wards.
        if (!allowed || !checksWards) return allowed;

        var blocked = false;
        foreach (var ward in wards)
        {
            // A point exactly at Radius is outside the ward.
            if (ward is null || !ward.Enabled || HorizontalDistance(ward.Position, position) >= ward.Radius) continue;
            // One covering ward admitting the player grants access even if another covering ward
            // excludes them.
            if (ward.Creator == playerId || ward.Permitted.Contains(playerId)) return true;
            blocked = true;
        }
        // No enabled ward covers the chest, so it stays open.
        return !blocked;
    }

    // Planar: a ward's protected volume is a horizontal disc.
    static float HorizontalDistance(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();
}
