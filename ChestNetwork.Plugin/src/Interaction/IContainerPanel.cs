namespace ChestNetwork.Plugin.Interaction;

/// <summary>
/// A panel standing in for the base game's container grid while it is open: what it shows, and what the
/// inventory screen's gestures do on it. <see cref="ContainerPanels"/> keeps the registered ones.
/// </summary>
internal interface IContainerPanel
{
  /// <summary>The panel's name in log lines.</summary>
  string Name { get; }

  bool IsOpen { get; }

  /// <summary>Whether what the panel shows went away while it was still open.</summary>
  bool IsGone { get; }

  /// <summary>The inventory the grid shows; null while closed.</summary>
  Inventory? Contents { get; }

  /// <summary>Whether <paramref name="inventory"/> is one this panel handed out before it closed.</summary>
  bool IsStale(Inventory? inventory);

  void Close();

  /// <summary>The per-frame upkeep; false once the panel is no longer the one shown.</summary>
  bool Update(Player player, InventoryGui gui);

  void Decorate(InventoryGui gui);

  /// <summary>A click on one of the panel's items; the answer becomes the base game's own handler's go-ahead.</summary>
  bool PickUp(InventoryGui gui, ItemDrop.ItemData copy, bool split);

  void DropOnPanel(Player player, ItemDrop.ItemData item, int amount, bool fromPanel, Vector2i pos);

  void DropOnInventory(Player player, ItemDrop.ItemData copy, int amount, Vector2i pos);

  void MoveToPanel(Player player, ItemDrop.ItemData item);

  void MoveToInventory(Player player, ItemDrop.ItemData copy);

  void RightClick(Player player, ItemDrop.ItemData copy);

  void DropOutside(ItemDrop.ItemData copy);

  void TakeAll(Player player);
}
