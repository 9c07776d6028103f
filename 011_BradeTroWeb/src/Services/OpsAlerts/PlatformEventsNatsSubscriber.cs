/*
 * Runs a hosted loop that connects to NATS JetStream, makes sure the platform-events stream
 * exists, and reads it through a durable consumer, turning each JSON event into an ops alert
 * through a scoped OpsAlertService. ExecuteAsync owns the retry loop and worker-status reporting,
 * RunAsync owns one connection's lifetime, and HandleMessageAsync with MapEvent converts a single
 * payload. Any failure that escapes RunAsync drops the connection; after a 10-second wait the loop
 * reconnects and re-attaches to the same durable consumer, so acknowledged progress carries over.
 */
using System.Text.Json;
using MelneVex.Platform.Infrastructure.BackgroundServices;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using NATS.Net;

namespace BradeTro.Web.Services.OpsAlerts;

/// <summary>
/// Background service that consumes <c>platform.events.&gt;</c> from the
/// <c>PLATFORM_EVENTS</c> stream and turns each event into an ops alert.
///
/// Durable consumer <see cref="DurableName"/> allows resume across restarts.
/// Acks after the alert is added; naks when processing fails.
/// </summary>
public sealed class PlatformEventsNatsSubscriber : BackgroundService
{
    /// <summary>
    /// Fixed name, so every reconnect and restart binds to the same server-side consumer and its
    /// acknowledged position.
    /// </summary>
    public const string DurableName = "apphubcc-platform-events";

    private readonly IConfiguration _configuration;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IWorkerStatusRegistry _workerStatus;
    private readonly WorkerControlSignal _control = new();
    private readonly ILogger<PlatformEventsNatsSubscriber> _logger;
    private readonly string _natsUrl;
    private readonly string? _natsToken, _natsUser, _natsPassword;

    public PlatformEventsNatsSubscriber(
        IConfiguration configuration,
        IServiceScopeFactory scopeFactory,
        ILogger<PlatformEventsNatsSubscriber> logger,
        IWorkerStatusRegistry workerStatus)
    {
        _configuration = configuration;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _workerStatus = workerStatus;

        var url = configuration["NATS:Url"];
        var natsHost = configuration["NATS:Host"];
        var natsPort = configuration["NATS:Port"];
        if (!string.IsNullOrEmpty(natsHost))
        {
            var port = int.TryParse(natsPort, out var p) ? p : 4222;
            url = $"nats://{natsHost}:{port}";
        }
        // No URL leaves an empty string, which IsConfigured treats as disabled.
        _natsUrl = url ?? "";
        _natsToken = configuration["NATS:Token"];
        _natsUser = configuration["NATS:User"];
        _natsPassword = configuration["NATS:Password"];
    }

    private bool IsConfigured => !string.IsNullOrWhiteSpace(_natsUrl);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _workerStatus.Report(nameof(PlatformEventsNatsSubscriber), WorkerState.Starting);

        if (!IsConfigured)
        {
            _logger.LogInformation("[NATS] Platform-events subscriber disabled — NATS:Url is not configured.");
            _workerStatus.Report(nameof(PlatformEventsNatsSubscriber), WorkerState.Disabled,
                "NATS:Url is not configured");
            return;
        }

        _workerStatus.Report(nameof(PlatformEventsNatsSubscriber), WorkerState.Running,
            "consumes platform.events.* into admin alerts");
        _workerStatus.RegisterControl(nameof(PlatformEventsNatsSubscriber), _control);

