/*
 * Returns the containers that pass the usability check and lie inside the station network, ordered
 * nearest-first by squared distance to the network origin, with ties broken by ordinal Id. Input
 * is first passed through Deduplication.ById keyed on Id. Each candidate is then filtered through
 * IsEligible and paired with its distance. The pairs are sorted, and only the containers are
 * copied out.
 */
using System;
using System.Collections.Generic;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core;

public sealed class ContainerSelector
{
    private readonly ModConfig _config;
    private readonly ContainerUsability _usability;

    public ContainerSelector(ModConfig? config = null)
    {
        _config = ModConfig.Validate(config);
        _usability = new ContainerUsability(_config);
    }

    public IReadOnlyList<ContainerSnapshot> Select(
        StationNetwork network,
        IEnumerable<ContainerSnapshot> containers)
    {
        if (network is null)
        {
            throw new ArgumentNullException(nameof(network));
        }
        // An empty network returns before the containers sequence is read at all.
        if (network.IsEmpty)
        {
            return Array.Empty<ContainerSnapshot>();
        }

        var ordered = Deduplication.ById(containers, container => container.Id);
        var eligible = new List<KeyValuePair<double, ContainerSnapshot>>(ordered.Count);
        // One scratch list is shared by every Contains call in this loop instead of being
        // allocated per container.
        var nearby = new List<int>();
        foreach (var container in ordered)
        {
            if (!IsEligible(container, network, nearby))
            {
                continue;
            }

            eligible.Add(new KeyValuePair<double, ContainerSnapshot>(
                Geometry.DistanceSquared(network.Origin, container.Position),
                container));
        }

        // List.Sort is not stable, so equal distances fall back to an ordinal Id comparison to
        // keep the order independent of input order.
        eligible.Sort(static (a, b) => CompareByDistanceThenId(a, b));
        var result = new ContainerSnapshot[eligible.Count];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = eligible[i].Value;
        }
        return result;
    }

    private static int CompareByDistanceThenId(
        KeyValuePair<double, ContainerSnapshot> a,
        KeyValuePair<double, ContainerSnapshot> b)
    {
        var compared = a.Key.CompareTo(b.Key);
        return compared != 0
            ? compared
            : string.CompareOrdinal(a.Value.Id, b.Value.Id);
    }

    private bool IsEligible(
        ContainerSnapshot container,
        StationNetwork network,
        List<int> nearby)
    {
        // A container qualifies only when the usability check returns null and the network
        // contains its position.
        return _usability.Check(container) is null
            && network.Contains(container.Position, _config.InclusiveBoundaries, nearby);
    }
}
