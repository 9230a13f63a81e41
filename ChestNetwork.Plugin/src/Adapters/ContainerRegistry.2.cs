/*
 * Keeps a static list of game containers, filled by a Harmony postfix on Container.Awake that tags
 * each one as wagon, ship or chest and passes it to OwnershipCoordinator. Readers go through Live,
 * which prunes destroyed containers first. Find and ViewsOf turn ids made by GameSnapshots.IdOf
 * back into entries and network views.
 */
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Plugin.Machines;
using ChestNetwork.Plugin.Ownership;
using HarmonyLib;

namespace ChestNetwork.Plugin.Adapters
{
  internal static class ContainerRegistry
  {
    internal sealed class Entry
    {
      public Entry(Container container, Piece piece, ContainerKind kind)
      {
        Container = container;
        Piece = piece;
        Kind = kind;
      }

      public Container Container { get; }
      public Piece Piece { get; }
      public ContainerKind Kind { get; }
    }

    private static readonly List<Entry> Entries = new List<Entry>();

    public static IReadOnlyList<Entry> Live()
    {
      // Unity's overloaded == makes a destroyed container compare equal to null, so pruning here
      // keeps later lookups off destroyed objects.
      Entries.RemoveAll(entry => entry.Container == null);
      return Entries;
    }

    public static Entry Find(string id)
    {
      foreach (var entry in Live())
      {
        // The view is checked first because IdOf reads its ZDO; the scan is linear and returns the
        // first match, or null.
        if (entry.Container.m_nview != null &&
            entry.Container.m_nview.IsValid() &&
            GameSnapshots.IdOf(entry.Container) == id)
        {
          return entry;
        }
      }

      return null;
    }

    public static List<ZNetView> ViewsOf(IEnumerable<string> ids)
    {
      var views = new List<ZNetView>();
      // Distinct adds a repeated id's view once; unknown ids are skipped, so the list can be
      // shorter than the input.
      foreach (var id in ids.Distinct())
      {
        var entry = Find(id);
        if (entry != null) { views.Add(entry.Container.m_nview); }
      }

      return views;
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class ContainerAwakePatch
    {
      private static void Postfix(Container __instance)
      {
        Register(__instance);
      }
    }

    private static void Register(Container container)
    {
      // Containers without a view or ZDO are never registered and so never appear in Live.
      if (container.m_nview == null || container.m_nview.GetZDO() == null) { return; }

      // The wagon check comes first, so a wagon container under a Ship still counts as a wagon.
      var kind = container.m_wagon != null ? ContainerKind.Wagon
               : container.GetComponentInParent<Ship>() != null ? ContainerKind.Ship
               : ContainerKind.Chest;
      // Piece may be null; GameSnapshots.Container then returns null for this entry.
      Entries.Add(new Entry(container, container.GetComponentInParent<Piece>(), kind));
      OwnershipCoordinator.RegisterContainer(container);
    }
  }
}
