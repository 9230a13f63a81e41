/*
 * Captures one station extension's position, type, reach, name and stacking flag.
 */
using System.Numerics;

namespace ChestNetwork.Core.Serving;

public sealed record StationExtensionSnapshot(Vector3 Position, string StationType, float MaxStationDistance, string Name, bool Stacks);
