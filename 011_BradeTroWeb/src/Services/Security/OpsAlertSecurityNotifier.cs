/*
 * Turns an automatic address block into a single warning-level security alert in the ops alert
 * service, built from the block's address, expiry and reason.
 */
using MelneVex.Platform.Domain.Entities;
using BradeTro.Web.Services.OpsAlerts;

namespace BradeTro.Web.Services.Security;

/// <summary>ISecurityNotifier backed by OpsAlerts.</summary>
public sealed class OpsAlertSecurityNotifier : ISecurityNotifier
{
    private readonly OpsAlertService _alerts;

    public OpsAlertSecurityNotifier(OpsAlertService alerts)
    {
        _alerts = alerts;
    }

    /// <summary>
    /// When a username is given, it is quoted in the message as the name the address claimed. The
    /// expiry is written in the universal sortable "u" format.
    /// </summary>
    public void AlertBlockRaised(SecurityBlock block, string? username)
    {
        _alerts.AddAlert(
            title: "Security: IP auto-blocked",
            message: username is null
                ? $"{block.IpAddress} was blocked until {block.ExpiresAtUtc:u} — {block.Reason}. Review on /admin/security."
                : $"{block.IpAddress} (claiming '{username}') was blocked until {block.ExpiresAtUtc:u} — {block.Reason}. Review on /admin/security.",
            type: OpsAlertType.Security,
            severity: OpsAlertSeverity.Warning);
    }
}
