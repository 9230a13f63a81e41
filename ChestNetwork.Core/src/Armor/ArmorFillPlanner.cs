using System.Globalization;
using ChestNetwork.Core.Deposit;

namespace ChestNetwork.Core.Armor;

/// <summary>What the planner decided, before the deposit pass makes it real.</summary>
public sealed class ArmorFillPlan : INetworkPlan
{
    internal ArmorFillPlan(string? anchorSet, int anchorTier, int referenceQuality,
        IReadOnlyList<KeyValuePair<ArmorSlot, ArmorPiece>> choices)
    {
        AnchorSet = anchorSet;
        AnchorTier = anchorTier;
        ReferenceQuality = referenceQuality;
        Choices = choices;
        ContainersTouched = Internal.ContainerIds.Touched(choices.Select(choice => choice.Value.ContainerId));
    }

    /// <summary>Set of the chosen anchor; null when there was nothing to choose from.</summary>
    public string? AnchorSet { get; }

    /// <summary>Tier of the anchor.</summary>
    public int AnchorTier { get; }

    /// <summary>Quality the score measures against: the lower median of the anchor set's best quality per slot.</summary>
    public int ReferenceQuality { get; }

    /// <summary>Slot-to-piece picks, in ascending slot order.</summary>
    public IReadOnlyList<KeyValuePair<ArmorSlot, ArmorPiece>> Choices { get; }

    /// <summary>Containers holding a picked piece that the deposit must open.</summary>
    public IReadOnlyList<string> ContainersTouched { get; }

    public bool IsEmpty => Choices.Count == 0;
}

/// <summary>Chooses, deterministically, which piece fills each free armor slot.</summary>
/// <remarks>
/// The planner decides; the network's deposit pass executes. Plan first, then
/// call the existing deposit so its safety gates all run.
///
/// Everything it weighs is already on <see cref="ArmorPiece"/>; plans come out
/// the same for the same input.
/// </remarks>
public sealed class ArmorFillPlanner
{
    /// <summary>Piece with its set, tier and source rank already worked out.</summary>
    private sealed class Candidate
    {
        public Candidate(ArmorPiece piece, ArmorIdentity identity, int sourceRank)

        {
            Piece = piece;
            Identity = identity;
            SourceRank = sourceRank;
        }


        /// <summary>The piece itself.</summary>
        public ArmorPiece Piece { get; }

        /// <summary>Set and tier the catalog resolved for the piece.</summary>
        public ArmorIdentity Identity { get; }

        /// <summary>Position in the caller's processing order; earlier ranks outrank later ones.</summary>
        public int SourceRank { get; }
    }

    private readonly ArmorSetCatalog _catalog;
    private readonly ArmorFillSettings _settings;

    public ArmorFillPlanner(ArmorSetCatalog? catalog = null, ArmorFillSettings? settings = null)
    {
        _catalog = catalog ?? ArmorSetCatalog.Vanilla;
        _settings = settings ?? ArmorFillSettings.Default;
    }

