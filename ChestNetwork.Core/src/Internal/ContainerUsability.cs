namespace ChestNetwork.Core.Internal;

/// <summary>
/// Centralizes the container-usability checks in one place.
/// </summary>
internal sealed class ContainerUsability
{
    private readonly HashSet<ContainerKind> _excludedKinds;

    public ContainerUsability(ModConfig config)
    {
        // A null list excludes nothing. The set is copied once here.
        _excludedKinds = [.. config.ExcludedContainerKinds ?? []];
    }

    /// <summary>Explains why a container cannot be used, or <see langword="null"/> when it can be.</summary>
    public ValidationIssueKind? Check(ContainerSnapshot container)
    {
        // When several issues apply, the first check wins: in use, then inaccessible, then
        // excluded.
        if (container.IsInUse)
            return ValidationIssueKind.ContainerInUse;
        if (!container.IsAccessible)
            return ValidationIssueKind.ContainerInaccessible;
        if (_excludedKinds.Contains(container.Kind))
            return ValidationIssueKind.ContainerExcluded;
        return null;
    }
}
