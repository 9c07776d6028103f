/*
 * Holds one alert: each new instance gets a fresh Guid and a UTC timestamp, and starts neither
 * read nor dismissed.
 */
namespace BradeTro.Web.Services.OpsAlerts;

public class OpsAlert
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public OpsAlertType Type { get; set; }
    public OpsAlertSeverity Severity { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public bool IsRead { get; set; }
    public bool IsDismissed { get; set; }
}
