/*
 * Declares a two-valued enum, Player or Machine, naming the origin of a fill.
 */
namespace ChestNetwork.Plugin.Machines;

public enum FillOrigin
{
    Player,
    Machine,
}
