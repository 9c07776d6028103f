using System.Collections.Generic;
using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Services.Services.InstanceOperations;

/// <summary>
/// <see cref="IInstanceOperationService"/> backed by an <see cref="IInstanceOperationStore"/>.
/// A <see cref="BeginOrJoinAsync"/> call that loses an insert race re-reads the running
/// operation and surfaces a conflict.
/// </summary>
public sealed class InstanceOperationService : IInstanceOperationService
{
    private readonly IInstanceOperationStore _store;
    private readonly TimeSpan _staleAfter;

    /// <summary>
    /// Default stale window for an in-flight operation. Operations older than this without
    /// a terminal state are presumed orphaned (process restart, hung worker, etc.) and
    /// get expired by the next call that observes them.
    /// </summary>
    public static readonly TimeSpan DefaultStaleAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Initializes a new instance of the <see cref="InstanceOperationService"/> class.
    /// </summary>
    /// <param name="store">The operation store.</param>
    /// <param name="staleAfter">Stale window; defaults to <see cref="DefaultStaleAfter"/>.</param>
    public InstanceOperationService(IInstanceOperationStore store, TimeSpan? staleAfter = null)
    {
        _store = store;
        _staleAfter = staleAfter ?? DefaultStaleAfter;
    }

    /// <inheritdoc />
    public async Task<(InstanceOperation Operation, bool IsNew)> BeginOrJoinAsync(
        string instanceId,
        InstanceOperationType type,
        bool preserveSsoIdentity,
        bool keepData,
        string startedBy,
        long? jobId = null,
        CancellationToken ct = default)
    {
        var existing = await _store.GetRunningAsync(instanceId, ct);
        if (existing is not null)
        {
            if (existing.IsStale(DateTimeOffset.UtcNow, _staleAfter))
            {
                // Stale: expire and fall through to the create path.
                existing.MarkExpired();
                await _store.UpdateAsync(existing, ct);
            }
            else if (existing.Type == type)
            {
                // Same op type already in flight -> join instead of double-starting.
                return (existing, false);
            }
            else
            {
                throw new InstanceOperationConflictException(instanceId, existing.Type);
            }
        }

        var op = InstanceOperation.Begin(
            instanceId, type, preserveSsoIdentity, keepData, startedBy, jobId);
        try
        {
            await _store.InsertAsync(op, ct);
        }
        catch (Exception ex)
        {
            // Possible race: another caller inserted between our read and insert. Re-read
            // and, if an operation is now running, surface a conflict.
            var raced = await _store.GetRunningAsync(instanceId, ct);
            if (raced is not null)
            {
                throw new InstanceOperationConflictException(instanceId, raced.Type, ex);
            }
            throw;
        }
        return (op, true);
    }

    /// <inheritdoc />
    public async Task<InstanceOperation?> GetActiveAsync(string instanceId, CancellationToken ct = default)
    {
        var op = await _store.GetLatestUnfinishedAsync(instanceId, ct);
        if (op is null) return null;
        if (op.IsStale(DateTimeOffset.UtcNow, _staleAfter))
        {
            op.MarkExpired();
            await _store.UpdateAsync(op, ct);
        }
        return op;
    }

    /// <inheritdoc />
    public async Task CompleteAsync(InstanceOperation operation, bool success, CancellationToken ct = default)
    {
        var transitioned = success ? operation.MarkFinished() : operation.MarkFailed();
        if (transitioned)
        {
            await _store.UpdateAsync(operation, ct);
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<InstanceOperation>> ListAsync(string instanceId, int take = 20, CancellationToken ct = default)
        => _store.ListByInstanceAsync(instanceId, take, ct);

    /// <inheritdoc />
    public Task<IReadOnlyList<InstanceOperation>> ListRecentAsync(int take = 100, CancellationToken ct = default)
        => _store.ListRecentAsync(take, ct);
}
