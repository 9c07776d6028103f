/*
 * Publishes platform events as JSON to a NATS JetStream stream, on a subject built from each
 * event's source and category. The constructor resolves the server URL and credentials from
 * configuration once. The client is created on the first configured publish and reused until
 * DisposeAsync. Every publish first ensures the stream exists, then sends the event. Failures are
 * logged and returned as false, never thrown.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using NATS.Net;

namespace BradeTro.Web.Services.OpsAlerts;

/// <summary>
/// Publishes <see cref="PlatformEvent"/> rows to the NATS JetStream stream
/// (<c>PLATFORM_EVENTS</c>).
/// </summary>
public sealed class PlatformEventsNatsPublisher : IAsyncDisposable
{
    private readonly ILogger<PlatformEventsNatsPublisher> _logger;
    private readonly string _natsUrl;
    private readonly string _natsToken;
    private readonly string _natsUser;
    private readonly string _natsPassword;

    private NatsClient? _client;

    public PlatformEventsNatsPublisher(IConfiguration configuration, ILogger<PlatformEventsNatsPublisher> logger)
    {
        _logger = logger;

        string? url = configuration["NATS:Url"];
        string? host = configuration["NATS:Host"];
        string? port = configuration["NATS:Port"];
        if (!string.IsNullOrEmpty(host))
        {
            int natsPort = int.TryParse(port, out var p) ? p : 4222;
            url = $"nats://{host}:{natsPort}";
        }

        // An empty URL is what IsConfigured treats as unconfigured, so publishing is skipped.
        _natsUrl = url ?? "";
        _natsToken = configuration["NATS:Token"];
        _natsUser = configuration["NATS:User"];
        _natsPassword = configuration["NATS:Password"];
    }

    private bool IsConfigured => !string.IsNullOrWhiteSpace(_natsUrl);

    public async System.Threading.Tasks.Task<bool> PublishAsync(PlatformEvent evt)
    {
        if (!IsConfigured)
        {
            _logger.LogInformation("[NATS] Platform-event publish skipped — NATS is not configured.");
            return false;
        }

        try
        {
            // Built only once, so the options are read only at that moment. A failure here is
            // caught below, and the next publish tries again.
            _client ??= new NatsClient(new NatsOpts
            {
                Url = _natsUrl,
                Name = "MelneVexCC-PlatformEvents-Publisher",
                AuthOpts = NatsAuthOptions.Build(_natsUser, _natsPassword, _natsToken),
            });

            INatsJSContext js = _client.CreateJetStreamContext();
            string subject = PlatformEventSubjects.For(evt.Source, evt.Category);
            string json = JsonSerializer.Serialize(evt);

            // Runs before every publish, so the JetStream publish has a stream bound to the
            // subject. The cost is a lookup round trip on each call.
            await EnsureStreamAsync(js);
            (await js.PublishAsync(subject, json)).EnsureSuccess();

            _logger.LogInformation("[NATS] Published platform event {Title} to {Subject}", evt.Title, subject);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[NATS] Failed to publish platform event {Title}: {Message}", evt.Title, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Idempotent — creates the stream if it does not exist yet. Racing the
    /// creator is harmless (AlreadyExists on one side, benign).
    /// </summary>
    private async Task EnsureStreamAsync(INatsJSContext js)
    {
        try
        {
            // Any lookup failure, not only a missing stream, leads to a create attempt.
            await js.GetStreamAsync("PLATFORM_EVENTS");
            return; // already exists
        }
        catch
        {
            // Doesn't exist yet — fall through to create it.
        }

        try
        {
            // The wildcard captures every subject under platform.events. File storage with limits
            // retention discards messages once they are older than 720 hours (30 days).
            var config = new StreamConfig("PLATFORM_EVENTS", new[] { "platform.events.>" })
            {
                Storage = StreamConfigStorage.File,
                Retention = StreamConfigRetention.Limits,
                MaxAge = TimeSpan.FromHours(720),
            };
            await js.CreateStreamAsync(config);
        }
        catch (Exception ex)
        {
            // Logged only at Debug level. The publish that follows then reports whether a stream
            // accepted the message.
            _logger.LogDebug(ex, "[NATS] Platform-event stream creation raced or failed.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_client != null)
        {
            await _client.DisposeAsync();
            // Clearing the field means a later PublishAsync would build a new client.
            _client = null;
        }
    }
}
