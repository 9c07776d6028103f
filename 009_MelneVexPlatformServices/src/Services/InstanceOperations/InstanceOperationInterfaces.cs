/*
 * Contracts for tracking long-running operations on an app instance, such as an upgrade, restore
 * or wipe. The service begins a new operation or joins the one already active for the same
 * instance and type. It also exposes the active operation, completes it with a success flag, and
 * lists history per instance or globally. The store underneath inserts, updates and queries the
 * operation rows. Entities is an alias for the domain entity namespace.
 */
using Entities = MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Services.Services.InstanceOperations;

public interface IInstanceOperationService
{
    /// <summary>
    /// Erstelle oder reutilisiere einen aktiven Operation-Eintrag fuer (instanceId, type).
    /// <paramref name="preserveSsoIdentity"/> wird bei der ersten Anlage
    /// fixiert und (im zugehoerigen UndeployWithSsoAsync) von Step "DeleteSsoClient"
    /// gelesen. True: SSO-Client + Audit-Eintrag bleiben ueber den Undeploy hinaus
    /// erhalten (Use-Case: reinstall-mit-Plattform-Token).
    /// <paramref name="keepData"/> entspricht <c>UndeployDataHandling.Keep</c>.
    /// Beides per Spec implizit fuer <see cref="Entities.InstanceOperationType.Upgrade"/>;
    /// Restore + Wipe verwenden Defaults.
    /// </summary>
    Task<(Entities.InstanceOperation Operation, bool IsNew)> BeginOrJoinAsync(
        string instanceId,
        Entities.InstanceOperationType type,
        bool preserveSsoIdentity,
        bool keepData,
        string startedBy,
        long? jobId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the instance's active operation, or null when none is active.
    /// </summary>
    Task<Entities.InstanceOperation?> GetActiveAsync(
        string instanceId,
        CancellationToken ct = default);

    /// <summary>
    /// Pass the operation returned by BeginOrJoinAsync; success decides whether it ends as
    /// completed or failed.
    /// </summary>
    Task CompleteAsync(
        Entities.InstanceOperation operation,
        bool success,
        CancellationToken ct = default);

    /// <summary>
    /// Lists an instance's operations, capped at take, which defaults to 20.
    /// </summary>
    Task<IReadOnlyList<Entities.InstanceOperation>> ListAsync(
        string instanceId,
        int take = 20,
        CancellationToken ct = default);

    /// <summary>
    /// Globale Operation-Liste (instanceId == null) fuer Audit-UI. Spiegelt
    /// <see cref="IInstanceOperationStore.ListRecentAsync"/>.
    /// </summary>
    Task<IReadOnlyList<Entities.InstanceOperation>> ListRecentAsync(
        int take = 100,
        CancellationToken ct = default);
}

/// <summary>
/// Persistence beneath the operation service. The two lookups differ in the window after
/// CompletedAt is set but before Status turns terminal. During that window GetRunningAsync no
/// longer finds the operation, while GetLatestUnfinishedAsync still returns it.
/// </summary>
public interface IInstanceOperationStore
{
    /// <summary>
    /// Jede Operation ohne completed_at, ohne Status-Filter.
    /// </summary>
    Task<Entities.InstanceOperation?> GetRunningAsync(string instanceId, CancellationToken ct = default);

    /// <summary>
    /// Eine Operation, die noch nicht terminal ist (status ∉ completed/failed).
    /// Schliesst partielle Fenster ab, in dem CompletedAt zwar bereits gesetzt ist,
    /// Status aber noch auf Running steht: Cleanup/Finalisierung nach
    /// Set(CompletedAt) und vor Set(Status=Completed).
    /// </summary>
    Task<Entities.InstanceOperation?> GetLatestUnfinishedAsync(string instanceId, CancellationToken ct = default);
    /// <summary>
    /// Inserts a new operation once; later changes to it go through UpdateAsync.
    /// </summary>
    Task InsertAsync(Entities.InstanceOperation operation, CancellationToken ct = default);
    Task UpdateAsync(Entities.InstanceOperation operation, CancellationToken ct = default);
    Task<IReadOnlyList<Entities.InstanceOperation>> ListByInstanceAsync(string instanceId, int take = 20, CancellationToken ct = default);
    /// <summary>
    /// Global list across all instances, capped at 100 by default, and mirrored by the service's
    /// ListRecentAsync.
    /// </summary>
    Task<IReadOnlyList<Entities.InstanceOperation>> ListRecentAsync(int take = 100, CancellationToken ct = default);
}
