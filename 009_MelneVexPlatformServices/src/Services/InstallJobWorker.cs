/*
 * Runs queued app installs and image build-and-deploy jobs in a hosted background loop, one job at
 * a time. Each pass holds the gate, opens a fresh DI scope and claims an install job first, trying
 * a DEPLOY_IMAGE_BUILD job only when no install is waiting. An install reads its payload, looks up
 * the package and runs the orchestrator under a 15-minute deadline while streaming output lines to
 * the job row. It then records a terminal state and queues an outbox notification. A deploy job
 * runs under a 25-minute deadline, and this worker writes its terminal state only when it throws.
 */
using System.Text.Json;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

// Executes a queued app install and marks the durable job row terminal.

// Submit-and-poll: the slow install runs HERE instead of in the request.
// The job row is durable and this worker picks it up.

public sealed class InstallJobWorker : BackgroundService
{
    /// <summary>
    /// The wait after every pass, whether or not a job was found, so an idle queue is polled at
    /// most once every two seconds.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Both limits cover a single orchestrator call and are applied through a linked token, so host
    /// shutdown can still cancel sooner.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan DeployTimeout = TimeSpan.FromMinutes(25);

    /// <summary>
    /// The hosted service lives for the whole host, so scoped services such as the job service and
    /// the DbContext are resolved from a new scope on each pass.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InstallJobWorker> _logger;

    // One install at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public InstallJobWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<InstallJobWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the rest of the host a beat to come up before polling.
        try { await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Cancellation from shutdown leaves the loop through the OperationCanceledException
        // catches below rather than through this condition alone.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The release happens in finally, so a pass that throws cannot leave the gate held
                // and block every later pass.
                await _gate.WaitAsync(stoppingToken);
                try { await ProcessNextAsync(stoppingToken); }
                finally { _gate.Release(); }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // A failed pass is only logged and the loop carries on. Per-job failures are
                // mostly caught inside ProcessNextAsync, so this mainly sees failures in claiming
                // or scope setup.
                _logger.LogWarning(ex, "[InstallJob.Worker] poll pass failed: {Message}", ex.Message);
            }

