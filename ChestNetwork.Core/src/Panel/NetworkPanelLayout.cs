using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Armor;

namespace ChestNetwork.Core.Panel;

public sealed record PanelHeader(PanelCategory Category, float Top);

public sealed class NetworkPanelLayout
{
    // Headroom a shown inventory keeps over its drawn height.
    public const int GrowthHeadroom = 4;

    // A header takes half a row.
    public const float HeaderHeight = 0.5f;

    private NetworkPanelLayout(int width, IReadOnlyList<PanelItem> items, IReadOnlyList<PanelCell> cells,
        IReadOnlyList<PanelHeader> headers, int height)
    {
        Width = width;
        Items = items;
        Cells = cells;
        Headers = headers;
        Height = height;
        // Each header adds half a row; 5 item rows and 3 headers give 6.5.
        DrawnHeight = height + headers.Count * HeaderHeight;
        // Maps a grid cell to its index in Items; Items and Cells stay parallel, one cell per
        // item.
        _itemAt = Enumerable.Range(0, cells.Count).ToDictionary(i => (cells[i].X, cells[i].Y));
    }

    public int Width { get; }
    public int Height { get; }
    public float DrawnHeight { get; }
    public IReadOnlyList<PanelItem> Items { get; }
    public IReadOnlyList<PanelCell> Cells { get; }
    public IReadOnlyList<PanelHeader> Headers { get; }

    public static NetworkPanelLayout Of(IEnumerable<PanelSection> sections, int width)
    {
        // A width of at least 1 keeps the wrap below reachable.
        width = Math.Max(1, width);
        var items = new List<PanelItem>();
        var cells = new List<PanelCell>();
        var headers = new List<PanelHeader>();
        var y = 0;
        foreach (var section in (sections ?? Enumerable.Empty<PanelSection>())
                     .Where(section => section != null && section.Items.Count > 0))
        {
            // Each earlier header shifts the drawn top down half a row. A section starting at row
            // 4 after two headers sits at 5.
            var headerTop = y + headers.Count * HeaderHeight;
            headers.Add(new PanelHeader(section.Category, headerTop));
            var x = 0;
            for (var i = 0; i < section.Items.Count; i++)
            {
                // A new row block starts a new line, so a row holding one member of each family reads
                // as one of those families rather than one of everything.
                if (x > 0 && section.Items[i].RowBlock != section.Items[i - 1].RowBlock)
                {
                    x = 0;
                    y++;
                }
                items.Add(section.Items[i]);
                // headers.Count already includes this section's header, so the first row is drawn
                // at 0.5.
                cells.Add(new PanelCell(x, y, x, y + headers.Count * HeaderHeight));
                if (++x == width) { x = 0; y++; }
            }
            // A partly filled last row is closed so the next section starts on a fresh row.
            y = x > 0 ? y + 1 : y;
        }
        return new NetworkPanelLayout(width, items, cells, headers, y);
    }

    // A shown inventory keeps its height while the content fits, so the list below it does not shift;
    // it grows only when the drawn height demands it, and then by the headroom.
    public int GridRows(int shown)
    {
        var drawn = Math.Max(1, (int)Math.Ceiling(DrawnHeight));
        // Drawn 6.5 rounds to 7. Shown 0 gives 7, shown 5 gives 11, and shown 9 stays 9.
        return shown <= 0 ? drawn
            : shown < drawn ? drawn + GrowthHeadroom
            : shown;
    }

    // Section headers sit between rows, absent from Cells and ItemAt: cells are addressable slots for a
    // single item, and the header exists only to divide the grid into its categories.
    private readonly Dictionary<(int X, int Y), int> _itemAt;

    /// <summary>
    /// Units is ignored, so a change in counts alone keeps the same layout.
    /// </summary>
    public bool HasSameCells(NetworkPanelLayout other) => other != null && other.Width == Width &&
        Cells.SequenceEqual(other.Cells) &&
        Enumerable.Range(0, Items.Count).All(i => Items[i] with { Units = 0 } == other.Items[i] with { Units = 0 });

    // The item occupying a cell, for tooltips and taking.
    public PanelItem? ItemAt(int x, int y) =>
        _itemAt.TryGetValue((x, y), out var at) ? Items[at] : null;
}
