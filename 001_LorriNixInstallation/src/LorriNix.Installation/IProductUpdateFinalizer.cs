/*
 * Declares finalize, rollback and commit steps for a product update; only finalizing returns
 * companion synchronization results.
 */
namespace LorriNix.Installation;

public interface IProductUpdateFinalizer
{
    Task<IReadOnlyList<CompanionSynchronizationResult>> FinalizeAsync(ProductPaths paths, string productRoot, CancellationToken cancellationToken = default);
    Task RollbackAsync(ProductPaths paths, string productRoot, CancellationToken cancellationToken = default);
    Task CommitAsync(ProductPaths paths, CancellationToken cancellationToken = default);
}
