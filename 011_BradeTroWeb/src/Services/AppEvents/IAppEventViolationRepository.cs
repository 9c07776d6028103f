/*
 * Declares the dead-letter store of app events that failed validation or ingest: recording,
 * listing and counting them, resolving one, and pruning old rows.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Recorded app-event violations.
/// </summary>
public interface IAppEventViolationRepository
{
    Task RecordAsync(AppEventViolation violation, CancellationToken ct = default);

    Task<AppEventViolation?> GetAsync(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<AppEventViolation>> ListAsync(
        AppEventViolationStatus? status = null,
        AppEventViolationReason? reason = null,
        string? appId = null,
        int take = 200,
        CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, int>> CountOpenByAppAsync(CancellationToken ct = default);

    Task<int> CountOpenAsync(CancellationToken ct = default);

    /// <summary>False when the violation is not found or no longer open.</summary>
    Task<bool> ResolveAsync(Guid id, AppEventViolationStatus status, string? note, CancellationToken ct = default);

    Task DeleteOldAsync(TimeSpan olderThan, CancellationToken ct = default);
}
