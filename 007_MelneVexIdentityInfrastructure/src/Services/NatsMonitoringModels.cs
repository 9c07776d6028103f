/*
 * Immutable records carry a snapshot of broker state to the dashboard: server-wide status,
 * per-client connection statistics, and persistent streams with their consumers. The status and
 * stream-list results each pair a Reachable flag with an optional ErrorMessage, so a failed query
 * can be reported as data.
 */
namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>Represents NATS server status.</summary>
public sealed record NatsServerStatus
{
    /// <summary>
    /// Reachable and ErrorMessage together tell a failed query apart from a reachable server that
    /// reports zero traffic.
    /// </summary>
    public bool Reachable { get; init; }
    public string? ErrorMessage { get; init; }
    public string ServerId { get; init; }
    public string Version { get; init; }
    /// <summary>
    /// Uptime is kept as text, unlike the per-connection UptimeSeconds, so it has to be parsed
    /// before it can be compared as a number.
    /// </summary>
    public string Uptime { get; init; }
    public int Connections { get; init; }
    public long TotalConnections { get; init; }
    public long InMsgs { get; init; }
    public long OutMsgs { get; init; }
    public long InBytes { get; init; }
    public long OutBytes { get; init; }
    public int SlowConsumers { get; init; }
    public bool JetStreamEnabled { get; init; }
}

/// <summary>Represents a NATS connection (client).</summary>
public sealed record NatsConnectionInfo
{
    public string Name { get; init; } = string.Empty;
    public string RemoteAddress { get; init; } = string.Empty;
    public int Subscriptions { get; init; }
    public long PendingBytes { get; init; }
    public long InMsgs { get; init; }
    public long OutMsgs { get; init; }
    public long InBytes { get; init; }
    public long OutBytes { get; init; }
    public long IdleSeconds { get; init; }
    public long UptimeSeconds { get; init; }
    public NatsConnectionType Type { get; init; }
}

/// <summary>Represents a JetStream stream.</summary>
public sealed record NatsStreamInfo
{
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<string> Subjects { get; init; } = [];
    public long Messages { get; init; }
    public long Bytes { get; init; }
    /// <summary>
    /// ConsumerCount is a separate value from Consumers, and nothing here keeps the two in step.
    /// </summary>
    public int ConsumerCount { get; init; }
    public IReadOnlyList<NatsConsumerInfo> Consumers { get; init; } = [];
    public bool IsPlatformStream { get; init; }
}

/// <summary>Represents a stream list result.</summary>
public sealed record NatsStreamsResult
{
    public bool Reachable { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an unreachable result still enumerates as zero streams.
    /// </summary>
    public IReadOnlyList<NatsStreamInfo> Streams { get; init; } = [];
}
