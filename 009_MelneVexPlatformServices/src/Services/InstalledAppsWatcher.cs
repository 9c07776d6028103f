/*
 * Polls the app instance repository on a fixed timer, collects the non-empty container ids of all
 * rows into a case-insensitive set, and compares it with the set from the previous pass. The first
 * pass only records a baseline, and later passes raise the Changed event when the sets differ.
 * ObserveOnceAsync is public and can also be called directly, so the baseline is guarded by a
 * lock.
 */
using MelneVex.Platform.Services.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Detects when the running installed-app container set changes, for example after an
/// update installs a new version or an app is uninstalled. The watcher polls
/// <c>IAppInstanceRepository</c> every <see cref="Interval"/>. It raises
/// <see cref="Changed"/> when the set of container ids differs from the last observation.
/// </summary>
public sealed class InstalledAppsWatcher : BackgroundService
{
    /// <summary>
    /// With the 3-second start delay, the first sample comes at about 3s and each later one 5s
    /// after the previous pass ends, so slow passes stretch the period.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    // First-tick baseline: don't fire on the initial sample. Set to true after the first
    // call so subsequent ticks can diff against it.
    private bool _initialized;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InstalledAppsWatcher> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Ids that differ only in case count as one, so "Abc" replaced by "abc" never triggers a
    /// change.
    /// </summary>
    private HashSet<string> _lastContainerIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised whenever the set of installed-app container ids differs from the last poll.</summary>
    public event Action? Changed;

    public InstalledAppsWatcher(IServiceScopeFactory scopeFactory, ILogger<InstalledAppsWatcher> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Short delay so startup work can settle before we start sampling.
        try { await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any failure other than cancellation is only logged at debug level, and the loop
            // keeps polling on the next tick.
            try { await ObserveOnceAsync(stoppingToken); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[InstalledAppsWatcher] observation pass failed: {Message}", ex.Message);
            }

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Sample once and raise <see cref="Changed"/> when the set differs.</summary>
    public async Task ObserveOnceAsync(CancellationToken ct = default)
    {
        // A fresh scope per pass resolves the repository, and the scope is disposed when the pass
        // ends.
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAppInstanceRepository>();

        var rows = await repo.ListAllForAdminAsync(ct);
        var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            if (!string.IsNullOrEmpty(r.ContainerId))
                current.Add(r.ContainerId);
        }

        bool shouldFire;
        lock (_gate)
        {
            if (!_initialized)
            {
                _lastContainerIds = current;
                _initialized = true;
                shouldFire = false;
            }
            else
            {
                // Only membership counts: last {a,b} and current {b,a} do not fire, but {a,c}
                // does.
                shouldFire = !current.SetEquals(_lastContainerIds);
                _lastContainerIds = current;
            }
        }

        // Subscribers run after the lock is released, so a slow handler does not hold up another
        // pass's comparison.
        if (shouldFire)
        {
            _logger.LogInformation(
                "[InstalledAppsWatcher] installed-app container set changed ({Count} now); notifying subscribers",
                current.Count);
            RaiseChanged();
        }
    }

    private void RaiseChanged()
    {
        // Handler exceptions are swallowed, so the pass still finishes normally.
        try { Changed?.Invoke(); }
        catch { /* subscribers must not break our loop */ }
    }
}
