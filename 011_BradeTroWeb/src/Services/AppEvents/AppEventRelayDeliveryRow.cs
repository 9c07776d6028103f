namespace BradeTro.Web.Services.AppEvents;

/// <summary>Delivery counter for one source app and target instance pair.</summary>
public sealed record AppEventRelayDeliveryRow(
    string SourceAppId,
    string TargetInstanceId,
    long DeliveredCount,
    DateTime? LastDeliveryAtUtc
);
