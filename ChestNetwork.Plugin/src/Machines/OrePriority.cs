/*
 * Declares a two-valued enum, QueuedFirst or MachineOrder, selecting how ore is prioritised.
 */
namespace ChestNetwork.Plugin.Machines;

public enum OrePriority
{
    QueuedFirst,
    MachineOrder,
}
