/*
 * Runs a background loop that waits 5 seconds at start, then drains the outbox every 10 seconds
 * and reports its state to the worker status registry. Each pass opens a fresh service scope and
 * DbContext and loads up to 50 undelivered messages, oldest first. It hands each one to
 * DeliverAsync, which parses the JSON payload into title, message and severity for the alert sink.
 * Success stamps the delivery time, and failure increments the attempt count and stores the error.
 * All changes from a pass are saved together at its end.
 */
using System.Text.Json;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.BackgroundServices;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Drains the transactional <see cref="OutboxMessage"/> table and
/// delivers each pending message through the configured <see cref="IOpsAlertSink"/>.
///
/// Delivery semantics: at-least-once. We mark a message delivered only after the sink call
/// returns successfully; a sink failure bumps <see cref="OutboxMessage.Attempts"/> and records
/// the error, so the message retries on the next pass. After
/// <see cref="MaxAttempts"/> failures a message stops being retried.
/// </summary>
public sealed class OutboxDispatcherService : BackgroundService
{
    /// <summary>10s cadence between drain passes.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The query skips messages whose Attempts has reached 10, so the tenth failure is the last
    /// try; such messages stay in the table undelivered.
    /// </summary>
    private const int MaxAttempts = 10;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOpsAlertSink? _notifications;
    private readonly IWorkerStatusRegistry _workerStatus;
    private readonly ILogger<OutboxDispatcherService> _logger;

    public OutboxDispatcherService(IServiceScopeFactory scopeFactory, ILogger<OutboxDispatcherService> logger, IWorkerStatusRegistry workerStatus, IOpsAlertSink? notifications = null)
    {
        _scopeFactory = scopeFactory;
        _notifications = notifications;
        _workerStatus = workerStatus;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Status moves from Starting, to Running after the start delay, to Stopped on shutdown.
        // Cancellation during the start delay returns without reporting Stopped.
        _workerStatus.Report(nameof(OutboxDispatcherService), WorkerState.Starting, "");
        // Small initial delay so the service has finished resolving before we poll.
        try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
        catch (OperationCanceledException) { return; }
        _workerStatus.Report(nameof(OutboxDispatcherService), WorkerState.Running, "drains the notification outbox every 10s");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A failed pass is logged and recorded with its message, and the loop continues to
                // the next interval.
                await DrainOnceAsync(stoppingToken);
                _workerStatus.RecordRun(nameof(OutboxDispatcherService), null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Outbox] drain pass failed: {Message}", ex.Message);
                _workerStatus.RecordRun(nameof(OutboxDispatcherService), ex.Message);
            }

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
        _workerStatus.Report(nameof(OutboxDispatcherService), WorkerState.Stopped, "shutdown");
    }

    /// <summary>Single sweep: deliver pending messages under their own DbContext.</summary>
    public async Task DrainOnceAsync(CancellationToken ct = default)
    {
        // A new scope per pass gives each pass its own DbContext, which this long-lived service
        // cannot hold directly.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();

        var pending = await db.OutboxMessages
            .Where(m => m.DeliveredAtUtc == null && m.Attempts < MaxAttempts)
            .OrderBy(m => m.CreatedAtUtc)
            .Take(50)
            .ToListAsync(ct);

        foreach (var m in pending)
        {
            try
            {
                await DeliverAsync(m, ct);
                m.DeliveredAtUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                m.Attempts++;
                var err = ex.Message ?? ex.GetType().Name;
                // The stored error is cut to 1000 characters.
                m.LastError = err.Length > 1000 ? err[..1000] : err;
                _logger.LogWarning(ex, "[Outbox] delivery of {Kind} failed (attempt {Attempts})", m.Kind, m.Attempts);
            }
        }

        // Saves once per pass; if the save fails, messages already sent stay unstamped and are
        // sent again on the next pass.
        if (pending.Count > 0)
            await db.SaveChangesAsync(ct);
    }

    private sealed record NotificationEnvelope(string Title, string Message, string Severity);

    private async Task DeliverAsync(OutboxMessage m, CancellationToken ct)
    {
        // Without a configured sink there is nowhere to deliver; the message counts as handled.
        if (_notifications is null)
        {
            await Task.CompletedTask;
            return;
        }

        // A JSON null payload returns as a success and is stamped delivered; malformed JSON throws
        // and counts as a failed attempt.
        var env = JsonSerializer.Deserialize<NotificationEnvelope>(m.PayloadJson);
        if (env is null) return;

        // Severity is matched by name, ignoring case; an unrecognised name falls back to Warning.
        var severity = Enum.TryParse<OpsAlertSeverity>(env.Severity, ignoreCase: true, out var s)
            ? s
            : OpsAlertSeverity.Warning;

        _notifications.Notify(env.Title, env.Message, severity);
    }
}
