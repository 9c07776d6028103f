/*
 * Carries one incident alert: instance, title, message text and severity.
 */
namespace MelneVex.Platform.Services.Services;

public sealed record IncidentNotification(
    string InstanceId,
    string Title,
    string Message,
    string Severity);
