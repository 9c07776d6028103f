/*
 * Runs once at host startup, asking the Redis service to align the server's requirepass with the
 * platform password and logging one outcome. StartAsync retries only while the result is Skipped;
 * Set, AlreadyMatched, Failed or any exception end it at once. It never throws, so a Redis problem
 * does not abort startup. By default the host awaits StartAsync before finishing startup, so
 * retries delay it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Pushes the canonical platform Redis password into Redis's runtime
/// <c>requirepass</c> on every control-plane startup, retrying for a short
/// window in case Redis boots after the cp.
/// </summary>
public class RedisRequirepassReconciler : IHostedService
{
    private readonly IRedisService _redis;
    private readonly ILogger<RedisRequirepassReconciler> _logger;

    // Retry a handful of times over ~60s in case Redis is slow to come up.
    // Not BackgroundService — startup-time only, no long-lived loop.
    private const int MaxAttempts = 12;
    /// <summary>
    /// Twelve attempts with a five-second wait between each pair give eleven waits, so at most 55
    /// seconds of delay before giving up.
    /// </summary>
    private const int RetryDelaySeconds = 5;

    public RedisRequirepassReconciler(IRedisService redis, ILogger<RedisRequirepassReconciler> logger)
    {
        _redis = redis;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                // If this call throws, including on cancellation, control goes to the catch below
                // and no retry follows.
                var result = await _redis.ReconcileRequirepassAsync(cancellationToken);
                switch (result.Action)
                {
                    case RedisRequirepassReconcileAction.Set:
                        _logger.LogInformation("[RedisRequirepassReconciler] Pushed canonical password to Redis requirepass (was not configured)");
                        return;

                    case RedisRequirepassReconcileAction.AlreadyMatched:
                        _logger.LogInformation("[RedisRequirepassReconciler] Redis requirepass already matches canonical file — no-op");
                        return;

                    case RedisRequirepassReconcileAction.Skipped:
                        // Redis unreachable — may boot later. Retry.
                        if (attempt < MaxAttempts)
                        {
                            _logger.LogWarning(
                                "[RedisRequirepassReconciler] Redis not reachable (attempt {Attempt}/{Max}) — retrying in {Delay}s: {Reason}",
                                attempt, MaxAttempts, RetryDelaySeconds, result.Error ?? "no reason");
                            try
                            {
                                await Task.Delay(TimeSpan.FromSeconds(RetryDelaySeconds), cancellationToken);
                            }
                            catch (OperationCanceledException)
                            {
                                // Host shutdown during the wait ends the reconcile quietly,
                                // without an error log.
                                return;
                            }
                            continue;
                        }
                        _logger.LogWarning(
                            "[RedisRequirepassReconciler] Redis never became reachable in {Attempt} attempts — per-app ACL provisioning has its own safety net",
                            attempt);
                        return;

                    case RedisRequirepassReconcileAction.Failed:
                        _logger.LogError("[RedisRequirepassReconciler] Failed: {Error}", result.Error ?? "unknown error");
                        return;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so host startup continues; it is not
                // retried even if attempts remain.
                _logger.LogError(ex, "[RedisRequirepassReconciler] Unexpected exception during startup reconcile");
                return;
            }
        }
    }

    /// <summary>
    /// There is nothing to stop, since no work outlives StartAsync.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
