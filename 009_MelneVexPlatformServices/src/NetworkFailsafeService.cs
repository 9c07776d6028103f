/*
 * Bundles described network actions into one request; each action needs only Type, with the other
 * fields defaulting to null.
 */
namespace MelneVex.Platform.Services;

public record NetworkFailsafeApplyRequest(string Description, List<NetworkAction> Actions);

public record NetworkAction(string Type, string? Content = null, string? IpAddress = null, string? Hostname = null);
