/*
 * Serves the host's current resource figures (CPU, memory, disks, network) to any caller without
 * probing the host on every call: a reading is taken through the scoped health service and reused
 * for five seconds. Concurrent callers during a refresh wait for the same reading.
 */
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;

namespace BradeTro.Web.Services.Observability;

/// <summary>
/// Short-lived cache over <see cref="IHealthService.GetSystemMetricsAsync"/> (singleton).
/// </summary>
public sealed class SystemMonitorMetricsService
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private SystemMetrics? _latest;
    private DateTime _latestAtUtc = DateTime.MinValue;

    public SystemMonitorMetricsService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>The current reading, at most five seconds old.</summary>
    public async Task<SystemMetrics> GetMetricsAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (_latest is null || DateTime.UtcNow - _latestAtUtc > MaxAge)
            {
                using var scope = _scopeFactory.CreateScope();
                _latest = await scope.ServiceProvider.GetRequiredService<IHealthService>().GetSystemMetricsAsync();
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