            // The delay also runs after a job finishes, so queued jobs start at least two seconds
            // apart.
            try { await Task.Delay(PollInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ProcessNextAsync(CancellationToken ct)
    {
        // Fresh scope per job.
        using var scope = _scopeFactory.CreateScope();
        var jobs = scope.ServiceProvider.GetRequiredService<InstallJobService>();

        // Build & deploy jobs (DEPLOY_IMAGE_BUILD) live in the same
        // durable queue but have their own payload shape and orchestrator.
        var job = await jobs.ClaimNextAsync(ct)
            ?? await jobs.ClaimNextCommandAsync("DEPLOY_IMAGE_BUILD", ct);
        // Null means neither claim found work, so the pass ends without touching any row.
        if (job is null) return;

        // Routing checks the claimed row's command type, not which claim query returned it.
        if (job.CommandType == "DEPLOY_IMAGE_BUILD")
        {
            await ProcessDeployJobAsync(scope, jobs, job, ct);
            return;
        }

        var payload = JsonSerializer.Deserialize<InstallJobPayload>(job.PayloadJson);
        if (payload is null)
        {
            // No notification is queued here because the notification text is built from the
            // payload.
            await jobs.SetTerminalAsync(job.Id, "Failed", "Invalid install job payload.", ct);
            return;
        }

        _logger.LogInformation(
            "[InstallJob.Worker] running job {JobId}: install {AppId} subdomain={Subdomain}",
            job.Id, payload.AppId, payload.Subdomain);

        try
        {
            var packageStore = scope.ServiceProvider.GetRequiredService<AppStore.AppPackageStore>();
            // The package is looked up in the local store by app id and version. A miss fails the
            // job without a notification.
            var package = packageStore.GetForInstall(payload.AppId, payload.Version);
            if (package is null)
            {
                await jobs.SetTerminalAsync(job.Id, "Failed",
                    $"Package '{payload.AppId}' not found in the local store.", ct);
                return;
            }

            var orchestrator = scope.ServiceProvider.GetRequiredService<IInstallAppOrchestrator>();
            var request = new InstallRequest(
                package,
                payload.ImageRef,
                payload.Subdomain,
                payload.BaseDomain,
                payload.InstanceId,
                payload.Reinstall,
                payload.FieldValues,
                payload.KeepOnFailure,
                payload.KeepData);

            // The linked token fires on host shutdown or after 15 minutes, whichever comes first.
            // The catch below uses ct to tell the two apart.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(InstallTimeout);

            // Each output line starts an append that is never awaited, so streaming does not slow
            // the orchestrator. CancellationToken.None keeps those writes from being cancelled by
            // the deadline.
            var result = await orchestrator.InstallAsync(
                request,
                line => { _ = jobs.AppendOutputAsync(job.Id, line, CancellationToken.None); },
                deadline.Token);

            // There are three outcomes: success, failure with resources kept for debugging, and
            // plain failure.
            if (result.Success)
            {
                await jobs.SetTerminalAsync(job.Id, "Completed", null, ct);
                await EnqueueNotificationAsync(scope, job.Id, payload, result.Domain, success: true, message: null, keptForDebug: false, ct);
                _logger.LogInformation("[InstallJob.Worker] job {JobId} completed for {AppId}", job.Id, payload.AppId);
            }
            else if (result.KeepResources)
            {
                // The instance id and primary container name are stored with the failure so that
                // the kept resources can be found and rolled back later.
                await jobs.SetFailedKeepAsync(
                    job.Id,
                    result.Error ?? "Install failed.",
                    result.InstanceId,
                    result.PrimaryContainerName,
                    ct);
                await EnqueueNotificationAsync(scope, job.Id, payload, result.Domain, success: false,
                    result.Error, keptForDebug: true, ct);
                _logger.LogWarning(
                    "[InstallJob.Worker] job {JobId} failed for {AppId} and resources were KEPT for debugging (NeedsCleanup; operator must roll back)",
                    job.Id, payload.AppId);
            }
            else
            {
                // A null error is stored as the generic text. The notification still gets the raw
                // error and applies its own fallback.
                await jobs.SetTerminalAsync(job.Id, "Failed",
                    result.Error ?? "Install failed.", ct);
                await EnqueueNotificationAsync(scope, job.Id, payload, result.Domain, success: false, result.Error, keptForDebug: false, ct);
                _logger.LogWarning("[InstallJob.Worker] job {JobId} failed for {AppId}: {Error}",
                    job.Id, payload.AppId, result.Error);
            }
        }
        catch (OperationCanceledException)
        {
            // Either the platform is shutting down, or the install genuinely
            // blew through its deadline. Record a terminal state in the first
            // case too - the operator needs to know whether to retry.
            var reason = ct.IsCancellationRequested
                ? "Install was interrupted by a platform restart."
                : "Install timed out.";
            // ct may already be cancelled here, so None lets the failure state and the
            // notification still be written. Example: after 15 minutes with no shutdown, ct is not
            // cancelled and the reason is "Install timed out."
            await jobs.SetTerminalAsync(job.Id, "Failed", reason, CancellationToken.None);
            // No result exists on this path, so the domain is null.
            await EnqueueNotificationAsync(scope, job.Id, payload, null, success: false, message: reason, keptForDebug: false, CancellationToken.None);
            _logger.LogWarning("[InstallJob.Worker] job {JobId} for {AppId} {Detail}", job.Id, payload.AppId, reason);
        }
        catch (Exception ex)
        {
            await jobs.SetTerminalAsync(job.Id, "Failed", ex.Message, CancellationToken.None);
            await EnqueueNotificationAsync(scope, job.Id, payload, null, success: false, message: ex.Message, keptForDebug: false, CancellationToken.None);
            _logger.LogError(ex, "[InstallJob.Worker] job {JobId} threw for {AppId}", job.Id, payload.AppId);
        }
    }

    // Runs a queued DEPLOY_IMAGE_BUILD job. The job row and output stream
    // are shared with installs; only the payload shape and the orchestrator differ.
    private async Task ProcessDeployJobAsync(IServiceScope scope, InstallJobService jobs, DeploymentJob job, CancellationToken ct)
    {
        // The deploy service is resolved from the same scope as the job service passed in.
        var orchestrator = scope.ServiceProvider.GetRequiredService<ImageDeployService>();

        _logger.LogInformation("[InstallJob.Worker] running deploy job {JobId}", job.Id);

        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(DeployTimeout);

            // The returned flag is only logged here. On a normal return this method writes no
            // terminal state.
            var success = await orchestrator.ExecuteAsync(
                job,
                line => { _ = jobs.AppendOutputAsync(job.Id, line, CancellationToken.None); },
                deadline.Token);

            _logger.LogInformation("[InstallJob.Worker] deploy job {JobId} {Outcome}",
                job.Id, success ? "completed" : "failed");
        }
        catch (OperationCanceledException)
        {
            // ct is not checked here, so a shutdown and a timeout both get one combined message.
            await jobs.SetTerminalAsync(job.Id, "Failed", "Deploy was interrupted by a platform restart or timed out.", CancellationToken.None);
        }
        catch (Exception ex)
        {
            await jobs.SetTerminalAsync(job.Id, "Failed", ex.Message, CancellationToken.None);
            _logger.LogError(ex, "[InstallJob.Worker] deploy job {JobId} threw", job.Id);
        }
    }

    /// <summary>
    /// Builds a title and body from the outcome and adds an outbox row for them. Any error is
    /// logged and swallowed, so a notification problem never changes the job state already written.
    /// </summary>
    private async Task EnqueueNotificationAsync(IServiceScope scope, long jobId, InstallJobPayload payload, string? domain, bool success, string? message, bool keptForDebug, CancellationToken ct)
    {
        try
        {
            var title = success ? $"App installed: {payload.AppId}" : $"App install failed: {payload.AppId}";
            // Example: job 42 fails with a null message and nothing kept. The body is the generic
            // "See the job log" text followed by the job page path for job 42.
            var body = success
                ? domain is not null
                    ? $"'{payload.AppId}' is ready at https://{domain}."
                    : $"'{payload.AppId}' installed successfully."
                : keptForDebug
                    ? (message ?? "The app install failed.")
                        + $" (Resources were kept for debugging — inspect the container, then run 'Rollback & clean up' on the job page: /admin/jobs/{jobId})"
                    : (message ?? "The app install failed. See the job log for details.")
                        + $" (View full install log: /admin/jobs/{jobId})";

            // The nested scope gives a separate DbContext, so this save does not share tracked
            // changes with the job service's context in the outer scope.
            using var dbScope = scope.ServiceProvider.CreateScope();
            var db = dbScope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
            // Kind and Severity both follow the success flag. The payload is an anonymous object
            // serialized with the property names JobId, Title, Message and Severity.
            db.OutboxMessages.Add(new OutboxMessage
            {
                Kind = success ? "InstallSucceeded" : "InstallFailed",
                PayloadJson = JsonSerializer.Serialize(new { JobId = jobId, Title = title, Message = body, Severity = success ? "success" : "error" })
            });
            // From the catch paths, ct is None, so those notifications are still saved during
            // shutdown.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[InstallJob.Worker] failed to enqueue outcome notification for job {JobId}", jobId);
        }
    }
}
