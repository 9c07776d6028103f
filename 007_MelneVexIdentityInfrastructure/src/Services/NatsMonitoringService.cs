/*
 * Reads the NATS server's HTTP monitoring endpoints (/varz, /connz, /jsz) and turns their JSON
 * into status, connection and stream views. Each public method fetches through GetJsonAsync, which
 * never throws and returns a success flag, the body and an error text. The body is then
 * deserialized into private DTO records using a snake_case policy. Connections are labelled by
 * name substrings, and stream consumers are graded from their pending count and idle seconds. The
 * only state shared between calls is the configured URL and the publisher flag.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Infrastructure.Services;

public sealed class NatsMonitoringService
{
    private readonly string _monitorUrl;
    private readonly bool _publisherConfigured;
    private readonly ILogger<NatsMonitoringService> _logger;
    /// <summary>
    /// Grading thresholds for ClassifyConsumer: 10 pending messages, 1800 seconds (30 minutes) for
    /// stale, and 300 seconds (5 minutes) for lagging.
    /// </summary>
    private const long LaggingPendingThreshold = 10;
    private const long StaleIdleSeconds = 30 * 60;
    private const long LaggingIdleSeconds = 5 * 60;
    /// <summary>
    /// The snake_case policy maps ServerId to "server_id" and NumPending to "num_pending".
    /// Case-insensitive matching tolerates differences in casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public NatsMonitoringService(
        IConfiguration configuration,
        JetStreamNatsEventPublisher publisher,
        ILogger<NatsMonitoringService> logger)
    {
        // IsConfigured is read once here, and IsPublisherConfigured returns this captured value.
        _publisherConfigured = publisher.IsConfigured;
        _logger = logger;
        _monitorUrl = configuration["NATS:MonitorUrl"] ?? "http://127.0.0.1:8222";
        _monitorUrl = _monitorUrl.TrimEnd('/');
    }

    public bool IsPublisherConfigured => _publisherConfigured;
    public string MonitorUrl => _monitorUrl;

    /// <summary>
    /// Never throws for transport or parse problems; both come back as Reachable = false with an
    /// ErrorMessage.
    /// </summary>
    public async Task<NatsServerStatus> GetServerStatusAsync(CancellationToken ct = default)
    {
        var (ok, body, err) = await GetJsonAsync("/varz", ct);
        if (!ok)
            return new NatsServerStatus { Reachable = false, ErrorMessage = err };

        try
        {
            // The body is non-null whenever ok is true. A JSON "null" body makes varz null, so varz!
            // throws and the catch below reports it.
            var varz = JsonSerializer.Deserialize<VarzDto>(body!, JsonOpts);
            // JetStreamEnabled depends only on whether the "jetstream" object is present in the
            // response.
            return new NatsServerStatus
            {
                Reachable = true,
                ServerId = varz!.ServerId,
                Version = varz.Version,
                Uptime = varz.Uptime,
                Connections = varz.Connections,
                TotalConnections = varz.TotalConnections,
                InMsgs = varz.InMsgs,
                OutMsgs = varz.OutMsgs,
                InBytes = varz.InBytes,
                OutBytes = varz.OutBytes,
                SlowConsumers = varz.SlowConsumers,
                JetStreamEnabled = varz.JetStream is not null,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[NatsMonitoring] Failed to parse /varz response.");
            return new NatsServerStatus { Reachable = false, ErrorMessage = "Invalid /varz response: " + ex.Message };
        }
    }

    public async Task<IReadOnlyList<NatsConnectionInfo>> GetConnectionsAsync(CancellationToken ct = default)
    {
        var (ok, body, err) = await GetJsonAsync("/connz", ct);
        // Unreachable is logged only at Debug and yields an empty list, so callers see the same
        // result as a server with no connections.
        if (!ok)
        {
            _logger.LogDebug("[NatsMonitoring] /connz unreachable: {Error}", err);
            return [];
        }

        try
        {
            var connz = JsonSerializer.Deserialize<ConnzDto>(body!, JsonOpts);
            return (connz!.Connections ?? [])
                .Select(c => new NatsConnectionInfo
                {
                    Name = c.Name ?? "",
                    RemoteAddress = c.Ip is not null ? $"{c.Ip}:{c.Port}" : "",
                    Subscriptions = c.Subscriptions,
                    PendingBytes = c.PendingBytes,
                    InMsgs = c.InMsgs,
                    OutMsgs = c.OutMsgs,
                    InBytes = c.InBytes,
                    OutBytes = c.OutBytes,
                    IdleSeconds = ParseGoDurationSeconds(c.Idle),
                    UptimeSeconds = ParseGoDurationSeconds(c.Uptime),
                    Type = ClassifyConnection(c.Name),
                })
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[NatsMonitoring] Failed to parse /connz response.");
            return [];
        }
    }

    public async Task<NatsStreamsResult> GetStreamsAsync(CancellationToken ct = default)
    {
        // The query flags ask for stream details, consumer details and stream config. Without
        // them, StreamDetail, ConsumerDetail and Config would be missing, and streams, consumers
        // and subjects would come back empty.
        var (ok, body, err) = await GetJsonAsync("/jsz?streams=true&consumers=true&config=true", ct);
        if (!ok)
        {
            _logger.LogWarning("[NatsMonitoring] /jsz unreachable: {Error}", err);
            return new NatsStreamsResult { Reachable = false, ErrorMessage = err };
        }

        try
        {
            var jsz = JsonSerializer.Deserialize<JszDto>(body!, JsonOpts);
            // Streams from every account are flattened into one list. Only a stream named
            // SSO_EVENTS, in any casing, is marked as the platform stream.
            var streams = jsz!.AllStreams.Select(s => new NatsStreamInfo
            {
                Name = s.Name ?? "",
                Subjects = s.Config?.Subjects ?? [],
                Messages = s.State?.Messages ?? 0,
                Bytes = s.State?.Bytes ?? 0,
                ConsumerCount = s.State?.ConsumerCount ?? 0,
                IsPlatformStream = string.Equals(s.Name, "SSO_EVENTS", StringComparison.OrdinalIgnoreCase),
                Consumers = (s.ConsumerDetail ?? []).Select(c => new NatsConsumerInfo
                {
                    Name = c.Name ?? "",
                    Stream = s.Name ?? "",
                    Pending = c.NumPending,
                    AckFloor = c.AckFloor?.StreamSeq ?? 0,
                    Delivered = c.Delivered?.StreamSeq ?? 0,
                    IdleSeconds = c.Idle,
                    Health = ClassifyConsumer(c.NumPending, c.Idle, c.Delivered?.StreamSeq ?? 0),
                }).ToList(),
            }).ToList();

            return new NatsStreamsResult { Reachable = true, Streams = streams };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[NatsMonitoring] Failed to parse /jsz response.");
            return new NatsStreamsResult { Reachable = false, ErrorMessage = "Invalid /jsz response: " + ex.Message };
        }
    }

    /// <summary>
    /// Creates a fresh HttpClient per call with a 3-second timeout. Any exception, including
    /// timeout, refused connection or cancellation, becomes (false, null, message). A 404 on
    /// "/varz" yields "HTTP 404 from /varz".
    /// </summary>
    private async Task<(bool ok, string? body, string? error)> GetJsonAsync(string path, CancellationToken ct)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var resp = await client.GetAsync(_monitorUrl + path, ct);
            if (!resp.IsSuccessStatusCode)
                return (false, null, $"HTTP {(int)resp.StatusCode} from /{path.TrimStart('/')}");
            var text = await resp.Content.ReadAsStringAsync(ct);
            return (true, text, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Matching is case-insensitive on substrings, so "my-melnevex-worker" counts as Platform. A
    /// blank or null name is Unknown, and every other name is App.
    /// </summary>
    private static NatsConnectionType ClassifyConnection(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return NatsConnectionType.Unknown;
        if (name.Contains("MelneVex", StringComparison.OrdinalIgnoreCase)
            || name.Contains("SSO-Publisher", StringComparison.OrdinalIgnoreCase)
            || name.Contains("infra-tester", StringComparison.OrdinalIgnoreCase))
            return NatsConnectionType.Platform;
        return NatsConnectionType.App;
    }

    /// <summary>
    /// Scans for runs of digits and dots. Each run is weighted by the letter that ends it: y by
    /// 31536000, d by 86400, h by 3600, m by 60 and s by 1. Any other letter only ends the run. For example, "1h2m3.5s" gives
    /// 3600 + 120 + 3.5 = 3723.5. Empty input returns 0.
    /// </summary>
    private static long ParseGoDurationSeconds(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;
        var s = value.Trim();
        double total = 0;
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsDigit(c) || c == '.') continue;
            // The i > start check skips a letter with no number before it.
            if (i > start && double.TryParse(s[start..i], out var amount))
            {
                switch (c)
                {
                    case 'y': total += amount * 365 * 86400; break;
                    case 'd': total += amount * 86400; break;
                    case 'h': total += amount * 3600; break;
                    case 'm': total += amount * 60; break;
                    case 's': total += amount; break;
                }
            }
            start = i + 1;
        }
        // Math.Round rounds halves to even, so 3723.5 becomes 3724 and 0.5 becomes 0.
        return (long)Math.Round(total);
    }

    /// <summary>
    /// Checks run in order, so the first match wins. A consumer with nothing delivered and nothing
    /// pending is Idle whatever its idle time. Otherwise 1800 or more idle seconds is Stale, even
    /// with 0 pending. For example, pending 3, idle 400 and delivered 50 gives Lagging, while
    /// pending 3 and idle 60 gives Healthy.
    /// </summary>
    private static NatsConsumerHealth ClassifyConsumer(long pending, long idleSeconds, long delivered)
    {
        if (delivered == 0 && pending == 0)
            return NatsConsumerHealth.Idle;
        if (idleSeconds >= StaleIdleSeconds)
            return NatsConsumerHealth.Stale;
        if (pending >= LaggingPendingThreshold || idleSeconds >= LaggingIdleSeconds)
            return NatsConsumerHealth.Lagging;
        return NatsConsumerHealth.Healthy;
    }

    /// <summary>
    /// Holds only the fields this service reads; other /varz properties are ignored during
    /// deserialization.
    /// </summary>
    private sealed record VarzDto
    {
        public string? ServerId { get; init; }
        public string? Version { get; init; }
        public string? Uptime { get; init; }
        public int Connections { get; init; }
        public long TotalConnections { get; init; }
        public long InMsgs { get; init; }
        public long OutMsgs { get; init; }
        public long InBytes { get; init; }
        public long OutBytes { get; init; }
        public int SlowConsumers { get; init; }
        /// <summary>
        /// The explicit name overrides the naming policy, which would otherwise look for
        /// "jet_stream".
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("jetstream")]
        public VarzJetStreamDto? JetStream { get; init; }
    }

    /// <summary>
    /// Has no members because only the object's presence is tested.
    /// </summary>
    private sealed record VarzJetStreamDto;

    private sealed record ConnzDto
    {
        public List<ConnzConnDto>? Connections { get; init; }
    }

    private sealed record ConnzConnDto
    {
        public string? Name { get; init; }
        public string? Ip { get; init; }
        public int Port { get; init; }
        public int Subscriptions { get; init; }
        public long PendingBytes { get; init; }
        public long InMsgs { get; init; }
        public long OutMsgs { get; init; }
        public long InBytes { get; init; }
        public long OutBytes { get; init; }
        public string? Idle { get; init; }
        public string? Uptime { get; init; }
    }

    private sealed record JszDto
    {
        public List<JszAccountDto>? AccountDetails { get; init; }
        /// <summary>
        /// A null AccountDetails or StreamDetail contributes nothing, so a response without
        /// accounts yields no streams rather than an exception.
        /// </summary>
        public IEnumerable<JszStreamDto> AllStreams =>
            AccountDetails?.SelectMany(a => a.StreamDetail ?? []) ?? [];
    }

    private sealed record JszAccountDto
    {
        public string? Name { get; init; }
        public List<JszStreamDto>? StreamDetail { get; init; }
    }

    private sealed record JszStreamDto
    {
        public string? Name { get; init; }
        public JszStreamConfigDto? Config { get; init; }
        public JszStreamStateDto? State { get; init; }
        public List<JszConsumerDto>? ConsumerDetail { get; init; }
    }

    private sealed record JszStreamConfigDto
    {
        public List<string>? Subjects { get; init; }
    }

    private sealed record JszStreamStateDto
    {
        public long Messages { get; init; }
        public long Bytes { get; init; }
        public int ConsumerCount { get; init; }
    }

    private sealed record JszConsumerDto
    {
        public string? Name { get; init; }
        public long NumPending { get; init; }
        public long Idle { get; init; }
        public JszSeqDto? AckFloor { get; init; }
        public JszSeqDto? Delivered { get; init; }
    }

    private sealed record JszSeqDto
    {
        /// <summary>
        /// Stream sequence number used for the ack floor and the delivered position. It reads as 0
        /// when the parent object is missing, and a delivered value of 0 feeds the Idle grading.
        /// </summary>
        public long StreamSeq { get; init; }
    }
}
