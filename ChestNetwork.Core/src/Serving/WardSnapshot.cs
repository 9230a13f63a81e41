/*
 * Captures a ward's position, disc radius, enabled flag, creator and permitted player ids.
 */
using System.Collections.Generic;
using System.Numerics;

namespace ChestNetwork.Core.Serving;

public sealed record WardSnapshot(Vector3 Position, float Radius, bool Enabled, long Creator, IReadOnlyCollection<long> Permitted);
