/*
 * Persists tracked changes with SaveChangesAsync, which returns an int, and offers explicit begin,
 * commit and rollback for transactions. The access group handlers call SaveChangesAsync alone.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);
    Task CommitTransactionAsync(CancellationToken cancellationToken = default);
    Task RollbackTransactionAsync(CancellationToken cancellationToken = default);
}
