using System.Collections.Generic;

namespace ChestNetwork.Core.Requests;

/// <summary>
/// The rollback registry plus each committed request's full source-debit set.
/// Only the first <c>CommittedRequestCount</c> entries of <c>Sources</c> correspond
/// to committed requests; any trailing entries are source debits made for a request
/// that failed partway and is presented as unfulfilled.
/// </summary>
public sealed class CommitResult
{
    /// <summary>
    /// Sources may hold more entries than CommittedRequestCount, because debits from a request that
    /// failed partway are kept after the committed ones.
    /// </summary>
    public CommitResult(RollbackRegistry registry, System.Collections.Generic.IReadOnlyList<Dictionary<string, ChestNetwork.Core.ItemStack>> sources, int committedRequestCount)
    {
        Registry = registry;
        Sources = sources;
        CommittedRequestCount = committedRequestCount;
    }

    public RollbackRegistry Registry { get; }

    public IReadOnlyList<Dictionary<string, ItemStack>> Sources { get; }

    /// <summary>
    /// Consumers should read only Sources[0..CommittedRequestCount) as committed. With 3 Sources
    /// and a count of 2, the third entry belongs to the unfulfilled request.
    /// </summary>
    public int CommittedRequestCount { get; }
}
