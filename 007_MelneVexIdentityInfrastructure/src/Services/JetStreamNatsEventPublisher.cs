using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using MelneVex.Identity.Application.Common.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Net;

namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>
/// NATS JetStream publisher for SSO-to-downstream-app IPC.
/// Uses JetStream for guaranteed message delivery to downstream consumers.
///
/// Reads the connection string from configuration key NATS:Url; when NATS:Host
/// is set, the URL is built from NATS:Host + NATS:Port instead. If neither is set,
/// the publisher is marked unconfigured and Publish* calls return a failed result
/// without attempting a connection.
///
/// This gracefully handles the case where NATS is not running — the service
/// continues to operate and callers receive a non-success <see cref="NatsPublishResult"/>
/// without blocking core account operations.
/// </summary>
public sealed class JetStreamNatsEventPublisher : INatsEventPublisher, IAsyncDisposable
{
    private readonly NatsClient _client;
    private readonly INatsJSContext? _jetStream;
    private readonly ILogger<JetStreamNatsEventPublisher> _logger;
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly IOpsAlertSink? _notificationSink;
    private readonly bool _configured;

    // Tracks last notification time per subject so a downed NATS server
    // doesn't spam the user. Cleared on successful publish.
    private readonly ConcurrentDictionary<string, DateTime> _lastNotifiedAt = new();
    private static readonly TimeSpan NotificationThrottle = TimeSpan.FromHours(1);

    public JetStreamNatsEventPublisher(
        IConfiguration configuration,
        ILogger<JetStreamNatsEventPublisher> logger,
        IServiceScopeFactory scopeFactory,
        IOpsAlertSink? notificationSink = null)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _notificationSink = notificationSink;

        // Read NATS connection info from configuration
        var natsUrl = configuration["NATS:Url"];

        // Host+port, when a host is set, take precedence over the URL.
        var host = configuration["NATS:Host"];
        var portValue = configuration["NATS:Port"];
        if (!string.IsNullOrEmpty(host))
        {
            var port = int.TryParse(portValue, out var parsed) ? parsed : 4222;
            natsUrl = $"nats://{host}:{port}";
        }

        // If NATS URL is still not available, disable the publisher rather
        // than throwing. The publisher surfaces "not configured" failures as
        // non-success publish results.
        if (string.IsNullOrWhiteSpace(natsUrl))
        {
            _logger.LogWarning(
                "[NATS] NATS:Url is not configured. SSO event publishing is disabled. " +
                "Set NATS:Url (or NATS__Url env var) to enable SSO event publishing for downstream consumers.");
            _configured = false;
            return;
        }

        _configured = true;

        // Auth token - if null/empty, NATS runs in anonymous mode (dev convenience).
        var token = configuration["NATS:Token"];

        // Username/password for NATS user-based auth (alternative to tokens).
        var username = configuration["NATS:User"];
        var natsPassword = configuration["NATS:Password"];

        var opts = new NatsOpts
        {
            Url = natsUrl,
            Name = "MelneVex-SSO-Publisher",
            AuthOpts = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(natsPassword)
                ? (string.IsNullOrEmpty(token)
                    ? NatsAuthOpts.Default
                    : new NatsAuthOpts { Token = token })
                : new NatsAuthOpts { Username = username, Password = natsPassword },
        };

        _client = new NatsClient(opts);

        // Create JetStream context for guaranteed message delivery.
        _jetStream = _client.CreateJetStreamContext();

