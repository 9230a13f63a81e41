namespace ChestNetwork.Core.Internal;

internal sealed class ContainerUsability
{
    private readonly HashSet<ContainerKind> _excludedKinds;

    public ContainerUsability(ModConfig config)
    {
        _excludedKinds = new HashSet<ContainerKind>(config.ExcludedContainerKinds ?? []);
    }

    /// <summary>
    /// The first reason a chest cannot take part, or null. Transport legs
    /// refuse these before touching it and alternatives recover; an explicit
    /// destination is the caller's business.
    /// </summary>
    public ValidationIssueKind? Check(ContainerSnapshot container)
    {
        // When several reasons apply, in use is reported before inaccessible, which comes before
        // excluded.
        if (container.IsInUse)
        {
            return ValidationIssueKind.ContainerInUse;
        }

        if (!container.IsAccessible)
        {
            return ValidationIssueKind.ContainerInaccessible;
        }

        if (_excludedKinds.Contains(container.Kind))
        {
            return ValidationIssueKind.ContainerExcluded;
        }

        return null;
    }
}
