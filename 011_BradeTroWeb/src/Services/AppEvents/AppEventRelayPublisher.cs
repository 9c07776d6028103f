/*
 * Publishes relayed event JSON to a JetStream stream that captures subjects matching
 * melnevex.*.events.>. Connection settings come from configuration, where a host and port take
 * precedence over any URL, and an empty URL turns publishing into a logged no-op. The client is
 * created on the first publish and reused until DisposeAsync. Each publish first makes sure the
 * stream exists, and any failure is logged and reported as false rather than thrown.
 */
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using NATS.Net;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Republishes a relayed app event onto the control-plane's own bus
/// connection, using a dedicated relay stream.
/// </summary>
public class AppEventRelayPublisher : IAsyncDisposable
{
    public const string StreamName = "MELNEVEX_RELAY";

    /// <summary>
    /// The * matches one subject token and &gt; one or more trailing tokens, so melnevex.a.events.b.c
    /// is captured.
    /// </summary>
    public const string StreamWildcard = "melnevex.*.events.>";

    /// <summary>Relay-transport retention: 7 days.</summary>
    private static readonly TimeSpan StreamMaxAge = TimeSpan.FromDays(7);

    private readonly ILogger<AppEventRelayPublisher> _logger;
    private readonly string _natsUrl;
    private readonly string? _natsToken;
    private readonly string? _natsUser;
    private readonly string? _natsPassword;

    private NatsClient? _client;

    public AppEventRelayPublisher(
        IConfiguration configuration,
        ILogger<AppEventRelayPublisher> logger)
    {
        _logger = logger;

        var url = configuration["NATS:Url"];
        var host = configuration["NATS:Host"];
        var port = configuration["NATS:Port"];
        if (!string.IsNullOrEmpty(host))
        {
            var resolvedPort = int.TryParse(port, out var p) ? p : 4222;
            url = $"nats://{host}:{resolvedPort}";
        }

        // An absent URL becomes empty, which leaves IsConfigured false.
        _natsUrl = url ?? "";
        _natsToken = configuration["NATS:Token"];
        _natsUser = configuration["NATS:User"];
        _natsPassword = configuration["NATS:Password"];
    }

    private bool IsConfigured => !string.IsNullOrWhiteSpace(_natsUrl);

    /// <summary>
    /// Publishes event JSON to its bus subject.
    /// Returns true on a JetStream publish ack, false if NATS
    /// is unconfigured or the publish fails.
    /// </summary>
    public virtual async Task<bool> PublishAsync(string subject, string payloadJson)
    {
        if (!IsConfigured)
        {
            _logger.LogInformation("[AppEvents] relay publish skipped — NATS is not configured.");
            return false;
        }

        try
        {
            // The client is built lazily and kept; if it throws here, the catch below treats that
            // like any other publish failure.
            _client ??= new NatsClient(new NatsOpts
            {
                Url = _natsUrl,
                Name = "MelneVexCC-AppEventRelay-Publisher",
                AuthOpts = NatsAuthOptions.Build(_natsUser, _natsPassword, _natsToken),
            });

            var js = _client.CreateJetStreamContext();
            // The stream is checked on every publish, which costs one stream lookup before each
            // message.
            await EnsureStreamAsync(js);
            (await js.PublishAsync(subject, payloadJson)).EnsureSuccess();
            _logger.LogInformation("[AppEvents] relayed event to {Subject}", subject);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[AppEvents] failed to relay event to {Subject}: {Message}",
                subject, ex.Message);
            return false;
        }
    }

    private async Task EnsureStreamAsync(INatsJSContext js)
    {
        try
        {
            // Any error from the lookup, not only a missing stream, falls through to an attempt to
            // create the stream.
            await js.GetStreamAsync(StreamName);
            return;
        }
        catch { }

        try
        {
            var streamConfig = new StreamConfig(StreamName, [StreamWildcard])
            {
                Storage = StreamConfigStorage.File,
                Retention = StreamConfigRetention.Limits,
                MaxAge = StreamMaxAge
            };
            await js.CreateStreamAsync(streamConfig);
        }
        catch (Exception ex)
        {
            // Creation errors do not stop the publish that follows, which reports its own failure
            // through the outer catch.
            _logger.LogDebug(ex, "[AppEvents] relay stream creation raced or failed.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_client is not null)
        {
            await _client.DisposeAsync();
            // Clearing the field lets a later PublishAsync build a new client.
            _client = null;
        }
    }
}
