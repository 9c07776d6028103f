/*
 * Notify is synchronous and returns nothing, and its severity defaults to Warning.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

/// <summary>
/// Surface for operational alerts.
/// </summary>
public interface IOpsAlertSink
{
    void Notify(string title, string message, OpsAlertSeverity severity = OpsAlertSeverity.Warning);
}
