/*
 * Answers whether the NATS server is up, from its monitoring endpoint (NATS:MonitorUrl), reusing
 * one answer for fifteen seconds so status badges can ask often. An unreachable server is an
 * answer too (Reachable false with the error), never an exception.
 */
using MelneVex.Identity.Infrastructure.Services;

namespace BradeTro.Web.Services.Observability;

/// <summary>
/// Cached NATS server status (singleton).
/// </summary>
public sealed class NatsStatusService
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(15);

    private readonly NatsMonitoringService _monitoring;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private NatsServerStatus? _latest;
    private DateTime _latestAtUtc = DateTime.MinValue;

    public NatsStatusService(NatsMonitoringService monitoring)
    {
        _monitoring = monitoring;
    }

    /// <summary>Whether the last answer said reachable; null before the first question.</summary>
    public bool? IsReachable => _latest?.Reachable;

    public async Task<NatsServerStatus> GetStatusAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (_latest is null || DateTime.UtcNow - _latestAtUtc > MaxAge)
            {
                _latest = await _monitoring.GetServerStatusAsync(ct);
                _latestAtUtc = DateTime.UtcNow;
            }
            return _latest;
        }
        finally
        {
            _lock.Release();
        }
    }
}
