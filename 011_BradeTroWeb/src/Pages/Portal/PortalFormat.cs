using MelneVex.Identity.Application.Common.Interfaces;
using BradeTro.Web.Services.Portal;
using Microsoft.Extensions.Localization;

namespace BradeTro.Web.Pages.Portal;

/// <summary>Small pure formatting helpers for the portal shell.</summary>
public static class PortalFormat
{
    /// <summary>"Just now" / "5m ago" / "3d ago" / a dated string, localized via the shared resource.</summary>
    public static string RelativeTime(DateTime utc, IStringLocalizer<SharedResource> localizer)
    {
        var when = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        var delta = DateTime.UtcNow - when;
        if (delta.TotalSeconds < 60) return localizer["PortalTimeJustNow"];
        if (delta.TotalMinutes < 60) return localizer["PortalTimeMinutesAgo", (int)delta.TotalMinutes];
        if (delta.TotalHours < 24) return localizer["PortalTimeHoursAgo", (int)delta.TotalHours];
        if (delta.TotalDays < 7) return localizer["PortalTimeDaysAgo", (int)delta.TotalDays];
        return when.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Severity → CSS modifier class (urgent/actionable/fyi).</summary>
    public static string SeverityClass(InboxMessageSeverity severity) => severity switch
    {
        InboxMessageSeverity.Urgent => "sev-urgent",
        InboxMessageSeverity.Actionable => "sev-actionable",
        _ => "sev-fyi",
    };

    /// <summary>
    /// Friendly host shown under a card's name: the app's full URL without its
    /// scheme when it has one, else the bare subdomain + base domain.
    /// </summary>
    public static string DisplayDomain(UserAppEntry app) =>
        !string.IsNullOrEmpty(app.FullUrl)
            ? app.FullUrl.Replace("https://", string.Empty).Replace("http://", string.Empty)
            : $"{app.Subdomain}.{app.BaseDomain}";
}
