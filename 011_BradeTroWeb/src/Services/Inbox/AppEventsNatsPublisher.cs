/*
 * Publishes app events as JSON to the APP_EVENTS JetStream stream, on the subject
 * app.events.{appId}.{eventType} that AppEventsNatsSubscriber consumes, so the hub can put its own
 * events into users' inboxes the same way a managed app does. The server URL and credentials are
 * read from configuration once (NATS:Url, or NATS:Host and NATS:Port; NATS:Token, NATS:User,
 * NATS:Password). The client is created on the first configured publish and reused until
 * DisposeAsync. Failures are logged and returned as false, never thrown.
 */
using System.Text.Json;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using NATS.Net;

namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Publishes <see cref="AppEventPayload"/> envelopes to the <c>APP_EVENTS</c> stream.
/// </summary>
public sealed class AppEventsNatsPublisher : IAsyncDisposable
{
    private readonly ILogger<AppEventsNatsPublisher> _logger;
    private readonly string _natsUrl;
    private readonly string? _natsToken;
    private readonly string? _natsUser;
    private readonly string? _natsPassword;

    private NatsClient? _client;

    public AppEventsNatsPublisher(IConfiguration configuration, ILogger<AppEventsNatsPublisher> logger)
    {
        _logger = logger;

        string? url = configuration["NATS:Url"];
        string? host = configuration["NATS:Host"];
        if (!string.IsNullOrEmpty(host))
        {
            int natsPort = int.TryParse(configuration["NATS:Port"], out var p) ? p : 4222;
            url = $"nats://{host}:{natsPort}";
        }

        _natsUrl = url ?? "";
        _natsToken = configuration["NATS:Token"];
        _natsUser = configuration["NATS:User"];
        _natsPassword = configuration["NATS:Password"];
    }

    private bool IsConfigured => !string.IsNullOrWhiteSpace(_natsUrl);

    public async Task<bool> PublishAsync(AppEventPayload evt, CancellationToken ct = default)
    {
        if (!IsConfigured)
        {
            _logger.LogInformation("[NATS] App-event publish skipped — NATS is not configured.");
            return false;
        }

        try
        {
            _client ??= new NatsClient(new NatsOpts
            {
                Url = _natsUrl,
                Name = "MelneVexCC-AppEvents-Publisher",
                AuthOpts = NatsAuthOptions.Build(_natsUser, _natsPassword, _natsToken),
            });

            INatsJSContext js = _client.CreateJetStreamContext();
            string subject = AppEventSubjects.For(evt.AppId, evt.EventType);
            string json = JsonSerializer.Serialize(evt);

            await EnsureStreamAsync(js, ct);
            (await js.PublishAsync(subject, json, cancellationToken: ct)).EnsureSuccess();

            _logger.LogInformation("[NATS] Published app event {EventId} to {Subject}", evt.EventId, subject);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[NATS] Failed to publish app event {EventId}: {Message}", evt.EventId, ex.Message);
            return false;
        }
    }

    /// <summary>Creates the stream when it does not exist yet, with the subscriber's settings.</summary>
    private async Task EnsureStreamAsync(INatsJSContext js, CancellationToken ct)
    {
        try
        {
            await js.GetStreamAsync(AppEventSubjects.StreamName, cancellationToken: ct);
            return;
        }
        catch
        {
            // Doesn't exist yet — fall through to create it.
        }

        try
        {
            var config = new StreamConfig(AppEventSubjects.StreamName, new[] { AppEventSubjects.Wildcard })
            {
                Storage = StreamConfigStorage.File,
                Retention = StreamConfigRetention.Limits,
                MaxAge = TimeSpan.FromHours(720),
            };
            await js.CreateStreamAsync(config, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[NATS] App-event stream creation raced or failed.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_client != null)
        {
            await _client.DisposeAsync();
            _client = null;
        }
    }
}
