using ChestNetwork.Core.Internal;

namespace ChestNetwork.Plugin.Adapters
{
  internal static class InventoryOps
  {
    // Equipped items are taken only when includeEquipped is set, so a worn item
    // is otherwise never removed.
    public static long Remove(Inventory inventory, string itemName, int quality, long amount, bool includeEquipped)
    {
      var matching = inventory.GetAllItems().FindAll(item =>
        item.m_shared.m_name == itemName && item.m_quality == quality && GameSnapshots.IsCountable(item) && (!item.m_equipped || includeEquipped));

      // Returns the amount actually taken, which can be less than asked for.
      return GreedyAllocation.Allocate(
        amount,
        matching.Count,
        index => matching[index].m_stack,
        (index, taken) => inventory.RemoveItem(matching[index], (int)taken));
    }
  }
}
