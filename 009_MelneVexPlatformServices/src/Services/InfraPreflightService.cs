/*
 * Checks an app's shared-service credentials before a deploy and returns the ones in a blocking
 * state. Each call opens its own DI scope and asks the credential health service for every
 * credential row of the slug. Only Yellow and Red rows are kept, and each is logged as a warning.
 * A missing health service or a failed check yields an empty list rather than an exception.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Light version of the credential pre-flight, used when a job targets a
/// specific app instance with known shared deps. This intentionally does
/// NOT render the HTML preflight page — the caller is autonomous and just
/// needs a snapshot of the target's current Blocking credential drift
/// (YELLOW/RED), so the deploy log can warn when fixes are needed.
/// </summary>
public sealed class InfraPreflightService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InfraPreflightService> _logger;

    public InfraPreflightService(
        IServiceScopeFactory scopeFactory,
        ILogger<InfraPreflightService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <param name="appSlug">Target deployment slug.</param>
    public async Task<IReadOnlyList<PreflightIssue>> CheckAsync(
        string appSlug,
        CancellationToken ct = default)
    {
        var issues = new List<PreflightIssue>();
        // The scope is disposed when the method returns, so any scoped services resolved here live
        // only for this one check.
        using var scope = _scopeFactory.CreateScope();
        var health = scope.ServiceProvider.GetService<ICredentialHealthService>();
        // GetService rather than GetRequiredService: when no health service is registered, the
        // preflight reports no issues instead of throwing.
        if (health is null) return issues;

        IReadOnlyList<CredentialHealth> rows;
        // Any exception is logged and turned into an empty list, including cancellation through
        // ct. An empty result can therefore mean either no blocking drift or that the check did
        // not run.
        try { rows = await health.CheckAllAsync(appSlug, ct); }
        catch (Exception ex)
        {
            _logger.LogWarning("[Preflight] CheckAllAsync failed for {Slug}: {Message}",
                appSlug, ex.Message);
            return issues;
        }

        foreach (var row in rows)
        {
            // Only FileDrift and ServerDrift are treated as blocking. Every other state is skipped silently.
            if (row.State is CredentialHealthState.FileDrift
                or CredentialHealthState.ServerDrift)
            {
                issues.Add(new PreflightIssue
                {
                    Service = row.Service,
                    State = row.State.ToString(),
                    Detail = row.DriftReason ?? row.LastProbeDiagnostic ?? "credential drift detected"
                });
                // issues[^1] is the issue just added, so the log shows the detail after the
                // fallback chain was resolved.
                _logger.LogWarning(
                    "[Preflight] {Slug}/{Service}: blocking state {State} — {Detail}",
                    appSlug, row.Service, row.State, issues[^1].Detail);
            }
        }

        return issues;
    }
}

/// <summary>
/// One blocking credential, with the state held as the enum name. For example, Service "redis",
/// State "Yellow" and Detail "credential drift detected" print as "redis: credential drift detected
/// (Yellow)".
/// </summary>
public sealed class PreflightIssue
{
    public string Service { get; init; } = "";
    public string State { get; init; } = "";
    public string Detail { get; init; } = "";

    public override string ToString() => $"{Service}: {Detail} ({State})";
}
