using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Armor;

/// <summary>
/// A slot's cell on the stand panel's grid, and where it is drawn.
/// </summary>
public readonly record struct PanelCell(int X, int Y, float Left, float Top);

public sealed class StandPanelLayout
{
    /// <summary>The grid is exactly four cells wide.</summary>
    public const int Width = 4;

    /// <summary>The grid plus the shift of its outer column.</summary>
    public const float DrawnWidth = Width + 0.5f;
    /// <summary>Places without a home cell start below this many rows.</summary>
    private const int StandRows = 3;

    /// <summary>How far a side part hangs below its cell's top, and how far the outer column
    /// is shifted to the right.</summary>
    private const float SideGap = 0.5f;

    private readonly Dictionary<(int X, int Y), int> _slotAt;

    private StandPanelLayout(IReadOnlyList<PanelCell?> cells, IReadOnlyList<int> priority)
    {
        Cells = cells;
        Priority = priority;
        // Height counts grid rows; DrawnHeight adds the half-cell a side part hangs, so it can
        // exceed Height by 0.5.
        var lit = cells.Where(cell => cell is not null).Select(cell => cell!.Value).ToList();
        Height = lit.Count == 0 ? 0 : lit.Max(cell => cell.Y) + 1;
        DrawnHeight = lit.Count == 0 ? 0 : lit.Max(cell => cell.Top) + 1;
        // Each cell holds one slot, because home cells are claimed once and fallback cells are
        // numbered uniquely; a clash would throw here.
        _slotAt = Enumerable.Range(0, cells.Count)
            .Where(slot => cells[slot] is not null)
            .ToDictionary(slot => (cells[slot]!.Value.X, cells[slot]!.Value.Y));
    }

    /// <summary>One cell per slot, in the order the slots were given.</summary>
    public IReadOnlyList<PanelCell?> Cells { get; }

    /// <summary>The rows the dialog paints, in cells.</summary>
    public int Height { get; }
    public float DrawnHeight { get; }

    /// <summary>Slot indexes in the dialog's keyboard order: known places by preference, then
    /// the rest in slot order.</summary>
    public IReadOnlyList<int> Priority { get; }

    public static StandPanelLayout For(IReadOnlyList<StandPlace?> places, IReadOnlyList<bool> occupied)
    {
        if (places is null)
        {
            throw new ArgumentNullException(nameof(places));
        }
        if (occupied is null || occupied.Count != places.Count)
        {
            throw new ArgumentException("One occupancy per slot is required.", nameof(occupied));
        }

        // Where each place sits. Left is the cell's column, shifted on the outer column; top is
        // the cell's row plus how far its part hangs.
        var cells = new PanelCell?[places.Count];
        var getsCell = new bool[places.Count];
        var rank = new int[places.Count];
        // A place named twice claims its home cell once; the other one falls back to the
        // general rule below.
        var claimed = new HashSet<(int X, int Y)>();
        var seen = new HashSet<StandPlace>();
        for (var slot = 0; slot < places.Count; slot++)
        {
            // Slots without a home cell rank after every known place; OrderBy is stable, so ties
            // keep slot order.
            rank[slot] = PreferredOrder.Length;
            // A slot gets a cell when it has no known place, names a known place for the first
            // time, or is occupied; a repeated known place that is empty stays hidden.
            getsCell[slot] = places[slot] is null
                || !Home.ContainsKey(places[slot]!.Value)
                || seen.Add(places[slot]!.Value)
                || occupied[slot];
            // The first slot naming a place takes its home cell; a later duplicate gets only the
            // fallback rule.
            if (places[slot] is { } place && Home.TryGetValue(place, out var home)
                && claimed.Add((home.X, home.Y)))
            {
                cells[slot] = new PanelCell(home.X, home.Y,
                    home.X + (home.X == StandPanelLayout.Width - 1 ? SideGap : 0), home.Y + home.HangsBy);
                rank[slot] = Array.IndexOf(PreferredOrder, place);
            }
        }

        // A place without a home cell is appended row by row below the stand's rows.
        var next = 0;
        for (var slot = 0; slot < places.Count; slot++)
        {
            if (cells[slot] is not null || !getsCell[slot])
            {
                continue;
            }
            // Fallback cells fill left to right from row 3: the fifth such slot lands at (0, 4).
            var x = next % Width;
            var y = StandRows + next / Width;
            next++;
            cells[slot] = new PanelCell(x, y, x + (x == Width - 1 ? SideGap : 0), y);
        }

        var priority = Enumerable.Range(0, places.Count)
            .Where(slot => cells[slot] is not null)
            .OrderBy(slot => rank[slot])
            .ToList();
        return new StandPanelLayout(cells, priority);
    }

    /// <summary>
    /// Returns -1 for a position no slot occupies.
    /// </summary>
    public int SlotAt(int x, int y) => _slotAt.TryGetValue((x, y), out var slot) ? slot : -1;

    /// <summary>
    /// Each known place's home cell, and how far its part hangs below the cell's top.
    /// </summary>
    private static readonly Dictionary<StandPlace, (int X, int Y, float HangsBy)> Home =
        new Dictionary<StandPlace, (int X, int Y, float HangsBy)>
        {
            [StandPlace.Helmet] = (1, 0, 0),
            [StandPlace.Chest] = (1, 1, 0),
            [StandPlace.Legs] = (1, 2, 0),
            [StandPlace.BackRight] = (0, 0, SideGap),
            [StandPlace.BackLeft] = (2, 0, SideGap),
            [StandPlace.HandRight] = (0, 1, SideGap),
            [StandPlace.HandLeft] = (2, 1, SideGap),
            [StandPlace.Shoulder] = (3, 0, SideGap),
            [StandPlace.Utility] = (3, 1, SideGap),
        };

    private static readonly StandPlace[] PreferredOrder =
    {
        StandPlace.Helmet, StandPlace.Chest, StandPlace.Legs,
        StandPlace.Shoulder, StandPlace.Utility,
        StandPlace.HandRight, StandPlace.HandLeft, StandPlace.BackLeft, StandPlace.BackRight,
    };
}

/// <summary>A plan that opens the stand panel and moves nothing by itself.</summary>
public sealed class StandPanelOpening : INetworkPlan
{
    private StandPanelOpening()
    {
    }

    public static readonly StandPanelOpening Instance = new();

    public IReadOnlyList<string> ContainersTouched => Array.Empty<string>();
    /// <summary>
    /// Opening the panel is always a real action, so this plan is never empty.
    /// </summary>
    public bool IsEmpty => false;
}