    /// <summary>Plans which piece fills each free slot.</summary>
    /// <param name="candidates">Pieces standing in read-time order (player first, then chests in the caller's
    ///     processing order). A piece held twice by two scans is still one piece.</param>
    /// <param name="containerOrder">Container ids in the caller's processing order; pieces in an earlier-ranked
    ///     container outrank later ones.</param>
    /// <param name="freeSlots">Free armor slots.</param>
    /// <param name="inventoryWidth">Columns in a player row, for the hotbar rule.</param>
    public ArmorFillPlan Plan(IEnumerable<ArmorPiece> candidates, IReadOnlyList<string> containerOrder,
        IEnumerable<ArmorSlot> freeSlots, int inventoryWidth)
    {
        var rankOf = new Dictionary<string, int>(StringComparer.Ordinal);
        // Ranks start at 1 because the player's own inventory takes rank 0 and so outranks every
        // chest; a repeated id keeps its first rank.
        foreach (var id in containerOrder ?? [])
            if (id is not null && !rankOf.ContainsKey(id))
                rankOf.Add(id, rankOf.Count + 1);

        var slots = ArmorSlots.Normalize(freeSlots);
        // Two scans of the same chest slot collapse to one piece; the player's inventory keys as
        // an empty container id.
        var pool = Internal.Deduplication.ById(candidates, IdentityOf)
            .Where(piece => slots.Contains(piece.SlotType) && IsSource(piece, rankOf, inventoryWidth))
            .Select(piece => new Candidate(piece, _catalog.Resolve(piece),
                piece.ContainerId is null ? 0 : rankOf[piece.ContainerId]))
            .ToList();

        // With nothing to pick, the plan has a null anchor set and zeros, and IsEmpty is true.
        if (pool.Count == 0)
            return new ArmorFillPlan(null, 0, 0, []);

        // The anchor is derived, never asked for: the set that covers the most
        // free slots, at the highest tier, wearing the best quality.
        var anchor = pool.GroupBy(c => c.Identity.SetKey, StringComparer.Ordinal)
            .Select(set =>
            {
                // Best quality per covered slot, so Coverage counts distinct slots, not pieces.
                var best = set
                    .GroupBy(c => c.Piece.SlotType)
                    .Select(slot => slot.Max(c => c.Piece.Quality))
                    .ToArray();

                return new { Set = set.Key, Coverage = best.Length, Tier = set.Max(c => c.Identity.Tier), MeanQuality = best.Average(), Best = best };
            })
            .OrderByDescending(s => s.Coverage)
            .ThenByDescending(s => s.Tier)
            .ThenByDescending(s => s.MeanQuality)
            .ThenBy(s => s.Set, StringComparer.Ordinal)
            .First();

        // The set's own quality, not the player's current armor: the lower
        // middle of the anchor set's best quality per slot — with four slots
        // that is the second lowest, not the top one.
        var reference = LowerMedian(anchor.Best);

        var choices = new List<KeyValuePair<ArmorSlot, ArmorPiece>>();
        // SortedSet iteration keeps choices in ascending slot order.
        foreach (var slot in slots)
            if (pool.Where(c => c.Piece.SlotType == slot)
                    .OrderBy(c => Distance(c, anchor.Set, anchor.Tier, reference))
                    .ThenBy(c => c.SourceRank)
                    .ThenBy(c => c.Piece.Slot)
                    .FirstOrDefault() is { } pick)
                choices.Add(new(slot, pick.Piece));

        return new ArmorFillPlan(anchor.Set, anchor.Tier, reference, choices);
    }

    /// <summary>
    /// Invariant culture keeps the key stable whatever the thread's culture.
    /// </summary>
    private static string IdentityOf(ArmorPiece piece) => (piece.ContainerId ?? string.Empty) + "#" + piece.Slot.ToString(CultureInfo.InvariantCulture);

    private bool IsSource(ArmorPiece piece, Dictionary<string, int> rankOf, int inventoryWidth)
    {
        // Nameless or equipped pieces are never sources, whether in a chest or on the player.
        if (string.IsNullOrEmpty(piece.PrefabName) || piece.IsEquipped)
            return false;

        if (piece.ContainerId is null)
            return !InventoryProtection.IsProtected(new(piece.ItemId, piece.Quality, 1, piece.IsEquipped, piece.Slot), inventoryWidth, _settings.ProtectHotbar);

        // A chest outside the caller's order is out of reach.
        return rankOf.ContainsKey(piece.ContainerId);
    }

    /// <summary>
    /// Example with default weights: another set, one tier off, two quality off gives 100 + 10 + 2
    /// = 112.
    /// </summary>
    private double Distance(Candidate candidate, string? anchorSet, int anchorTier, int reference)
        => _settings.SetWeight * (candidate.Identity.SetKey == anchorSet ? 0 : 1)
         + _settings.TierWeight * Math.Abs(candidate.Identity.Tier - anchorTier)
         + _settings.QualityWeight * Math.Abs(candidate.Piece.Quality - reference);

    /// <summary>Lower middle of the anchor's piece qualities; order never changes it.</summary>
    private static int LowerMedian(int[] values)
    {
        var ordered = values.OrderBy(v => v).ToArray();
        // For even lengths (n-1)/2 picks the lower middle; values is never empty, since every
        // anchor set holds at least one piece.
        return ordered[(ordered.Length - 1) / 2];
    }
}
