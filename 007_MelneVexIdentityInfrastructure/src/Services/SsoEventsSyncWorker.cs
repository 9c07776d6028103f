/*
 * Runs a hosted loop that keeps consumers in step with the identity data. Each cycle, it opens a
 * fresh DI scope and stops there if NATS publishing is not configured. Otherwise it has the
 * provisioner reconcile the SSO_EVENTS stream, then fetches all roles and users through MediatR
 * queries and publishes their projections to ROLES.list and USERS.list. The stream check runs
 * first, so a stream recreated in a cycle receives that same cycle's snapshots. Each stage catches
 * its own exceptions, so a failed role snapshot does not stop the user snapshot and no cycle
 * failure ends the loop.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Roles.Queries.ListRoles;
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Application.Users.Queries.ListUsers;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>
/// Background service that periodically publishes all roles and users to NATS as
/// server-to-server <b>sync signals</b> (<c>ROLES.list</c> and <c>USERS.list</c>).
///
/// Consumers trigger on these subjects, call back on a dedicated authenticated channel,
/// and <b>prune anything not in the response</b>.
///
/// This worker is the periodic complement to the real-time publish hooks on the role/user
/// command handlers — those catch individual changes the moment they happen. This one
/// guarantees convergence even if a subject message is missed. Each cycle is a complete
/// snapshot; re-publishing identical data is harmless because it is idempotent — a
/// convergence ceiling equal to one sync interval.
///
/// Does nothing in a cycle when NATS is not configured.
/// </summary>
public sealed class SsoEventsSyncWorker : BackgroundService
{
    /// <summary>
    /// Convergence ceiling for snapshot-based delivery. Shorter = near-real-time convergence,
    /// higher = lighter load.
    /// </summary>
    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(10);

    // Minimum gap between repair alerts, so a flapping stream does not flood the alert sink.
    private static readonly TimeSpan RepairAlertThrottle = TimeSpan.FromHours(1);

    /// <summary>
    /// The worker lives for the whole host, so the publisher and sender are resolved from a new
    /// scope every cycle instead of being injected here.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SsoEventsStreamProvisioner _streamProvisioner;
    /// <summary>
    /// Null when no alert sink is registered; repair alerts are then skipped entirely.
    /// </summary>
    private readonly IOpsAlertSink? _opsAlertSink;
    private readonly ILogger<SsoEventsSyncWorker> _logger;
    /// <summary>
    /// Starting at MinValue makes the first repair always alert, because the gap from MinValue to
    /// now is far beyond the one-hour throttle.
    /// </summary>
    private DateTime _lastRepairAlertAt = DateTime.MinValue;

    public SsoEventsSyncWorker(
        IServiceScopeFactory scopeFactory,
        SsoEventsStreamProvisioner streamProvisioner,
        ILogger<SsoEventsSyncWorker> logger,
        IOpsAlertSink? opsAlertSink = null)
    {
        _scopeFactory = scopeFactory;
        _streamProvisioner = streamProvisioner;
        _logger = logger;
        _opsAlertSink = opsAlertSink;
    }

    /// <summary>
    /// A cycle runs as soon as the service starts, and the ten-minute wait comes after each cycle,
    /// not before the first one.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "[NATS] SsoEventsSyncWorker started. Full sync every {Minutes} minutes.",
            SyncInterval.TotalMinutes);

        while (!stoppingToken.IsCancellationRequested)
        {
            // SyncAsync already guards each stage, but creating the scope or resolving services
            // can still throw; this catch logs that and keeps the loop alive for the next cycle.
            try
            {
                await SyncAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[NATS] SsoEventsSyncWorker cycle failed: {Message}", ex.Message);
            }

            try
            {
                // Cancelling the token during the wait throws OperationCanceledException; breaking
                // here ends the loop cleanly and lets the stop message be logged.
                await Task.Delay(SyncInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogInformation("[NATS] SsoEventsSyncWorker stopped.");
    }

    private async Task SyncAsync(CancellationToken ct)
    {
        // The scope is disposed when SyncAsync returns, so the publisher and sender instances live
        // only for one cycle.
        using var scope = _scopeFactory.CreateScope();
        var publisher = scope.ServiceProvider.GetRequiredService<INatsEventPublisher>();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        // When NATS is not configured, both the stream check and the publishes are skipped, so
        // nothing is attempted against a missing server.
        if (!publisher.IsConfigured)
        {
            _logger.LogDebug("[NATS] Sync cycle skipped — NATS is not configured.");
            return;
        }

        // Reconcile the stream BEFORE publishing, so the very cycle that notices a missing
        // SSO_EVENTS stream also restores it ahead of the snapshot.
        await EnsureStreamAsync(ct);
        // ---- Roles: ROLES.list ----
        // Signal-only: consumers re-pull the roles and prune anything not in the response,
        // so failures are safe — the next cycle restores it.
        try
        {
            // Six role fields are copied into the sync DTO; changing this projection changes what
            // every consumer receives on ROLES.list.
            var roles = await sender.Send(new ListRolesQuery(), ct);
            var roleDtos = roles.Select(r => new SsoRoleListDto
            {
                Id = r.Id,
                Name = r.Name,
                Description = r.Description,
                IsSystem = r.IsSystem,
                PermissionCount = r.PermissionCount,
                CreatedAt = r.CreatedAt
            }).ToList();

            // Publish failures come back as a result with an error message and are logged as a
            // warning; only thrown exceptions reach the catch below.
            var result = await publisher.PublishAsync("ROLES.list", roleDtos);
            if (result.Success)
            {
                _logger.LogInformation(
                    "[NATS] Published ROLES.list with {Count} roles.", roleDtos.Count);
            }
            else
            {
                _logger.LogWarning(
                    "[NATS] Failed to publish ROLES.list: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // Catches query, mapping or publish exceptions for roles only, so the users snapshot
            // still runs in the same cycle.
            _logger.LogError(ex,
                "[NATS] Failed to build ROLES.list: {Message}", ex.Message);
        }
        // ---- Users: USERS.list ----
        // Signal-only, same reasoning as above: consumers re-pull the users and prune stale
        // users. A missed cycle is harmless — the next one restores it.
        try
        {
            // Asks for page 1 with the largest possible page size so the whole user set comes back
            // as one page and the snapshot is complete, since consumers prune any user that is not
            // listed.
            var usersResult = await sender.Send(
                new ListUsersQuery(Page: 1, PageSize: int.MaxValue), ct);

            // The user id is turned into a string and the roles are copied into a new list for
            // each user.
            var userDtos = usersResult.Items.Select(u => new SsoUserSyncDto
            {
                UserId = u.Id.ToString(),
                Email = u.Email,
                Roles = u.Roles.ToList(),
                IsActive = u.IsActive
            }).ToList();

            var result = await publisher.PublishAsync("USERS.list", userDtos);
            if (result.Success)
            {
                _logger.LogInformation(
                    "[NATS] Published USERS.list with {Count} users.", userDtos.Count);
            }
            else
            {
                _logger.LogWarning(
                    "[NATS] Failed to publish USERS.list: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[NATS] Failed to build USERS.list: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Ensures the SSO_EVENTS stream exists, recreating it if the NATS container was
    /// recreated with a fresh JetStream store. Logs loudly when it has to repair or cannot.
    /// </summary>
    private async Task EnsureStreamAsync(CancellationToken ct)
    {
        // Reconciliation never stops the cycle: exceptions are logged and publishing goes ahead
        // whatever the outcome.
        SsoStreamProvisionResult result;
        try
        {
            result = await _streamProvisioner.ProvisionAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[NATS] SSO_EVENTS stream reconcile threw: {Message}", ex.Message);
            return;
        }

        // AlreadyExists and NotConfigured pass silently; Created logs a warning and raises an
        // alert; any other outcome, such as Failed, warns that this cycle's publishes will fail.
        switch (result.Outcome)
        {
            case SsoStreamProvisionOutcome.AlreadyExists:
                break;
            case SsoStreamProvisionOutcome.Created:
                _logger.LogWarning(
                    "[NATS] SSO_EVENTS stream was MISSING and has been recreated. Events " +
                    "published while it was absent were not delivered; the ROLES.list / USERS.list " +
                    "snapshots in this cycle restore consumer state.");
                NotifyStreamRepaired();
                break;
            case SsoStreamProvisionOutcome.NotConfigured:
                break;
            default:
                _logger.LogWarning(
                    "[NATS] SSO_EVENTS stream is missing and could not be created: {Message} " +
                    "Publishes in this cycle will fail.", result.Message);
                break;
        }
    }

    /// <summary>
    /// Sends at most one alert per hour. For example, after an alert at 10:00, a repair at 10:20 is
    /// 20 minutes later, under one hour, so it is suppressed; a repair at 11:00 alerts again.
    /// </summary>
    private void NotifyStreamRepaired()
    {
        if (_opsAlertSink is null)
            return;

        var now = DateTime.UtcNow;
        if (now - _lastRepairAlertAt < RepairAlertThrottle)
            return;
        // The timestamp is set before Notify, so a sink that throws still counts toward the
        // throttle and is not retried every cycle.
        _lastRepairAlertAt = now;

        try
        {
            _opsAlertSink.Notify(
                title: "SSO_EVENTS stream was recreated",
                message:
                    "The SSO_EVENTS JetStream stream was missing from the NATS server and has " +
                    "been recreated automatically. SSO events published while it was absent were " +
                    "lost; full ROLES.list / USERS.list snapshots are being republished to bring " +
                    "consumers back in sync. If this recurs, check why the NATS container is being " +
                    "recreated with a fresh JetStream store.",
                severity: OpsAlertSeverity.Warning);
        }
        catch (Exception ex)
        {
            // A failing sink is only logged, so an alert error never aborts the snapshot publishes
            // that follow.
            _logger.LogWarning(ex, "[NATS] Failed to push OpsAlert for SSO_EVENTS stream repair.");
        }
    }
}