        _logger.LogInformation("[NATS] JetStream event publisher initialized. URL: {Url}", natsUrl);
    }

    /// <summary>JetStream context for all IPC message delivery (null when <see cref="IsConfigured"/> is false).</summary>
    internal INatsJSContext? JetStreamContext => _jetStream;

    /// <summary>
    /// <c>true</c> if a NATS connection was configured at startup; <c>false</c>
    /// when NATS:Url and NATS:Host are both missing, in which case
    /// <see cref="PublishAsync{T}"/> returns a failed result without attempting a connection.
    /// </summary>
    public bool IsConfigured => _configured;

    /// <summary>
    /// Publishes an event to the specified NATS subject via JetStream with persistence.
    /// Returns a non-success <see cref="NatsPublishResult"/> with a user-facing
    /// <see cref="NatsPublishResult.Message"/> if NATS is not configured or the
    /// publish fails (network issue, NATS server down, JetStream publish ack timeout).
    /// </summary>
    /// <typeparam name="T">Event payload type (will be serialized to JSON).</typeparam>
    /// <param name="subject">NATS subject path.</param>
    /// <param name="data">Event payload object.</param>
    public async Task<NatsPublishResult> PublishAsync<T>(string subject, T data)
    {
        var payload = JsonSerializer.Serialize(data);
        var summary = BuildPayloadSummary(subject, payload);
        var sw = Stopwatch.StartNew();

        if (!_configured || _jetStream is null)
        {
            _logger.LogWarning("[NATS] PublishAsync to {Subject} skipped — NATS is not configured.", subject);
            sw.Stop();
            await LogPublishAsync(subject, summary, payload, false, "NATS is not configured. Set NATS:Url to enable SSO event publishing.", sw.ElapsedMilliseconds, null);
            return NatsPublishResult.Failed("NATS is not configured. Set NATS:Url to enable SSO event publishing.");
        }

        try
        {
            var pubAck = await _jetStream.PublishAsync(subject, payload);
            pubAck.EnsureSuccess();
            sw.Stop();
            _logger.LogInformation("[NATS] Published to {Subject} (seq={Seq})", subject, pubAck.Seq);
            await LogPublishAsync(subject, summary, payload, true, null, sw.ElapsedMilliseconds, (long)pubAck.Seq);
            // Reset notification throttle on success so a future failure notifies again.
            _lastNotifiedAt.TryRemove(subject, out _);
            return NatsPublishResult.Succeeded();
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex, "[NATS] Failed to publish to {Subject}: {Message}", subject, ex.Message);
            await LogPublishAsync(subject, summary, payload, false, ex.Message, sw.ElapsedMilliseconds, null);
            NotifyFailure(subject, ex.Message);
            return NatsPublishResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Best-effort operator alert when a publish fails.
    /// Throttled per subject to one notification per hour to avoid spamming when
    /// NATS is down. Never throws — logging the failure is the fallback if the
    /// notification sink itself errors.
    /// </summary>
    private void NotifyFailure(string subject, string errorMessage)
    {
        if (_notificationSink is null)
        {
            return;
        }

        if (_lastNotifiedAt.TryGetValue(subject, out var last) && DateTime.UtcNow - last < NotificationThrottle)
        {
            return;
        }

        _lastNotifiedAt[subject] = DateTime.UtcNow;

        try
        {
            _notificationSink.Notify(
                title: "SSO event publish failed",
                message: $"Subject: {subject}. Error: {errorMessage}. " +
                      $"See /admin/nats → SSO Events tab for details.",
                severity: OpsAlertSeverity.Error);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[NATS] Failed to push notification for publish failure on {Subject}.", subject);
        }
    }

    /// <summary>
    /// Logs a publish attempt. Logging failures are swallowed — they must never
    /// mask or replace the original publish failure result.
    /// </summary>
    private async Task LogPublishAsync(string subject, string summary, string? json, bool success, string? errorMessage, long durationMs, long? sequence)
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var publishLog = scope.ServiceProvider.GetRequiredService<SsoEventPublishLogService>();
            await publishLog.LogAsync(subject, summary, json, success, errorMessage, durationMs, sequence);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[NATS] Publish-log service could not be resolved for {Subject}.", subject);
        }
    }

    /// <summary>
    /// Builds a short human-readable summary of the payload.
    /// Parses the JSON payload, picks a subject-specific key when available
    /// (email or user id for USERS, role name or id for ROLES), and falls back to a truncated
    /// JSON preview for other subjects.
    /// </summary>
    private static string BuildPayloadSummary(string subject, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.ValueKind.Equals(JsonValueKind.Object))
            {
                return Truncate(json, 200);
            }

            if (subject.StartsWith("USERS.", StringComparison.Ordinal))
            {
                if (TryGetString(doc, "Email", out var email)) return $"user \"{email}\"";
                if (TryGetString(doc, "UserId", out var userId)) return $"user id {userId}";
            }

            if (subject.StartsWith("ROLES.", StringComparison.Ordinal))
            {
                if (TryGetString(doc, "RoleName", out var roleName)) return $"role \"{roleName}\"";
                if (TryGetString(doc, "RoleId", out var roleId)) return $"role id {roleId}";
            }

            return Truncate(json, 200);
        }
        catch
        {
            return Truncate(json, 200);
        }
    }

    private static bool TryGetString(JsonDocument doc, string propertyName, out string value)
    {
        if (doc.RootElement.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String)
        {
            value = property.GetString() ?? string.Empty;
            return true;
        }

        value = string.Empty;
        return false;
    }

    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    public async ValueTask DisposeAsync()
    {
        if (_client is not null)
        {
            await _client.DisposeAsync();
        }
    }
}
