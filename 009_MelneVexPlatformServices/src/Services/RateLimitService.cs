/*
 * Counts requests per client address in one-minute fixed windows, with a separate counter and a
 * stricter limit for login and token paths. CheckRateLimit bumps or resets the caller's entry
 * inside AddOrUpdate, then snapshots it under the same lock. When the count is over the limit, it
 * builds a RateLimitResult with a retry delay. A timer started in the constructor drops entries
 * whose window has passed. Two static helpers tell whether a Host value names the admin or sso
 * surface of a given domain.
 */
using System.Collections.Concurrent;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Per-IP fixed-window rate limiting. The counters live in a
/// ConcurrentDictionary shared across request threads and are swept every
/// 2 minutes; an entry's update is locked so two simultaneous requests can't
/// both read the same count and race past the limit.
/// </summary>
public class RateLimitService
{
    private static readonly TimeSpan WindowDuration = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(2);
    private const int ApiLimitPerMinute = 60;
    private const int AuthLimitPerMinute = 5;

    /// <summary>
    /// Entries are keyed by address plus endpoint class, and an entry's fields are changed only
    /// while holding a lock on that entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, RateLimitEntry> _entries = new();
    private readonly Timer _cleanupTimer;

    public RateLimitService()
    {
        _cleanupTimer = new Timer(
            CleanupExpiredEntries,
            null,
            CleanupInterval,
            CleanupInterval);
    }

    public RateLimitResult CheckRateLimit(string ipAddress, string path)
    {
        var isAuthEndpoint = IsAuthEndpoint(path);
        var limit = isAuthEndpoint ? AuthLimitPerMinute : ApiLimitPerMinute;
        var key = $"{ipAddress}:{isAuthEndpoint}";
        var now = DateTime.UtcNow;

        var entry = _entries.AddOrUpdate(
            key,
            _ => new RateLimitEntry { Count = 1, WindowStart = now },
            (_, existing) =>
            {
                lock (existing)
                {
                    // A window starts at the first request and resets on the first request that
                    // arrives 60 seconds or more later. The count increments before the limit
                    // check, so denied requests also count.
                    if (now - existing.WindowStart >= WindowDuration)
                    {
                        existing.Count = 1;
                        existing.WindowStart = now;
                    }
                    else
                    {
                        existing.Count++;
                    }
                    return existing;
                }
            });

        int count;
        DateTime windowStart;
        // The snapshot is taken under the lock so that count and window start match each other
        // even while other threads update the entry.
        lock (entry)
        {
            count = entry.Count;
            windowStart = entry.WindowStart;
        }

        // With the auth limit of 5, the sixth request in a window gives count 6 and is denied.
        if (count > limit)
        {
            // This is the remaining window time truncated to whole seconds: 20.4 s into the window
            // gives 39.6, reported as 39. The floor of 1 covers a window that has just run out.
            var retryAfterSeconds = (int)(WindowDuration - (now - windowStart)).TotalSeconds;
            if (retryAfterSeconds < 1) retryAfterSeconds = 1;
            return new RateLimitResult
            {
                IsAllowed = false,
                Limit = limit,
                Count = count,
                RetryAfterSeconds = retryAfterSeconds
            };
        }

        return new RateLimitResult
        {
            IsAllowed = true,
            Limit = limit,
            Count = count,
            RetryAfterSeconds = 0
        };
    }

    private static bool IsAuthEndpoint(string path)
    {
        // The match is a case-insensitive prefix check, so "/API/Token/refresh" and
        // "/api/login-help" both count as auth paths.
        var lower = path.ToLowerInvariant();
        return lower.StartsWith("/api/auth/") ||
               lower.StartsWith("/api/login") ||
               lower.StartsWith("/api/token");
    }

    public static bool IsPlatformSurface(string host, string defaultDomain)
    {
        if (string.IsNullOrEmpty(host)) return false;

        var hostname = host;
        var colonIndex = host.IndexOf(':');
        // A colon at index 0 is not treated as a port separator. Otherwise
        // "admin.example.lan:8443" is cut to "admin.example.lan" before it is compared against
        // defaultDomain "example.lan".
        if (colonIndex > 0)
        {
            hostname = host.Substring(0, colonIndex);
        }

        return string.Equals(hostname, $"admin.{defaultDomain}", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(hostname, $"sso.{defaultDomain}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same host parsing as IsPlatformSurface but names the match: "admin", "sso", or null
    /// for anything else.
    /// </summary>
    public static string? GetPlatformSurface(string host, string defaultDomain)
    {
        if (string.IsNullOrEmpty(host)) return null;

        var hostname = host;
        var colonIndex = host.IndexOf(':');
        if (colonIndex > 0)
        {
            hostname = host.Substring(0, colonIndex);
        }

        if (string.Equals(hostname, $"admin.{defaultDomain}", StringComparison.OrdinalIgnoreCase))
            return "admin";
        if (string.Equals(hostname, $"sso.{defaultDomain}", StringComparison.OrdinalIgnoreCase))
            return "sso";

        return null;
    }

    private void CleanupExpiredEntries(object? state)
    {
        var now = DateTime.UtcNow;
        var expired = new List<string>();

        // Enumerating the ConcurrentDictionary while requests add or update entries does not
        // throw, and each entry is checked under its own lock.
        foreach (var kvp in _entries)
        {
            lock (kvp.Value)
            {
                // Only entries idle for more than a full window are removed. Dropping them loses
                // nothing, since the next request for that key would reset the count anyway.
                if (now - kvp.Value.WindowStart > WindowDuration)
                {
                    expired.Add(kvp.Key);
                }
            }
        }

        foreach (var key in expired)
        {
            _entries.TryRemove(key, out _);
        }
    }
}

/// <summary>
/// The mutable fields are shared across request threads, and after creation they are changed only
/// under a lock on the entry instance itself.
/// </summary>
internal class RateLimitEntry
{
    public int Count;
    public DateTime WindowStart;
}

/// <summary>
/// IsAllowed is false only when Count exceeds Limit. RetryAfterSeconds is 0 on allowed results and
/// at least 1 on denied ones.
/// </summary>
public class RateLimitResult
{
    public bool IsAllowed { get; init; }
    public int Limit { get; init; }
    public int Count { get; init; }
    public int RetryAfterSeconds { get; init; }
}
