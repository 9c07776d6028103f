/*
 * The web side's alert category and severity. Severity has the same members, in the same order,
 * as the application layer's OpsAlertSeverity, which OpsAlertService maps by name.
 */
namespace BradeTro.Web.Services.OpsAlerts;

/// <summary>What an operational alert is about; stored by name.</summary>
public enum OpsAlertType
{
    Information,
    System,
    Security,
    Storage,
    Backup,
    Container,
    App,
    Update,
}

/// <summary>How serious an operational alert is; stored by name.</summary>
public enum OpsAlertSeverity
{
    Info,
    Warning,
    Error,
    Critical,
    Success,
}
