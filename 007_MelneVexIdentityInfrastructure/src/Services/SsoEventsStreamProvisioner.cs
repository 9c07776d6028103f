/*
 * Ensures the SSO_EVENTS JetStream stream exists for the ROLES.> and USERS.> subjects, once at
 * host startup and again on demand from the sync worker. ProvisionAsync resolves the JetStream
 * publisher from a new scope. It reports NotConfigured or Failed when it cannot proceed, and
 * otherwise looks the stream up and creates it only when the lookup says it is missing. Every
 * outcome, including errors, is returned as a result rather than thrown, so each caller decides
 * how loudly to react.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;

namespace MelneVex.Identity.Infrastructure.Services;

public sealed class SsoEventsStreamProvisioner : IHostedService
{
    private const string StreamName = "SSO_EVENTS";
    /// <summary>
    /// The "&gt;" wildcard matches one or more trailing tokens, so ROLES.list and USERS.list are
    /// both captured by this stream.
    /// </summary>
    private static readonly string[] Subjects = { "ROLES.>", "USERS.>" };

    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SsoEventsStreamProvisioner> _logger;

    public SsoEventsStreamProvisioner(
        IServiceProvider serviceProvider,
        ILogger<SsoEventsStreamProvisioner> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    // Provision eagerly at startup (when NATS is configured). The sync worker re-checks later
    // and recreates the stream if the NATS container is recreated mid-run.
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Stream failures come back as an outcome and are only logged, so host startup continues
        // even when NATS is down or JetStream is off.
        var result = await ProvisionAsync(cancellationToken);
        _logger.LogInformation(
            "[NATS] SSO_EVENTS stream startup check: {Outcome} — {Message}",
            result.Outcome, result.Message);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Idempotent: ensures the SSO_EVENTS stream exists. A missing stream is recreated and
    /// reported as <see cref="SsoStreamProvisionOutcome.Created"/> so callers can tell a
    /// repair happened. Stream failures are returned and logged.
    /// </summary>
    public async Task<SsoStreamProvisionResult> ProvisionAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _serviceProvider.CreateScope();
        // The concrete publisher is resolved because it exposes the JetStream context needed for
        // stream management.
        var publisher = scope.ServiceProvider.GetRequiredService<JetStreamNatsEventPublisher>();

        if (!publisher.IsConfigured)
        {
            _logger.LogInformation("[NATS] SSO_EVENTS stream provisioning skipped — NATS is not configured.");
            return new SsoStreamProvisionResult
            {
                Outcome = SsoStreamProvisionOutcome.NotConfigured,
                Message = "NATS is not configured. Set NATS:Url to enable SSO event publishing."
            };
        }

        var js = publisher.JetStreamContext;
        // A configured publisher without a JetStream context counts as Failed, which the sync
        // worker logs as a stream that could not be created.
        if (js is null)
        {
            _logger.LogWarning("[NATS] SSO_EVENTS stream provisioning skipped — JetStream context is null.");
            return new SsoStreamProvisionResult
            {
                Outcome = SsoStreamProvisionOutcome.Failed,
                Message = "JetStream context is null — NATS publisher is not properly initialized."
            };
        }

        try
        {
            // The inner try covers only the lookup. Only the two not-found error codes in the
            // filter fall through to creation, and any other API error goes to the outer catch as
            // Failed, so an unrelated error never triggers a create.
            try
            {
                await js.GetStreamAsync(StreamName, cancellationToken: cancellationToken);
                _logger.LogDebug("[NATS] Stream {Stream} already exists.", StreamName);
                return new SsoStreamProvisionResult
                {
                    Outcome = SsoStreamProvisionOutcome.AlreadyExists,
                    Message = $"Stream {StreamName} already exists."
                };
            }
            catch (NatsJSApiException apiEx) when (apiEx.Error.Code == 404 || apiEx.Error.ErrCode == 10059)
            {
                // 404 = stream not found — expected on first run.
            }

            // File storage keeps messages across server restarts, and limits retention with a
            // 720-hour max age, which is 30 days, drops messages by age, not by acknowledgement.
            var config = new StreamConfig(StreamName, Subjects)
            {
                Storage = StreamConfigStorage.File,
                Retention = StreamConfigRetention.Limits,
                MaxAge = TimeSpan.FromHours(720),
            };

            // A failed create, for example when JetStream is disabled, also ends in the outer
            // catch and is reported as Failed.
            await js.CreateStreamAsync(config, cancellationToken);
            _logger.LogInformation(
                "[NATS] Created stream {Stream} with subjects ROLES.>, USERS.> (max-age 720h).",
                StreamName);
            return new SsoStreamProvisionResult
            {
                Outcome = SsoStreamProvisionOutcome.Created,
                Message = $"Created stream {StreamName} with subjects ROLES.>, USERS.> (max-age 720h)."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[NATS] Failed to provision SSO_EVENTS stream: {Message}. " +
                "Event publishing will fail until the stream is created. " +
                "Fix: ensure the NATS server is running and reachable, and that JetStream is " +
                "enabled (--jetstream flag).",
                ex.Message);
            return new SsoStreamProvisionResult
            {
                Outcome = SsoStreamProvisionOutcome.Failed,
                Message = $"Failed to provision {StreamName} stream: {ex.Message}. " +
                          "Ensure the NATS server is running with JetStream enabled (--jetstream flag)."
            };
        }
    }
}
