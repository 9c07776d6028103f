/*
 * Members run from 0 to 4 in order, so default(OpsAlertSeverity) is Info rather than Notify's
 * Warning.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

/// <summary>
/// Severity for operational alerts.
/// </summary>
public enum OpsAlertSeverity
{
    Info,
    Warning,
    Error,
    Critical,
    Success,
}