        // Each pass is one connection; cancellation ends the loop, and any other failure is logged
        // and recorded, then retried after 10 seconds.
        while (!stoppingToken.IsCancellationRequested)
        {
            try        { await RunAsync(stoppingToken); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[NATS] Platform-events subscriber crashed; reconnecting in 10s.");
                _workerStatus.RecordRun(nameof(PlatformEventsNatsSubscriber), ex.Message);
                try        { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        _workerStatus.Report(nameof(PlatformEventsNatsSubscriber), WorkerState.Stopped, "shutdown");
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var opts = new NatsOpts
        {
            Url = _natsUrl,
            Name = "MelneVexCC-PlatformEvents-Subscriber",
            AuthOpts = NatsAuthOptions.Build(_natsUser, _natsPassword, _natsToken)
        };

        // The client is disposed when RunAsync exits, normally or by exception, so each retry
        // starts from a fresh connection.
        await using var nats = new NatsClient(opts);
        var js = nats.CreateJetStreamContext();

        // Runs before the consumer is created, because a consumer cannot be created on a stream
        // that does not exist.
        await EnsureStreamAsync(js, ct);

        // Creates or binds the durable consumer. DeliverPolicy New makes a first-time consumer
        // skip events already in the stream, while an existing one resumes after its last ack.
        // Explicit acks keep each message pending until it is acked or naked.
        var consumer = await js.CreateConsumerAsync(PlatformEventSubjects.StreamName,
            new ConsumerConfig(DurableName)
            {
                FilterSubject = PlatformEventSubjects.Wildcard,
                DeliverPolicy = ConsumerConfigDeliverPolicy.New,
                AckPolicy = ConsumerConfigAckPolicy.Explicit
            }, ct);

        _logger.LogInformation("[NATS] Platform-events subscriber ready on {Stream} ({Subject}).",
            PlatformEventSubjects.StreamName, PlatformEventSubjects.Wildcard);
        // Reports Running again after every successful connect, not only at startup.
        _workerStatus.Report(nameof(PlatformEventsNatsSubscriber), WorkerState.Running,
            "consumes platform.events.* into admin alerts");

        await foreach (var msg in consumer.ConsumeAsync<string>(cancellationToken: ct))
        {
            // A paused worker holds here with the message already fetched but not yet acked.
            await _control.WaitWhilePausedAsync(ct);
            try
            {
                await HandleMessageAsync(msg.Subject, msg.Data, ct);
                // The ack follows the handler, so an exception during alert creation never acks.
                // Payloads the handler skips (blank, invalid JSON, null, no alert service) return
                // normally and are acked, so they are not redelivered.
                await msg.AckAsync(cancellationToken: ct);
                _workerStatus.RecordRun(nameof(PlatformEventsNatsSubscriber));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[NATS] Failed to process platform event on {Subject}; nacking.", msg.Subject);
                // Asks the server to redeliver; if the nak itself throws, the exception leaves
                // RunAsync and triggers a reconnect.
                await msg.NakAsync(cancellationToken: ct);
            }
        }
    }

    private async Task EnsureStreamAsync(INatsJSContext js, CancellationToken ct)
    {
        try
        {
            await js.GetStreamAsync(PlatformEventSubjects.StreamName, cancellationToken: ct);
        }
        catch (NatsJSApiException ex) when (ex.Error.Code == 404 || ex.Error.ErrCode == 10059)
        {
            var cfg = new StreamConfig(PlatformEventSubjects.StreamName, [PlatformEventSubjects.Wildcard])
            {
                Storage = StreamConfigStorage.File,
                Retention = StreamConfigRetention.Limits,
                MaxAge = TimeSpan.FromHours(24 * 30)
            };
            await js.CreateStreamAsync(cfg, ct);
            _logger.LogInformation("[NATS] Created stream {Stream} with subject {Subject}.",
                PlatformEventSubjects.StreamName, PlatformEventSubjects.Wildcard);
        }
    }

    private async Task HandleMessageAsync(string subject, string data, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(data)) return;

        PlatformEvent? evt;
        try
        {
            evt = JsonSerializer.Deserialize<PlatformEvent>(data);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[NATS] Platform-event payload on {Subject} is not valid JSON.", subject);
            return;
        }

        // A JSON null literal deserializes to null and is skipped; properties missing from the
        // payload keep PlatformEvent's defaults.
        if (evt is null) return;

        // A new scope per message resolves OpsAlertService fresh; if it is not registered, the
        // event is dropped and still acked.
        using var scope = _scopeFactory.CreateScope();
        var opsAlert = scope.ServiceProvider.GetService<OpsAlertService>();
        if (opsAlert is null) return;

        var (type, severity) = MapEvent(evt);
        opsAlert.AddAlert(evt.Title, evt.Message, type, severity);

        _logger.LogInformation("[NATS] Platform event from {Source}: {Title}", evt.Source, evt.Title);
    }

    private static (OpsAlertType Type, OpsAlertSeverity Severity) MapEvent(PlatformEvent evt)
    {
        // Matching trims and ignores case, e.g. " Security " gives Security; null, unknown values
        // and "license" all give App.
        var type = evt.Category?.Trim().ToLowerInvariant() switch
        {
            "license" => OpsAlertType.App,
            "security" => OpsAlertType.Security,
            "backup" => OpsAlertType.Backup,
            "container" => OpsAlertType.Container,
            "storage" => OpsAlertType.Storage,
            "update" => OpsAlertType.Update,
            "system" => OpsAlertType.System,
            _ => OpsAlertType.App
        };

        // Severity falls back to Info for anything unlisted, including "info", null, or
        // abbreviations like "warn".
        var severity = evt.Severity?.Trim().ToLowerInvariant() switch
        {
            "warning" => OpsAlertSeverity.Warning,
            "error" => OpsAlertSeverity.Error,
            "critical" => OpsAlertSeverity.Critical,
            "success" => OpsAlertSeverity.Success,
            _ => OpsAlertSeverity.Info
        };

        return (type, severity);
    }
}
