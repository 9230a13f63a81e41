/*
 * One category's items in display order, laid out under one header.
 */
using System.Collections.Generic;

namespace ChestNetwork.Core.Panel;

public sealed record PanelSection(PanelCategory Category, IReadOnlyList<PanelItem> Items);
