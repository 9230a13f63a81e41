/*
 * Checks plans against the live world, counts resources, and works out which stations connect to
 * the player. Each PlanValidator method builds a ContainerChecks over the current containers. That
 * records one issue per missing or unusable container and caches its verdict, then the method adds
 * quantity or slot issues and wraps them all in a ValidationResult. Consumption, fill,
 * network-fill and unit panel-take plans share ValidateWithdrawals, which deducts each withdrawal
 * from a running pool. ResourceCounter merges inventory and deduplicated chest tallies into a
 * ResourceCount, while StationNetworkResolver seeds stations that reach the player and spreads
 * outward breadth-first to a StationNetwork sorted by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ChestNetwork.Core.Armor;
using ChestNetwork.Core.Deposit;
using ChestNetwork.Core.Filling;
using ChestNetwork.Core.Internal;
using ChestNetwork.Core.Panel;

namespace ChestNetwork.Core
{
    /// <summary>
    /// Confirms a plan is still feasible against the live world - the check between
    /// planning and execution.
    /// </summary>
    public sealed class PlanValidator
    {
        /// <summary>
        /// Validated once in the constructor; the usability check and the inventory tally in
        /// ValidateWithdrawals both read this same instance.
        /// </summary>
        private readonly ModConfig _config;
        private readonly ContainerUsability _usability;

        public PlanValidator(ModConfig? config = null)
        {
            // The usability check is built from the validated config, so container verdicts and
            // stock tallies follow one configuration.
            _config = ModConfig.Validate(config);
            _usability = new ContainerUsability(_config);
        }

        /// <summary>
        /// Confirms each consumption still has its stock.
        /// </summary>
        public ValidationResult Validate(
            ConsumptionPlan plan,
            IEnumerable<ItemStack> inventory,
            IEnumerable<ContainerSnapshot> containers)
        {
            // A null plan and a plan whose Withdrawals is null both throw ArgumentNullException
            // named for plan.
            var withdrawals = plan?.Withdrawals;
            if (withdrawals == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            return ValidateWithdrawals(withdrawals, inventory, containers);
        }

        /// <summary>Confirms a fill plan still has its stock before it is executed.</summary>
        public ValidationResult ValidateFill(
            FillPlan plan,
            IEnumerable<ItemStack> inventory,
            IEnumerable<ContainerSnapshot> containers)
        {
            // Same null rule as Validate; a fill plan is checked only through its withdrawals.
            var withdrawals = plan?.Withdrawals;
            if (withdrawals == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            return ValidateWithdrawals(withdrawals, inventory, containers);
        }

        /// <summary>Confirms a network fill still has its stock before it is executed.</summary>
        public ValidationResult ValidateNetworkFill(
            NetworkFillPlan plan,
            IEnumerable<ItemStack> inventory,
            IEnumerable<ContainerSnapshot> containers)
        {
            // Same null rule as Validate; a network fill is checked only through its withdrawals.
            var withdrawals = plan?.Withdrawals;
            if (withdrawals == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            return ValidateWithdrawals(withdrawals, inventory, containers);
        }

        /// <summary>
        /// Confirms a panel take still finds its units in the chests, or its piece in the slot it
        /// names.
        /// </summary>
        public ValidationResult ValidateTake(PanelTakePlan plan, IReadOnlyList<ContainerSnapshot> current)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            var piece = plan.Piece;
            if (piece == null)
            {
                // Units are taken from chests only, so no inventory is counted.
                return ValidateWithdrawals(plan.Withdrawals, Array.Empty<ItemStack>(), current);
            }

            // A piece in an unusable chest gets only the container issue.
            var checks = new ContainerChecks(_usability, current);
            if (checks.Use(piece.Chest) != null && PanelTake.PieceAt(current, plan.Item, piece) == null)
            {
                // Reached only when the chest is usable but PanelTake.PieceAt no longer finds a
                // matching piece; the issue asks for 1, found 0, and records the slot the plan
                // names.
                checks.Issues.Add(new ValidationIssue(
                    ValidationIssueKind.InsufficientQuantity, piece.Chest, plan.Item.ItemId,
                    plan.Item.Quality, 1, 0, piece.Slot));
            }

            return new ValidationResult(checks.Issues);
        }

        private ValidationResult ValidateWithdrawals(
            IReadOnlyList<Withdrawal> withdrawals,
            IEnumerable<ItemStack> inventory,
            IEnumerable<ContainerSnapshot> containers)
        {
            // The checks are created first, so container issues are recorded into the same list
            // the quantity issues are later added to.
            var checks = new ContainerChecks(_usability, containers);
            var issues = checks.Issues;

            // The carried pool serves every withdrawal whose ContainerId is null.
            var carried = Stock.TallyInventory(inventory, _config);

            // Container contents are tallied once each, the first time a withdrawal draws from them.
            var tallied = new Dictionary<string, Dictionary<ItemKey, long>>(StringComparer.Ordinal);
            foreach (var withdrawal in withdrawals)
            {
                var pool = carried;
                if (withdrawal.ContainerId != null)
                {
                    var container = checks.Use(withdrawal.ContainerId);
                    if (container == null)
                    {
                        // Use has already recorded the container issue, and its cached null
                        // verdict makes later withdrawals from the same id skip here without a
                        // second issue.
                        continue;
                    }

                    // The first withdrawal from a container tallies it and stores the pool; later
                    // ones reuse and keep draining that same dictionary.
                    if (!tallied.TryGetValue(withdrawal.ContainerId, out pool!))
                    {
                        pool = Stock.TallyContainer(container);
                        tallied.Add(withdrawal.ContainerId, pool);
                    }
                }

                var key = new ItemKey(withdrawal.ItemId, withdrawal.Quality);
                // An item or quality absent from the pool leaves available at 0, so the whole
                // amount is reported short.
                pool.TryGetValue(key, out var available);
                // Example: a pool holding 5 and withdrawals of 3 then 4 gives no issue for the
                // first, leaving 2, then an issue needing 4 with 2 found.
                if (available < withdrawal.Amount)
                {
                    issues.Add(new ValidationIssue(
                        ValidationIssueKind.InsufficientQuantity,
                        withdrawal.ContainerId,
                        withdrawal.ItemId,
                        withdrawal.Quality,
                        withdrawal.Amount,
                        available));
                }

                // Later withdrawals from the same pool see only what remains.
                pool[key] = Math.Max(0, available - withdrawal.Amount);
            }

            return new ValidationResult(issues);
        }

        public ValidationResult ValidateDeposit(
            DepositPlan plan,
            IEnumerable<ItemStack> inventory,
            IEnumerable<ContainerSnapshot> containers)
        {
            // Two passes follow: first the inventory source slots are checked, then each target
            // container and slot.
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            var checks = new ContainerChecks(_usability, containers);
            var issues = checks.Issues;

            // BySlot uses Dictionary.Add on Slot.Value, so it relies on SourcesBySlot yielding
            // stacks that have a slot and each slot once.
            var byStackSlot = BySlot(inventory);
            // Deposits are grouped by source slot so several deposits splitting one stack are
            // checked against their total; 30 and 40 from a slot holding 60 give expected 70,
            // found 60.
            foreach (var group in plan.Deposits.GroupBy(d => d.SourceSlot))
            {
                var first = group.First();
                var expected = group.Sum(d => d.Amount);
                // A slot that now holds a different item id or StackKey than the first deposit
                // counts as 0, so the whole group is reported short.
                var current = byStackSlot.TryGetValue(group.Key, out var stack)
                    && stack.ItemId == first.ItemId && stack.StackKey == first.StackKey
                    ? stack.Amount
                    : 0;

                if (current < expected)
                {
                    issues.Add(new ValidationIssue(
                        ValidationIssueKind.InsufficientQuantity,
                        null,
                        first.ItemId,
                        first.Quality,
                        expected,
                        current,
                        group.Key));
                }
            }

            // Second pass per container; Use records a missing or unusable container once and the
            // deposits into it are skipped.
            foreach (var byContainer in plan.Deposits.GroupBy(d => d.ContainerId))
            {
                var container = checks.Use(byContainer.Key);
                if (container == null)
                {
                    continue;
                }

                // Each distinct item is checked once per container; a NotATarget issue carries no
                // quality or amounts.
                foreach (string item in byContainer.Select(d => d.ItemId).Distinct())
                {
                    if (!DepositRules.IsTarget(container, item))
                    {
                        issues.Add(new ValidationIssue(
                            ValidationIssueKind.NotATarget,
                            byContainer.Key,
                            item,
                            null,
                            0,
                            0));
                    }
                }

                // Deposits into the same target slot are summed so their combined amount is
                // measured against that slot's room.
                foreach (var intoSlot in byContainer.GroupBy(d => d.TargetSlot))
                {
                    var deposit = intoSlot.First();
                    var expected = intoSlot.Sum(d => d.Amount);
                    // Only a non-empty stack counts as occupying the slot; a zero-amount entry is
                    // treated as free space.
                    var onTop = container.Items.FirstOrDefault(stack =>
                        stack.Slot == intoSlot.Key && stack.Amount > 0);

                    // The stack limit comes from the source stack when it reports one, else from
                    // the stack already in the chest slot; with neither, the slot is not checked.
                    var maxStack = byStackSlot.TryGetValue(deposit.SourceSlot, out var source) && source.MaxStack > 0
                        ? source.MaxStack
                        : onTop?.MaxStack ?? 0;
                    if (maxStack <= 0)
                    {
                        continue;
                    }

                    // An empty slot offers the full stack limit; an occupied one gets whatever
                    // DepositRules.RoomOnTop allows for the two items' ids and stack keys.
                    var room = onTop == null
                        ? maxStack
                        : DepositRules.RoomOnTop(
                            onTop.ItemId, onTop.StackKey, onTop.Amount,
                            deposit.ItemId, deposit.StackKey, maxStack);
                    // Example: if RoomOnTop reports 20 and deposits of 30 target the slot, the
                    // issue records expected 30, found 20; a slot index outside SlotCount is also
                    // reported here.
                    if (!DepositRules.IsValidSlot(intoSlot.Key, container.SlotCount) || room < expected)
                    {
                        issues.Add(new ValidationIssue(
                            ValidationIssueKind.SlotUnavailable,
                            byContainer.Key,
                            deposit.ItemId,
                            deposit.Quality,
                            expected,
                            Math.Max(0, room),
                            intoSlot.Key));
                    }
                }
            }

            return new ValidationResult(issues);
        }

        public ValidationResult ValidateArmorFill(
            ArmorFillPlan plan,
            IEnumerable<ArmorPiece> currentPieces,
            IEnumerable<ContainerSnapshot> containers,
            IEnumerable<ArmorSlot> freeStandSlots,
            string? standId)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            var checks = new ContainerChecks(_usability, containers);
            var issues = checks.Issues;

            // A null piece list counts as empty and null entries are dropped before matching.
            var current = (currentPieces ?? Array.Empty<ArmorPiece>()).Where(p => p != null).ToList();
            var freeSlots = new HashSet<ArmorSlot>(freeStandSlots ?? Array.Empty<ArmorSlot>());
            foreach (var choice in plan.Choices)
            {
                var chosen = choice.Value;
                // A chosen piece must still sit unequipped in the same container and slot; a piece
                // with a null ContainerId skips the container check but must match a piece whose
                // ContainerId is also null. For an unusable container only the container issue is
                // recorded.
                if ((chosen.ContainerId == null || checks.Use(chosen.ContainerId) != null)
                    && !current.Any(p => p.ContainerId == chosen.ContainerId
                        && p.Slot == chosen.Slot && p.IsSameItemAs(chosen) && !p.IsEquipped))
                {
                    issues.Add(new ValidationIssue(
                        ValidationIssueKind.InsufficientQuantity, chosen.ContainerId, chosen.ItemId,
                        chosen.Quality, 1, 0, chosen.Slot));
                }

                // Each target stand slot must still be free; the issue carries the stand id and
                // the slot as its int value.
                if (!freeSlots.Contains(choice.Key))
                {
                    issues.Add(new ValidationIssue(
                        ValidationIssueKind.SlotUnavailable, standId, chosen.ItemId,
                        chosen.Quality, 1, 0, (int)choice.Key));
                }
            }

            return new ValidationResult(issues);
        }

        public ValidationResult ValidateArmorSwap(
            ArmorSwapPlan plan,
            IReadOnlyDictionary<ArmorSlot, ArmorPiece>? stand,
            IReadOnlyDictionary<ArmorSlot, ArmorPiece>? worn,
            int standWeapons,
            int freeInventorySlots,
            string? standId)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            var issues = new List<ValidationIssue>();
            // Pieces the plan takes from the stand, keyed by the stand slot they leave.
            var onStand = plan.ToPlayer.ToDictionary(m => m.Key, m => m.Value);
            // Every ArmorSlot value is compared, so a slot the plan leaves alone is still
            // inspected.
            foreach (ArmorSlot slot in (ArmorSlot[])Enum.GetValues(typeof(ArmorSlot)))
            {
                var had = stand != null && stand.TryGetValue(slot, out var piece) ? piece : null;
                onStand.TryGetValue(slot, out var taken);
                // A slot passes when the stand still holds exactly what the plan takes, or when
                // the plan neither takes from nor places into it. A slot that only receives a
                // piece must therefore be empty now.
                if (SamePiece(had, taken) || (taken == null && !plan.ToStand.Any(m => m.Key == slot)))
                {
                    continue;
                }

                // When nothing is taken, had is non-null here, since two nulls would have passed
                // SamePiece above; the issue describes the taken piece if there is one, else what
                // the stand holds.
                var description = taken ?? had!;
                issues.Add(new ValidationIssue(
                    ValidationIssueKind.SlotUnavailable, standId, description.ItemId,
                    description.Quality, 1, 0, (int)slot));
            }

            // Each piece going onto the stand must still be worn in the slot it leaves.
            foreach (var move in plan.ToStand)
            {
                var now = worn != null && worn.TryGetValue(move.Key, out var piece) ? piece : null;
                if (!SamePiece(now, move.Value))
                {
                    issues.Add(new ValidationIssue(
                        ValidationIssueKind.InsufficientQuantity, null, move.Value.ItemId,
                        move.Value.Quality, 1, 0, (int)move.Key));
                }
            }

            // ArmorSwapPlan.RequiredSlots turns the move counts and the stand's weapon count into
            // the free inventory slots needed; the found value is clamped at 0.
            var needed = ArmorSwapPlan.RequiredSlots(plan.ToPlayer.Count, plan.ToStand.Count, standWeapons);
            if (freeInventorySlots < needed)
            {
                issues.Add(new ValidationIssue(
                    ValidationIssueKind.InventoryFull, null, null, null, needed, Math.Max(0, freeInventorySlots)));
            }

            return new ValidationResult(issues);
        }

        private static bool SamePiece(ArmorPiece? a, ArmorPiece? b)
        {
            // Two nulls match, a null never matches a piece, and two pieces match by IsSameItemAs.
            return a == null ? b == null : b != null && a.IsSameItemAs(b);
        }

        private static Dictionary<int, ItemStack> BySlot(IEnumerable<ItemStack> inventory)
        {
            var result = new Dictionary<int, ItemStack>();
            foreach (var stack in DepositRules.SourcesBySlot(inventory))
            {
                result.Add(stack.Slot!.Value, stack);
            }

            return result;
        }

        /// <summary>
        /// Checks each referenced container once through the shared usability test, so
        /// every plan type reports a broken container under the same issue kind.
        /// </summary>
        private sealed class ContainerChecks
        {
            private readonly ContainerUsability _usability;
            private readonly Dictionary<string, ContainerSnapshot> _byId = new Dictionary<string, ContainerSnapshot>(StringComparer.Ordinal);
            /// <summary>
            /// Caches each id's verdict, the container or null, so repeated Use calls for one id
            /// record its issue only once.
            /// </summary>
            private readonly Dictionary<string, ContainerSnapshot?> _verdicts = new Dictionary<string, ContainerSnapshot?>(StringComparer.Ordinal);

            public List<ValidationIssue> Issues { get; } = new List<ValidationIssue>();

            public ContainerChecks(ContainerUsability usability, IEnumerable<ContainerSnapshot>? containers)
            {
                _usability = usability;
                // _byId.Add throws on a repeated key, so this relies on Deduplication.ById
                // yielding each Id once.
                foreach (var container in Deduplication.ById(containers, c => c.Id))
                {
                    _byId.Add(container.Id, container);
                }
            }

            /// <summary>Returns the container, or null after recording why it is unusable.</summary>
            public ContainerSnapshot? Use(string id)
            {
                if (_verdicts.TryGetValue(id, out var cached))
                {
                    return cached;
                }

                ContainerSnapshot? container;
                // An id absent from the snapshots is ContainerMissing; a present one gets whatever
                // kind ContainerUsability.Check returns, or null when usable.
                ValidationIssueKind? unusable = _byId.TryGetValue(id, out container)
                    ? _usability.Check(container)
                    : ValidationIssueKind.ContainerMissing;

                if (unusable != null)
                {
                    Issues.Add(new ValidationIssue(unusable.Value, id, null, null, 0, 0));
                    // Nulling the container makes callers skip it, and the null is what gets
                    // cached for later calls.
                    container = null;
                }

                _verdicts.Add(id, container);
                return container;
            }
        }
    }

    /// <summary>
    /// The resources counted around the player, split by item and quality.
    /// </summary>
    public sealed class ResourceCount
    {
        private readonly Dictionary<ItemKey, long> _byKey;
        private readonly Dictionary<string, long> _byItem;
        private readonly QualityMatching _qualityMatching;

        internal ResourceCount(Dictionary<ItemKey, long> byKey, QualityMatching qualityMatching)
        {
            _byKey = byKey;
            _qualityMatching = qualityMatching;
            // Totals over all qualities are summed once at construction; wood with 10 at quality 0
            // and 5 at quality 2 gives a total of 15.
            _byItem = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var entry in byKey)
            {
                _byItem.TryGetValue(entry.Key.ItemId, out var sum);
                _byItem[entry.Key.ItemId] = sum + entry.Value;
            }
        }

        public IReadOnlyDictionary<ItemKey, long> ByItemAndQuality => _byKey;

        /// <summary>Every quality of the item together, for views that do not split stock by quality.</summary>
        public long GetTotal(string itemId)
        {
            return _byItem.TryGetValue(itemId, out var total) ? total : 0;
        }

        public long GetTotal(string itemId, int quality)
        {
            return _byKey.TryGetValue(new ItemKey(itemId, quality), out var total) ? total : 0;
        }

        /// <summary>
        /// What a requirement could draw on, honouring the configured quality behaviour.
        /// </summary>
        public long GetAvailable(Requirement requirement)
        {
            if (requirement == null)
            {
                throw new ArgumentNullException(nameof(requirement));
            }

            // With no requested quality, or with quality ignored, every quality of the item counts.
            if (requirement.Quality == null || _qualityMatching == QualityMatching.Ignore)
            {
                return GetTotal(requirement.ItemId);
            }

            long total = 0;
            foreach (var entry in _byKey)
            {
                // With a requested quality, only entries of the same item whose quality
                // Stock.Matches accepts under the configured mode are summed.
                if (string.Equals(entry.Key.ItemId, requirement.ItemId, StringComparison.Ordinal)
                    && Stock.Matches(_qualityMatching, entry.Key.Quality, requirement.Quality))
                {
                    total += entry.Value;
                }
            }

            return total;
        }
    }

    /// <summary>
    /// Counts what is available, split by item and quality.
    /// </summary>
    public sealed class ResourceCounter
    {
        private readonly ModConfig _config;

        public ResourceCounter(ModConfig? config = null)
        {
            _config = ModConfig.Validate(config);
        }

        public ResourceCount Count(IEnumerable<ItemStack>? inventory = null, IEnumerable<ContainerSnapshot>? chests = null)
        {
            // Inventory is tallied first and each deduplicated chest's tally is added onto it; 4
            // carried plus 6 in a chest for one key counts 10.
            var byKey = Stock.TallyInventory(inventory, _config);
            foreach (var container in Deduplication.ById(chests, c => c.Id))
            {
                foreach (var counted in Stock.TallyContainer(container))
                {
                    byKey.TryGetValue(counted.Key, out var current);
                    byKey[counted.Key] = current + counted.Value;
                }
            }

            return new ResourceCount(byKey, _config.QualityMatching);
        }
    }

    /// <summary>
    /// The set of stations connected to the player under the configured connection rule.
    /// </summary>
    public sealed class StationNetwork
    {
        internal StationNetwork(Vector3 origin, IReadOnlyList<StationSnapshot> stations)
        {
            Origin = origin;
            Stations = stations;

            // The per-station arrays and the spatial index are built once here instead of per call.
            var arrays = new StationArrays(stations);
            X = arrays.X;
            Y = arrays.Y;
            Z = arrays.Z;
            Ranges = arrays.Ranges;
            MaxRange = arrays.MaxRange;
            // The grid indexes only X and Z, with MaxRange as its size; height enters only in the
            // exact distance test.
            Grid = new SpatialGrid(X, Z, MaxRange);
        }

        public Vector3 Origin { get; }

        public IReadOnlyList<StationSnapshot> Stations { get; }

        public bool IsEmpty => Stations.Count == 0;

        internal double[] X { get; }
        internal double[] Y { get; }
        internal double[] Z { get; }
        internal double[] Ranges { get; }
        internal double MaxRange { get; }
        internal SpatialGrid Grid { get; }

        /// <summary>
        /// nearby is supplied by the caller and filled by Grid.Query with candidates within
        /// MaxRange; each candidate is then tested in 3D against its own range, and the first hit
        /// returns true.
        /// </summary>
        internal bool Contains(Vector3 position, bool inclusive, List<int> nearby)
        {
            double x = position.X;
            double y = position.Y;
            double z = position.Z;
            Grid.Query(x, z, MaxRange, nearby);
            foreach (var i in nearby)
            {
                if (Geometry.IsWithin(Geometry.DistanceSquared(x, y, z, X[i], Y[i], Z[i]), Ranges[i], inclusive))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Resolves, over an explicit set of stations, which are connected to the player,
    /// chaining through stations whose ranges reach each other.
    /// </summary>
    public sealed class StationNetworkResolver
    {
        private readonly ModConfig _config;
        private readonly HashSet<string>? _allowedTypes;

        public StationNetworkResolver(ModConfig? config = null)
        {
            _config = ModConfig.Validate(config);
            // A null allowed-types list means every station type is accepted.
            _allowedTypes = _config.AllowedStationTypes == null
                ? null
                : new HashSet<string>(_config.AllowedStationTypes, StringComparer.Ordinal);
        }

        public StationNetwork Resolve(Vector3 playerPosition, IEnumerable<StationSnapshot> stations)
        {
            // Duplicates are collapsed and unusable stations dropped before indices are assigned,
            // so every array below lines up with input.
            var input = Deduplication.ById(stations, station => station.Id);
            input.RemoveAll(station => !IsUsable(station));
            var total = input.Count;

            // Every per-station value is read once into arrays for the whole pass.
            var arrays = new StationArrays(input);
            var sx = arrays.X;
            var sy = arrays.Y;
            var sz = arrays.Z;
            var ranges = arrays.Ranges;
            var maxRange = arrays.MaxRange;

            var included = new bool[total];
            // Each station is enqueued at most once, when its included flag is set, so a queue
            // sized to total cannot overflow; reached and queuedTo are the read and write
            // positions.
            var queue = new int[total];
            var reached = 0;
            var queuedTo = 0;
            var inclusive = _config.InclusiveBoundaries;
            for (int i = 0; i < total; i++)
            {
                // Seeds are stations whose own range reaches the player; the player's reach plays
                // no part.
                if (Geometry.IsWithin(
                    Geometry.DistanceSquared(sx[i], sy[i], sz[i], playerPosition.X, playerPosition.Y, playerPosition.Z),
                    ranges[i], inclusive))
                {
                    included[i] = true;
                    queue[queuedTo++] = i;
                }
            }

            if (queuedTo > 0)
            {
                // The grid is sized for the widest possible connection, both ranges at maxRange.
                var grid = new SpatialGrid(sx, sz, ConnectionRadius(maxRange, maxRange));
                var nearby = new List<int>();
                while (reached < queuedTo)
                {
                    var i = queue[reached++];
                    // Querying with the current station's range against maxRange finds every
                    // station that could connect; the exact test below uses the candidate's own
                    // range.
                    grid.Query(sx[i], sz[i], ConnectionRadius(ranges[i], maxRange), nearby);
                    foreach (var j in nearby)
                    {
                        if (included[j])
                        {
                            continue;
                        }

                        // Example: ranges 10 and 6 at distance 14 connect under the summed rule
                        // (radius 16) but not under StationInsideZone (radius 10).
                        if (Geometry.IsWithin(
                            Geometry.DistanceSquared(sx[i], sy[i], sz[i], sx[j], sy[j], sz[j]),
                            ConnectionRadius(ranges[i], ranges[j]), inclusive))
                        {
                            included[j] = true;
                            queue[queuedTo++] = j;
                        }
                    }
                }
            }

            // The result is gathered in input order and then sorted by ordinal Id, so its order
            // does not depend on the order the stations arrived in.
            var network = new List<StationSnapshot>(queuedTo);
            for (int i = 0; i < total; i++)
            {
                if (included[i])
                {
                    network.Add(input[i]);
                }
            }

            network.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return new StationNetwork(playerPosition, network);
        }

        private bool IsUsable(StationSnapshot station)
        {
            // A station needs a finite, positive range; when a type list is set, a station with a
            // null type is rejected.
            return float.IsFinite(station.Range) && station.Range > 0f
                && (_allowedTypes == null
                    || (station.StationType != null && _allowedTypes.Contains(station.StationType)));
        }

        private double ConnectionRadius(double rangeA, double rangeB)
        {
            // StationInsideZone connects when the nearer station lies inside the larger range;
            // otherwise the two ranges add, as if the zones only have to touch.
            return _config.ConnectionRule == ConnectionRule.StationInsideZone
                ? Math.Max(rangeA, rangeB)
                : rangeA + rangeB;
        }
    }
}
