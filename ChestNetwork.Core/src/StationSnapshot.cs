using System.Numerics;

namespace ChestNetwork.Core;

/// <summary>
/// A snapshot of one producing building a player can stand next to.
/// </summary>
public sealed record StationSnapshot(string Id, Vector3 Position, float Range, string StationType);
