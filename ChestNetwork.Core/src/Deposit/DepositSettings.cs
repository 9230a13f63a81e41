namespace ChestNetwork.Core.Deposit;

/// <summary>
/// What depositing is allowed to take.
/// </summary>
/// <remarks>
/// The defaults are chosen so that a player who enables depositing and changes
/// nothing else gets building materials and trophies back, and nothing else.
/// Everything else is an explicit category or an explicit item list.
/// </remarks>
public sealed record DepositSettings
{
    public IReadOnlyCollection<string> IncludedCategories { get; init; } = new[] { "Material", "Trophy" };
    public IReadOnlyCollection<string> ForcedItems { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> ExcludedItems { get; init; } = Array.Empty<string>();

    /// <summary>
    /// This is one shared instance. Its properties are init-only, so variations are made with a
    /// with-expression.
    /// </summary>
    public static DepositSettings Default { get; } = new();
}
