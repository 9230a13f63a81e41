/*
 * Caps a take at available and stack size, never below zero.
 */
namespace ChestNetwork.Core.Panel;

public static class TakeAmount
{
    public static int Limit(int maxStack, long available) =>
        (int)System.Math.Max(0, System.Math.Min(System.Math.Max(1, maxStack), available));
}
