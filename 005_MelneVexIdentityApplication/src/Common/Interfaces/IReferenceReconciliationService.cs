/*
 * Runs one reconciliation pass and returns its ReconciliationResult.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface IReferenceReconciliationService
{
    Task<ReconciliationResult> ReconcileAsync(CancellationToken cancellationToken = default);
}
