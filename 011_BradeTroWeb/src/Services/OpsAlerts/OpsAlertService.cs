/*
 * Keeps a capped, newest-first in-memory list of ops alerts that mirrors a repository, and raises
 * OnAlertsChanged after every change so listeners can re-read it. The constructor starts a
 * background load that first prunes old rows and then refills the list with undismissed alerts.
 * Each mutating method updates the list under _lock, starts the matching repository call without
 * awaiting it, and then fires the event. Readers take the same lock and return filtered copies.
 * AddAlert also starts a webhook dispatch for qualifying alerts, resolving the webhook service
 * from a fresh scope. Static helpers map types and severities to an icon, a color and a label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MudBlazor;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.OpsAlerts;

public class OpsAlertService : MelneVex.Identity.Application.Common.Interfaces.IOpsAlertSink
{
    /// <summary>
    /// Caps the in-memory list only: the load enforces it with Take, and AddAlert enforces it by
    /// dropping the tail entry. Repository rows are not trimmed by this.
    /// </summary>
    private const int MaxNotifications = 100;
    
    /// <summary>
    /// Guarded by _lock. AddAlert inserts at index 0, so new alerts come first. Dismissed alerts
    /// stay in the list and count toward the cap until they are pushed out, and the getters filter
    /// them out.
    /// </summary>
    private readonly List<OpsAlert> _alerts = new();
    private readonly object _lock = new();
    private readonly OpsAlertRepository _repository;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<OpsAlertService> _logger;

    /// <summary>
    /// Raised outside the lock, on whichever thread made the change, including the background load.
    /// Handlers get no details and must call the getters again. An exception thrown by a handler
    /// reaches the caller of the mutating method.
    /// </summary>
    public event Action? OnAlertsChanged;

    public OpsAlertService(OpsAlertRepository repository, 
                          IServiceScopeFactory scopeFactory, 
                          ILogger<OpsAlertService> logger)
    {
        _repository = repository;
        _scopeFactory = scopeFactory;
        _logger = logger;
        
        // Load existing alerts from database
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Clean up old alerts first
            await _repository.DeleteOldAsync();
            
            // Load alerts from database
            var alerts = await _repository.GetAllAsync();
            lock (_lock)
            {
                _alerts.Clear();
                // Take keeps the first MaxNotifications undismissed rows in the order GetAllAsync
                // returns them. GetAll re-sorts by Timestamp afterwards.
                _alerts.AddRange(alerts.Where(n => !n.IsDismissed).Take(MaxNotifications));
            }
            // Fired only when the load succeeds. On failure the catch swallows everything,
            // including an exception thrown by a handler here.
            OnAlertsChanged?.Invoke();
        }
        catch
        {
            // Ignore errors during initialization - service should still work in memory
        }
    }

    /// <summary>
    /// Adds a generic alert
    /// </summary>
    public OpsAlert AddAlert(string title, string message, OpsAlertType type, OpsAlertSeverity severity)
    {
        var alert = new OpsAlert
        {
            Title = title,
            Message = message,
            Type = type,
            Severity = severity,
            Timestamp = DateTime.UtcNow,
            IsRead = false,
            IsDismissed = false
        };

        lock (_lock)
        {
            // Example: with 100 alerts held, inserting a new one makes 101. RemoveAt(100) then
            // drops the last entry, leaving 100. One removal is enough because each add grows the
            // list by exactly one.
            _alerts.Insert(0, alert);
            
            // Limit to max notifications
            if (_alerts.Count > MaxNotifications)
            {
                _alerts.RemoveAt(_alerts.Count - 1);
            }
        }

        // Save to database
        _ = _repository.SaveAsync(alert);
        
        // The repository save above is fire-and-forget, so listeners may be notified before it
        // completes. Any failure of that save is not observed here.
        OnAlertsChanged?.Invoke();

        // Dispatch outbound webhooks for high-priority alerts.
        if (severity == OpsAlertSeverity.Error
         || severity == OpsAlertSeverity.Critical
         || severity == OpsAlertSeverity.Warning
         || type == OpsAlertType.Backup
         || type == OpsAlertType.Container
         || type == OpsAlertType.Security)
        {
            // An alert qualifies at Warning, Error or Critical severity, or as a Backup, Container
            // or Security type at any severity. For example, an Info Security alert qualifies but
            // an Info Update alert does not. The task is not awaited, so AddAlert returns at once,
            // and errors are logged inside the dispatch.
            _ = DispatchWebhookAsync(title, message, type, severity);
        }

        return alert;
    }

    /// <summary>
    /// Each guard below ends the dispatch quietly: no WebhookService is registered, no webhook is
    /// active or enabled, there is no event kind, or ShouldTrigger rejects the kind.
    /// </summary>
    private async Task DispatchWebhookAsync(string title, string message, OpsAlertType type, OpsAlertSeverity severity)
    {
        try
        {
            // The scope is disposed when the method exits, which is after SendAsync has been
            // awaited, so the resolved service stays usable throughout.
            using var scope = _scopeFactory.CreateScope();
            // GetService returns null rather than throwing when the service is unregistered, so
            // the dispatch is skipped without a log entry.
            var webhookService = scope.ServiceProvider.GetService<MelneVex.Platform.Services.Services.WebhookService>();
            if (webhookService is null) return;

            var activeWebhook = await webhookService.GetActiveAsync();
            if (activeWebhook is null || !activeWebhook.IsEnabled) return;

            var eventKind = MapToWebhookEventKind(type, severity);
            if (eventKind is null) return;

            if (!webhookService.ShouldTrigger(activeWebhook, eventKind.Value)) return;

            await webhookService.SendAsync(activeWebhook, eventKind.Value, title, message,
                new Dictionary<string, object>
                {
                    ["alertType"] = type.ToString(),
                    ["severity"] = severity.ToString()
                });
        }
        catch (Exception ex)
        {
            // Catches every failure from the lookup or the send, so nothing reaches AddAlert. Only
            // the alert title is logged with it.
            _logger.LogWarning(ex, "Webhook dispatch failed for alert: {Title}", title);
        }
    }

    private static MelneVex.Platform.Services.Services.WebhookEventKind? MapToWebhookEventKind(
        OpsAlertType type, OpsAlertSeverity severity)
    {
        // The type takes precedence over severity: a Backup alert maps to BackupFailure even at
        // Critical. Other types fall through to severity, where Error and Critical both give
        // Error and Warning gives Warning. For example, a Storage Warning is sent as Warning.
        // Info or Success gives null, which stops the dispatch.
        return type switch
        {
            OpsAlertType.Backup    => MelneVex.Platform.Services.Services.WebhookEventKind.BackupFailure,
            OpsAlertType.Container => MelneVex.Platform.Services.Services.WebhookEventKind.ContainerDown,
            OpsAlertType.Security  => MelneVex.Platform.Services.Services.WebhookEventKind.SecurityEvent,
            _ => severity switch
            {
                OpsAlertSeverity.Error    => MelneVex.Platform.Services.Services.WebhookEventKind.Error,
                OpsAlertSeverity.Critical  => MelneVex.Platform.Services.Services.WebhookEventKind.Error,
                OpsAlertSeverity.Warning   => MelneVex.Platform.Services.Services.WebhookEventKind.Warning,
                _ => (MelneVex.Platform.Services.Services.WebhookEventKind?)null
            }
        };
    }

    /// <summary>
    /// Marks a notification as read
    /// </summary>
    public void MarkAsRead(Guid id)
    {
        lock (_lock)
        {
            // An unknown id leaves memory unchanged, but the repository call and the event below
            // still run.
            var alert = _alerts.FirstOrDefault(n => n.Id == id);
            if (alert != null)
            {
                alert.IsRead = true;
            }
        }

        // Update in database
        _ = _repository.MarkAsReadAsync(id);
        OnAlertsChanged?.Invoke();
    }

    /// <summary>
    /// Marks all notifications as read
    /// </summary>
    public void MarkAllAsRead()
    {
        lock (_lock)
        {
            // Only flags are changed, not the list, so changing IsRead while Where enumerates it
            // is allowed.
            foreach (var alert in _alerts.Where(n => !n.IsRead))
            {
                alert.IsRead = true;
            }
        }

        // Update in database
        _ = _repository.MarkAllAsReadAsync();
        OnAlertsChanged?.Invoke();
    }

    /// <summary>
    /// Dismisses a notification (hides it from view)
    /// </summary>
    public void Dismiss(Guid id)
    {
        lock (_lock)
        {
            var alert = _alerts.FirstOrDefault(n => n.Id == id);
            if (alert != null)
            {
                // The alert is only flagged, not removed, so it keeps its slot toward
                // MaxNotifications.
                alert.IsDismissed = true;
            }
        }

        // Update in database
        _ = _repository.DismissAsync(id);
        OnAlertsChanged?.Invoke();
    }

    /// <summary>
    /// Dismisses all notifications
    /// </summary>
    public void DismissAll()
    {
        lock (_lock)
        {
            // Flags every entry, including ones already dismissed. The list stays full, so later
            // adds still evict from its tail.
            foreach (var alert in _alerts)
            {
                alert.IsDismissed = true;
            }
        }

        // Update in database
        _ = _repository.DismissAllAsync();
        OnAlertsChanged?.Invoke();
    }

    /// <summary>
    /// Gets all active (non-dismissed) notifications
    /// </summary>
    public List<OpsAlert> GetAll()
    {
        lock (_lock)
        {
            // Returns a new list that callers can enumerate without the lock, but the OpsAlert
            // objects are shared, so later flag changes show through. Sorting by Timestamp makes
            // the order independent of how the loaded rows were ordered.
            return _alerts.Where(n => !n.IsDismissed)
                         .OrderByDescending(n => n.Timestamp)
                         .ToList();
        }
    }

    /// <summary>
    /// Gets unread notifications
    /// </summary>
    public List<OpsAlert> GetUnread()
    {
        lock (_lock)
        {
            return _alerts.Where(n => !n.IsRead && !n.IsDismissed)
                         .OrderByDescending(n => n.Timestamp)
                         .ToList();
        }
    }

    /// <summary>
    /// Gets the count of unread notifications
    /// </summary>
    public int GetUnreadCount()
    {
        lock (_lock)
        {
            // Same filter as GetUnread, counted without building a list.
            return _alerts.Count(n => !n.IsRead && !n.IsDismissed);
        }
    }

    // Convenience methods for specific alert types
    public OpsAlert AddSystemAlert(string title, string message, OpsAlertSeverity severity = OpsAlertSeverity.Info)
        => AddAlert(title, message, OpsAlertType.System, severity);

    // Explicit IOpsAlertSink.Notify — bridges the application-layer sink
    // contract to the platform-level AddSystemAlert.
    void MelneVex.Identity.Application.Common.Interfaces.IOpsAlertSink.Notify(string title, string message, MelneVex.Identity.Application.Common.Interfaces.OpsAlertSeverity severity)
    {
        // Maps by matching names. Any other value becomes Warning. Because sink alerts are always
        // typed System, severity alone decides the webhook: Warning, Error and Critical are
        // dispatched, while Info and Success are not.
        OpsAlertSeverity mapped = severity switch
        {
            MelneVex.Identity.Application.Common.Interfaces.OpsAlertSeverity.Info     => OpsAlertSeverity.Info,
            MelneVex.Identity.Application.Common.Interfaces.OpsAlertSeverity.Warning  => OpsAlertSeverity.Warning,
            MelneVex.Identity.Application.Common.Interfaces.OpsAlertSeverity.Error    => OpsAlertSeverity.Error,
            MelneVex.Identity.Application.Common.Interfaces.OpsAlertSeverity.Critical => OpsAlertSeverity.Critical,
            MelneVex.Identity.Application.Common.Interfaces.OpsAlertSeverity.Success  => OpsAlertSeverity.Success,
            _ => OpsAlertSeverity.Warning
        };
        // AddSystemAlert fixes the type to System and forwards to AddAlert.
        AddSystemAlert(title, message, mapped);
    }

    /// <summary>
    /// Security alerts are dispatched to the webhook whatever severity is passed.
    /// </summary>
    public OpsAlert AddSecurityAlert(string title, string message, OpsAlertSeverity severity = OpsAlertSeverity.Warning)
        => AddAlert(title, message, OpsAlertType.Security, severity);

    /// <summary>
    /// With the default Info severity, Update alerts are not dispatched to the webhook.
    /// </summary>
    public OpsAlert AddUpdateAlert(string title, string message, OpsAlertSeverity severity = OpsAlertSeverity.Info)
        => AddAlert(title, message, OpsAlertType.Update, severity);

    /// <summary>
    /// App alerts are dispatched only at Warning, Error or Critical.
    /// </summary>
    public OpsAlert AddAppAlert(string title, string message, OpsAlertSeverity severity = OpsAlertSeverity.Info)
        => AddAlert(title, message, OpsAlertType.App, severity);

    /// <summary>
    /// The default Warning severity alone makes a Storage alert qualify for dispatch, as Warning.
    /// </summary>
    public OpsAlert AddStorageAlert(string title, string message, OpsAlertSeverity severity = OpsAlertSeverity.Warning)
        => AddAlert(title, message, OpsAlertType.Storage, severity);

    /// <summary>
    /// Backup alerts are dispatched whatever the severity, always as BackupFailure.
    /// </summary>
    public OpsAlert AddBackupAlert(string title, string message, OpsAlertSeverity severity = OpsAlertSeverity.Error)
        => AddAlert(title, message, OpsAlertType.Backup, severity);

    /// <summary>
    /// Container alerts are dispatched whatever the severity, always as ContainerAlert.
    /// </summary>
    public OpsAlert AddContainerAlert(string title, string message, OpsAlertSeverity severity = OpsAlertSeverity.Error)
        => AddAlert(title, message, OpsAlertType.Container, severity);

    /// <summary>
    /// Gets the icon SVG path for a notification type
    /// </summary>
    public static string GetTypeIcon(OpsAlertType type) => type switch
    {
        OpsAlertType.System => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 18c1.1 0 1.99-.9 1.99-2L22 6c0-1.1-.9-2-2-2H4c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2H0v2h24v-2h-4zM4 6h16v10H4V6z\"/>",
        OpsAlertType.Security => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z\"/>",
        OpsAlertType.Update => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 1.01L7 1c-1.1 0-2 .9-2 2v18c0 1.1.9 2 2 2h10c1.1 0 2-.9 2-2V3c0-1.1-.9-1.99-2-1.99zM17 19H7V5h10v14zm-1-6h-3V8h-2v5H8l4 4 4-4z\"/>",
        OpsAlertType.App => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M4 8h4V4H4v4zm6 12h4v-4h-4v4zm-6 0h4v-4H4v4zm0-6h4v-4H4v4zm6 0h4v-4h-4v4zm6-10v4h4V4h-4zm-6 4h4V4h-4v4zm6 6h4v-4h-4v4zm0 6h4v-4h-4v4z\"/>",
        OpsAlertType.Storage => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>",
        OpsAlertType.Backup => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>",
        OpsAlertType.Container => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18.25 7.6l-5.5-3.18c-.46-.27-1.04-.27-1.5 0L5.75 7.6c-.46.27-.75.76-.75 1.3v6.35c0 .54.29 1.03.75 1.3l5.5 3.18c.46.27 1.04.27 1.5 0l5.5-3.18c.46-.27.75-.76.75-1.3V8.9c0-.54-.29-1.03-.75-1.3zM7 14.96v-4.62l4 2.32v4.61l-4-2.31zm5-4.03L8 8.61l4-2.31 4 2.31-4 2.32zm1 6.34v-4.61l4-2.32v4.62l-4 2.31zM7 2H3.5C2.67 2 2 2.67 2 3.5V7h2V4h3V2zm10 0h3.5c.83 0 1.5.67 1.5 1.5V7h-2V4h-3V2zM7 22H3.5c-.83 0-1.5-.67-1.5-1.5V17h2v3h3v2zm10 0h3.5c.83 0 1.5-.67 1.5-1.5V17h-2v3h-3v2z\"/>",
        _ => "<path d=\"M12 22c1.1 0 2-.9 2-2h-4c0 1.1.89 2 2 2zm6-6v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.63 5.36 6 7.92 6 11v5l-2 2v1h16v-1l-2-2z\"/>"
    };

    /// <summary>
    /// Gets the color for a notification severity
    /// </summary>
    public static Color GetSeverityColor(OpsAlertSeverity severity) => severity switch
    {
        OpsAlertSeverity.Info => Color.Info,
        OpsAlertSeverity.Warning => Color.Warning,
        OpsAlertSeverity.Error => Color.Error,
        OpsAlertSeverity.Critical => Color.Error,
        OpsAlertSeverity.Success => Color.Success,
        _ => Color.Default
    };

    /// <summary>
    /// Gets the display name for a notification type
    /// </summary>
    public static string GetTypeLabel(OpsAlertType type) => type switch
    {
        OpsAlertType.System => "System",
        OpsAlertType.Security => "Security",
        OpsAlertType.Update => "Update",
        OpsAlertType.App => "App",
        OpsAlertType.Storage => "Storage",
        OpsAlertType.Backup => "Backup",
        OpsAlertType.Container => "Container",
        _ => "Alert"
    };
}
