using ChestNetwork.Core.Multiplayer;

namespace ChestNetwork.Core.Tests;

/// <summary>The craft hold's clock, as the crafting panel asks it every frame (8 s at most, 5 s quiet, 1 s stale).</summary>
public class CraftingTests
{
    private static readonly object Craft = new();

    [Fact]
    public void AWaitingCraftIsHeldQuietlyThenWithTheTextUntilTheMaximum()
    {
        var hold = new CommitHold(8, 5, 1);
        var seen = Enumerable.Range(0, 17).Select(frame => frame * 0.5)
            .Select(now => (now, held: hold.ShouldHold(Craft, true, now), quiet: hold.IsQuiet(now))).ToList();

        Assert.All(seen.Where(s => s.now < 8), s => Assert.True(s.held));
        Assert.False(seen.Single(s => s.now == 8).held);
        Assert.Equal(seen.Where(s => s.now < 5).Select(s => s.now), seen.Where(s => s.quiet).Select(s => s.now));
    }

    [Theory]
    [InlineData("stale", 7.0, true)]     // a craft not seen for over a second is timed again from its return
    [InlineData("other", 7.0, true)]     // another craft starts its own clock
    [InlineData("arrived", 7.0, false)]  // the credit came: nothing waits, the hold ends
    public void TheClockRestartsOnlyForAnotherOrAReturningCraft(string then, double at, bool held)
    {
        var hold = new CommitHold(8, 5, 1);
        var frames = then == "stale" ? new[] { 0.0, 0.5, 3 } : Enumerable.Range(0, (int)(at * 2)).Select(f => f * 0.5).ToArray();
        foreach (var now in frames) hold.ShouldHold(Craft, true, now);

        Assert.Equal(held, hold.ShouldHold(then == "other" ? new object() : Craft, then != "arrived", at));
    }
}
