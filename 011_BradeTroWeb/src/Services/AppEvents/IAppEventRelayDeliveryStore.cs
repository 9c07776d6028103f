/*
 * Declares the per source-and-target relay delivery counter.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Counts relayed deliveries for each source app and target instance pair.
/// </summary>
public interface IAppEventRelayDeliveryStore
{
    Task RecordDeliveryAsync(string sourceAppId, string targetInstanceId, CancellationToken ct = default);

    Task<IReadOnlyList<AppEventRelayDeliveryRow>> ListAsync(CancellationToken ct = default);
}
