/*
 * Runs a hosted loop that connects to NATS, makes sure the app-events stream exists, binds a
 * durable consumer and passes each message to the handler. The handler's answer decides whether
 * the message is acknowledged or sent back for redelivery. Connection settings are read once in
 * the constructor, and with no URL the worker reports itself disabled and exits. Any failure drops
 * the connection, and the loop reconnects after a pause. A shared status registry records state,
 * errors and each processed message, and holds a control signal that can pause the loop between
 * messages.
 */
using MelneVex.Platform.Infrastructure.BackgroundServices;
using BradeTro.Web.Services.AppEvents;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using NATS.Net;

namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Durable JetStream consumer that turns <c>app.events.*</c> messages into per-user inbox rows.
///
/// Cursor semantics: <c>DeliverPolicy.New</c> — events published before this consumer's first
/// creation are not re-delivered; the inbox starts from subscription time.
/// </summary>
public sealed class AppEventsNatsSubscriber : BackgroundService
{
    /// <summary>Durable consumer name, visible in the NATS server monitoring UI.</summary>
    public const string DurableName = "apphubcc-app-events";

    /// <summary>
    /// Delay passed to NAK for events the handler asks to retry; with MaxDeliver 5, an event gets
    /// at most five attempts.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly IConfiguration _configuration;
    private readonly AppEventsMessageHandler _handler;
    private readonly IWorkerStatusRegistry _workerStatus;
    private readonly ILogger<AppEventsNatsSubscriber> _logger;
    private readonly string _natsUrl;
    private readonly string? _natsToken;
    private readonly string? _natsUser;
    private readonly string? _natsPassword;

    public AppEventsNatsSubscriber(
        IConfiguration configuration,
        AppEventsMessageHandler handler,
        ILogger<AppEventsNatsSubscriber> logger,
        IWorkerStatusRegistry workerStatus)
    {
        _configuration = configuration;
        _handler = handler;
        _logger = logger;
        _workerStatus = workerStatus;

        var url = configuration["NATS:Url"];
        var host = configuration["NATS:Host"];
        var portConfig = configuration["NATS:Port"];
        if (!string.IsNullOrEmpty(host))
        {
            var port = int.TryParse(portConfig, out var p) ? p : 4222;
            url = $"nats://{host}:{port}";
        }

        // A missing URL becomes an empty string, which IsConfigured treats as disabled rather than
        // as a startup failure.
        _natsUrl = url ?? "";
        _natsToken = configuration["NATS:Token"];
        _natsUser = configuration["NATS:User"];
        _natsPassword = configuration["NATS:Password"];
    }

    private bool IsConfigured => !string.IsNullOrWhiteSpace(_natsUrl);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _workerStatus.Report(nameof(AppEventsNatsSubscriber), WorkerState.Starting, "");

        if (!IsConfigured)
        {
            _logger.LogInformation("[NATS] App-events subscriber disabled — NATS:Url is not configured.");
            _workerStatus.Report(nameof(AppEventsNatsSubscriber), WorkerState.Disabled, "NATS:Url is not configured");
            return;
        }

        _workerStatus.Report(
            nameof(AppEventsNatsSubscriber),
            WorkerState.Running,
            "consumes app.events.* into per-user inboxes");
        // Registers the pause control before consuming starts, so it applies from the first
        // message.
        _workerStatus.RegisterControl(nameof(AppEventsNatsSubscriber), _control);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the worker rather than counting as a crash.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[NATS] App-events subscriber crashed; reconnecting in 10s.");
                // Records the failure text against the worker; the next successful connection
                // reports Running again.
                _workerStatus.RecordRun(nameof(AppEventsNatsSubscriber), ex.Message);
                try
                {
                    // Fixed 10-second back-off before building a new connection; cancellation
                    // during the wait stops the worker without another attempt.
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        _workerStatus.Report(nameof(AppEventsNatsSubscriber), WorkerState.Stopped, "shutdown");
    }

    private readonly WorkerControlSignal _control = new();

    private async Task EnsureStreamAsync(INatsJSContext js, CancellationToken ct)
    {
        try
        {
            // Only the two error codes filtered below lead to creating the stream; any other error
            // propagates to the reconnect loop in ExecuteAsync.
            await js.GetStreamAsync(AppEventSubjects.StreamName, cancellationToken: ct);
        }
        catch (NatsJSApiException apiEx) when (apiEx.Error.Code == 404 || apiEx.Error.ErrCode == 10059)
        {
            // Stream captures every app.events subject, stored on disk and trimmed by age limit.
            var config = new StreamConfig(AppEventSubjects.StreamName, new[] { AppEventSubjects.Wildcard })
            {
                Storage = StreamConfigStorage.File,
                Retention = StreamConfigRetention.Limits,
                MaxAge = TimeSpan.FromHours(720), // 30 days
            };
            await js.CreateStreamAsync(config, ct);
            _logger.LogInformation(
                "[NATS] Created stream {Stream} with subject {Subject}.",
                AppEventSubjects.StreamName, AppEventSubjects.Wildcard);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var opts = new NatsOpts
        {
            Url = _natsUrl,
            Name = "MelneVexCC-AppEvents-Subscriber",
            AuthOpts = NatsAuthOptions.Build(_natsUser, _natsPassword, _natsToken),
        };

        // The client is disposed when RunAsync exits, by cancellation or by exception, so each
        // retry starts with a fresh connection.
        await using var nats = new NatsClient(opts);
        var js = nats.CreateJetStreamContext();
        await EnsureStreamAsync(js, ct);

        // Create-or-update keeps the durable cursor across restarts, and DeliverPolicy New matters
        // only when the consumer is first created. With explicit acks and a 30-second AckWait, an
        // event not acknowledged in time is redelivered, up to MaxDeliver attempts.
        var consumer = await js.CreateOrUpdateConsumerAsync(
            AppEventSubjects.StreamName,
            new ConsumerConfig(DurableName)
            {
                FilterSubject = AppEventSubjects.Wildcard,
                DeliverPolicy = ConsumerConfigDeliverPolicy.New,
                AckPolicy = ConsumerConfigAckPolicy.Explicit,
                MaxDeliver = 5,
                AckWait = TimeSpan.FromSeconds(30),
            },
            ct);

        _logger.LogInformation(
            "[NATS] App-events subscriber ready on {Stream} ({Subject}), maxDeliver {Max}.",
            AppEventSubjects.StreamName, AppEventSubjects.Wildcard, 5);

        // Reported again after every connect so a recovered worker no longer shows the last crash.
        _workerStatus.Report(
            nameof(AppEventsNatsSubscriber),
            WorkerState.Running,
            "consumes app.events.* into per-user inboxes");

        await foreach (var msg in consumer.ConsumeAsync<string>(cancellationToken: ct))
        {
            // The pause check comes after a message is received, so that message stays
            // unacknowledged until the worker resumes.
            await _control.WaitWhilePausedAsync(ct);

            var action = await _handler.ProcessAsync(
                msg.Subject,
                msg.Data,
                (int)(msg.Metadata?.NumDelivered ?? 1),
                ct);

            if (action == AppEventMessageAction.Retry)
            {
                await msg.NakAsync(delay: RetryDelay, cancellationToken: ct);
            }
            else
            {
                // Every result other than Retry is acknowledged, so the message is not delivered
                // again.
                await msg.AckAsync(cancellationToken: ct);
            }

            // Counts every handled message, whether it was acknowledged or sent back.
            _workerStatus.RecordRun(nameof(AppEventsNatsSubscriber));
        }
    }
}
