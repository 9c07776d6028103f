/*
 * Worker availability: the status registry's transitions, the pause gate a worker loop waits on,
 * and the health-check worker as the program hosts it.
 */
using MelneVex.Platform.Infrastructure.BackgroundServices;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Platform.Infrastructure.Tests;

/// <summary>
/// Each test builds its own registry, signal or worker, so no status or pause state carries from
/// one test to the next.
/// </summary>
public class WorkerTests
{
    [Fact]
    public void Registry_TracksReportsRunsAndPauses()
    {
        var registry = new WorkerStatusRegistry();
        var changes = 0;
        // Counts Changed events so the test can tell a real transition from a repeated report.
        registry.Changed += _ => changes++;

        registry.Report("Poller", WorkerState.Running, "polling");
        // The second report repeats the same state and message and is expected not to raise
        // Changed, so the count stays at 1 rather than 2.
        registry.Report("Poller", WorkerState.Running, "polling");
        Assert.Equal(1, changes);

        // A run that carries an error text is expected to move the worker to Degraded and to raise
        // both counters: after one failed run, RunCount and ErrorCount are each 1.
        registry.RecordRun("Poller", "timeout");
        var failed = registry.Snapshot().Single();
        Assert.Equal((WorkerState.Degraded, "timeout", 1L, 1L), (failed.State, failed.LastError, failed.RunCount, failed.ErrorCount));
        // A later run without an error is expected to bring the state back to Running.
        registry.RecordRun("Poller");
        Assert.Equal(WorkerState.Running, registry.Snapshot().Single().State);

        // Pausing takes a registered control signal. Without one, SetPaused returns false, both
        // for a known worker and for a name the registry has never seen.
        Assert.False(registry.SetPaused("Poller", true, "admin"));
        Assert.False(registry.SetPaused("Unknown", true, "admin"));
        var signal = new WorkerControlSignal();
        registry.RegisterControl("Poller", signal);
        Assert.True(registry.SetPaused("Poller", true, "admin"));
        Assert.True(signal.IsPaused);
        // A failing run while the worker is paused is expected to leave the state at Paused rather
        // than Degraded. The snapshot also keeps the action and who issued it.
        registry.RecordRun("Poller", "still failing");
        var paused = registry.Snapshot().Single();
        Assert.Equal((WorkerState.Paused, "pause", "admin", true), (paused.State, paused.LastControlAction, paused.LastControlBy, paused.IsControllable));

        registry.Report("Another", WorkerState.Starting);
        // The snapshot is expected to be ordered by name, so "Another" comes first although it was
        // reported after "Poller".
        Assert.Equal(new[] { "Another", "Poller" }, registry.Snapshot().Select(s => s.Name));
    }

    [Fact]
    public async Task ControlSignal_ParksTheLoopUntilResumedOrCancelled()
    {
        var signal = new WorkerControlSignal();
        // An unpaused signal is expected to let the wait finish at once; if it did not, this await
        // would hang the test.
        await signal.WaitWhilePausedAsync(CancellationToken.None);

        signal.Pause();
        var parked = signal.WaitWhilePausedAsync(CancellationToken.None);
        // The delay gives a wait that finishes wrongly time to do so, which makes the IsCompleted
        // check meaningful.
        await Task.Delay(50);
        Assert.False(parked.IsCompleted);
        signal.Resume();
        // The five-second bound turns a resume that never releases the waiter into a failure
        // instead of a hang.
        await parked.WaitAsync(TimeSpan.FromSeconds(5));

        signal.Pause();
        // The signal stays paused and the token cancels after 50 ms, so cancellation is the only
        // way out of the wait.
        using var cts = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signal.WaitWhilePausedAsync(cts.Token));
    }

    [Fact]
    public async Task HealthCheckWorker_RecordsARoundAndIsListedFromTheStart()
    {
        await using var host = await PlatformTestHost.CreateSqliteAsync();
        var services = new ServiceCollection();
        services.AddHostedService<HealthCheckWorker>();
        services.AddWorkerStatusMonitoring();
        var registry = services.BuildServiceProvider().GetRequiredService<IWorkerStatusRegistry>();
        // Registering the hosted service together with AddWorkerStatusMonitoring is expected to
        // list the worker as Unknown before any worker instance exists.
        Assert.Equal(WorkerState.Unknown, registry.Snapshot().Single(s => s.Name == nameof(HealthCheckWorker)).State);

        var worker = new HealthCheckWorker(host.Services, registry, NullLogger<HealthCheckWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // Polls for up to 20 seconds and stops as soon as the first completed round lifts
            // RunCount above 0.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (registry.Snapshot().Single(s => s.Name == nameof(HealthCheckWorker)).RunCount == 0 && DateTime.UtcNow < deadline)
                await Task.Delay(100);
        }
        finally
        {
            // Stopping in finally keeps the worker loop from outliving the test when the polling
            // times out.
            await worker.StopAsync(CancellationToken.None);
        }

        using var scope = host.Services.CreateScope();
        var records = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>().HealthCheckRecords.ToList();
        // One round is expected to write one record for each of exactly these two services.
        Assert.Equal(new[] { "melnevex-sso", "melnevex-web" }, records.Select(r => r.ServiceName).OrderBy(n => n));
        // Health and error text must agree: a healthy record has no error message and an unhealthy
        // one has one.
        Assert.All(records, r => Assert.Equal(r.IsHealthy, r.ErrorMessage is null));
    }

    [Fact]
    public async Task HealthCheckWorker_DisabledByConfigReportsDisabled()
    {
        await using var host = await PlatformTestHost.CreateSqliteAsync(new Dictionary<string, string?>
        {
            ["Workers:HealthCheckWorker:Enabled"] = "FALSE"
        });
        var registry = new WorkerStatusRegistry();
        var worker = new HealthCheckWorker(host.Services, registry, NullLogger<HealthCheckWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        // ExecuteTask is null until execution has begun, so the completed-task fallback keeps the
        // wait valid. The five-second bound fails the test if a disabled loop keeps running.
        await (worker.ExecuteTask ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(WorkerState.Disabled, registry.Snapshot().Single().State);
        using var scope = host.Services.CreateScope();
        // A disabled worker is expected to write no health records at all.
        Assert.Empty(scope.ServiceProvider.GetRequiredService<MelneVexDbContext>().HealthCheckRecords);
    }
}
