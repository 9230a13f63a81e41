namespace ChestNetwork.Core;

/// <summary>
/// One requirement the network could not cover. The shortfall is what it wanted minus what it
/// found, so the message can name the item, the quality and the amount still missing.
/// </summary>
/// <param name="ItemId">What is missing.</param>
/// <param name="Quality">The grade wanted, or <see langword="null"/> when quality was ignored.</param>
/// <param name="Required">How many were wanted.</param>
/// <param name="Available">How many the network held between them.</param>
public sealed record Shortage(string ItemId, int? Quality, long Required, long Available)
{
    /// <summary>How many units are still missing from the network.</summary>
    public long Missing => Required - Available;
}
