/*
 * Declares the delivery-ledger contract and the row type it returns, with one row for each event
 * and target pair.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// "Recently delivered" ledger of RELAYED cross-app event hops (one row
/// per event+target fan-out), feeding the monitor's relay section —
/// FlowEventStore only sees in-process emits, so without this ledger a
/// working relay is invisible from every UI.
/// </summary>
public interface IAppEventRelayEventDeliveryStore
{
    Task RecordAsync(string eventId, string sourceAppId, string eventType, string targetInstanceId, string title, CancellationToken ct = default);

    /// <summary>
    /// The shown implementation returns rows newest first, with at most take rows.
    /// </summary>
    Task<IReadOnlyList<AppEventRelayEventDeliveryRow>> ListRecentAsync(int take = 200, CancellationToken ct = default);
}

/// <summary>
/// DeliveredAtUtc is the UTC time stamped when the row was first inserted.
/// </summary>
public sealed record AppEventRelayEventDeliveryRow(
    string EventId,
    string SourceAppId,
    string EventType,
    string TargetInstanceId,
    string Title,
    DateTime DeliveredAtUtc);
