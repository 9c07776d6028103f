/*
 * Declares the catalog of event types that each app has been seen publishing.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Discovery ledger of app event subjects.
/// </summary>
public interface IAppEventSubjectCatalogStore
{
    Task RecordAsync(string appId, string eventType, CancellationToken ct = default);

    Task<IReadOnlyList<AppEventSubjectRow>> ListAsync(CancellationToken ct = default);
}
