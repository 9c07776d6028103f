/*
 * Holds the plain data records that describe a Redis server's health, per-database key counts,
 * paged key listings and a single key's full contents, with no behaviour of their own. Every
 * property is init-only, so a record is filled once when it is created. String properties default
 * to empty text and collections to empty instances, so an unset field is never null.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Point-in-time snapshot of the backing Redis instance's health.
/// </summary>
public record RedisServerInfo
{
    public string Version { get; init; } = "";
    public string Role { get; init; } = "";
    public int ConnectedClients { get; init; }
    public long UsedMemoryBytes { get; init; }
    public long UsedMemoryPeakBytes { get; init; }
    /// <summary>
    /// Held apart from UsedMemoryBytes, and nothing in the record keeps the two in step.
    /// </summary>
    public string UsedMemoryFormatted { get; init; } = "";
    public long TotalKeys { get; init; }
    public int UptimeSeconds { get; init; }
    public string UptimeFormatted { get; init; } = "";

    /// <summary>Cache hit ratio, 0.0-1.0.</summary>
    public double HitRatio { get; init; }

    /// <summary>Total commands processed since server start.</summary>
    public long TotalCommandsProcessed { get; init; }
}

/// <summary>Key count for one logical database on the Redis instance.</summary>
public record RedisDatabaseStats
{
    public int Database { get; init; }
    public long KeyCount { get; init; }

    /// <summary>Count of keys carrying a TTL.</summary>
    public long KeysWithTtl { get; init; }
}

/// <summary>One cursor-paginated batch of keys.</summary>
public record RedisKeyPage
{
    /// <summary>
    /// Cursor and Finished are set independently, and neither is derived from the other here.
    /// </summary>
    public int Cursor { get; init; }
    public bool Finished { get; init; }
    /// <summary>
    /// A page with no keys carries an empty list rather than null.
    /// </summary>
    public List<RedisKeyInfo> Keys { get; init; } = new();
}

/// <summary>One key's summary row for the key browser listing.</summary>
public record RedisKeyInfo
{
    public string Key { get; init; } = "";

    /// <summary>Redis type name of the key.</summary>
    public string Type { get; init; } = "";

    /// <summary>
    /// Nullable, so "no TTL" can be told apart from a TimeSpan.Zero value.
    /// </summary>
    public TimeSpan? Ttl { get; init; }
    public long SizeBytes { get; init; }
}

/// <summary>Full read-only detail for a single key, enumerated per its Redis type.</summary>
public record RedisKeyDetails
{
    /// <summary>
    /// Record equality compares the collection properties below by reference, so two details with
    /// equal contents in separate list instances are unequal.
    /// </summary>
    public string Key { get; init; } = "";
    public string Type { get; init; } = "";
    public TimeSpan? Ttl { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>Value for a <c>string</c> key; empty for other types.</summary>
    public string Value { get; init; } = "";

    /// <summary>Elements for a <c>list</c> key; empty for other types.</summary>
    public List<string> ListValues { get; init; } = new();

    /// <summary>Field/value pairs for a <c>hash</c> key; empty for other types.</summary>
    public Dictionary<string, string> HashValues { get; init; } = new();

    /// <summary>Members for a <c>set</c> key; empty for other types.</summary>
    public List<string> SetValues { get; init; } = new();

    /// <summary>Member/score pairs for a <c>zset</c> key; empty for other types.</summary>
    public List<SortedSetEntryDto> SortedSetValues { get; init; } = new();
}

/// <summary>One member/score pair from a sorted set.</summary>
public record SortedSetEntryDto
{
    public string Member { get; init; } = "";
    public double Score { get; init; }
}
