/*
 * Counts OIDC authorize requests per client over a sliding five-minute window, and how many of
 * them carried a PKCE code challenge, for the admin metrics endpoint. Counts live in memory only.
 */
using System.Collections.Concurrent;

namespace BradeTro.Web.Services.Identity;

/// <summary>Authorize requests of one client within the window.</summary>
public sealed record OidcAuthorizeClientSummary(
    string ClientId, int Attempts, int WithPkce, int WithoutPkce, DateTime LastAttemptUtc);

/// <summary>
/// Thread-safe per-client authorize request counter (singleton).
/// </summary>
public class OidcAuthorizeMetrics
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, ConcurrentQueue<(DateTime AtUtc, bool Pkce)>> _attempts = new(StringComparer.Ordinal);
    private readonly TimeProvider _clock;

    public OidcAuthorizeMetrics() : this(TimeProvider.System) { }

    public OidcAuthorizeMetrics(TimeProvider clock)
    {
        _clock = clock;
    }

    public void RecordAttempt(string clientId, string? codeChallenge)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        var queue = _attempts.GetOrAdd(clientId, _ => new ConcurrentQueue<(DateTime, bool)>());
        queue.Enqueue((now, !string.IsNullOrEmpty(codeChallenge)));
        Prune(queue, now);
    }

    /// <summary>One summary per client with attempts in the window, most attempts first.</summary>
    public IReadOnlyList<OidcAuthorizeClientSummary> GetClientSummaries()
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        var result = new List<OidcAuthorizeClientSummary>();
        foreach (var (clientId, queue) in _attempts)
        {
            Prune(queue, now);
            var items = queue.ToArray();
            if (items.Length == 0) continue;
            var pkce = items.Count(i => i.Pkce);
            result.Add(new OidcAuthorizeClientSummary(clientId, items.Length, pkce, items.Length - pkce, items.Max(i => i.AtUtc)));
        }
        return result.OrderByDescending(s => s.Attempts).ThenBy(s => s.ClientId, StringComparer.Ordinal).ToList();
    }

    private static void Prune(ConcurrentQueue<(DateTime AtUtc, bool Pkce)> queue, DateTime now)
    {
        while (queue.TryPeek(out var head) && now - head.AtUtc > Window)
            queue.TryDequeue(out _);
    }
}
