/*
 * Immutable records carry game data as strings, lists and numbers, with GameData grouping the
 * item, source, yield, craft and conversion lists into one value.
 */
using System.Collections.Generic;

namespace ChestNetwork.Core.Panel;

public sealed record GameItem(string Prefab, string ItemId, string? ItemType = null, int Value = 0);

public sealed record GameSource(string Prefab, string Biomes);

public sealed record GameYield(string Prefab, IReadOnlyList<string> Items, IReadOnlyList<string> Spawns);

/// <summary>
/// Amounts, Station, Tool and Category default to null, so readers must handle a craft that gives
/// only Output and Inputs.
/// </summary>
public sealed record GameCraft(string Output, IReadOnlyList<string> Inputs, IReadOnlyList<int>? Amounts = null, string? Station = null, string? Tool = null, string? Category = null);

public sealed record GameConversion(string From, string To, bool Prepares, string? Fuel = null);

/// <summary>
/// Recipes and Pieces share the GameCraft shape, so only the list holding a craft tells the two
/// apart.
/// </summary>
public sealed record GameData(
    IReadOnlyList<GameItem> Items,
    IReadOnlyList<GameSource> Sources,
    IReadOnlyList<GameYield> Yields,
    IReadOnlyList<GameCraft> Recipes,
    IReadOnlyList<GameCraft> Pieces,
    IReadOnlyList<GameConversion> Conversions);
