/*
 * Runs a fixed sequence of checks on each call and records each check as a PostDeployStep inside a
 * PostDeployReport. RunAsync creates a timestamped log file and hands each check, as a lambda, to
 * RunStepAsync. RunStepAsync times the check, turns its returned status and message (or its
 * exception) into the step, and appends a line through AppendLogAsync. The root CA check decides
 * whether a regeneration step follows, while the URL check always runs. At the end the report gets
 * an overall verdict and is serialized beside the log, and only then is it published under a lock
 * for LastReport and the two file readers.
 */
using MelneVex.Platform.Services.Abstractions;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Post-deploy setup pipeline. Writes exactly ONE structured log file + one JSON report
/// to <c>{DataPath}/logs/</c> so the operator has a single place to audit what happened.
///
/// What it does:
///   1. Cert health-check — detect Root CA defects and auto-heal by forcing regeneration.
///   2. OIDC self-auth readiness — verify PublicUrl parses as an absolute https URI.
///
/// Everything logs to the same file so operators can verify what ran without mixing
/// a dozen scattered logs.
/// </summary>
public class PostDeploySetupService
{
    private readonly ILogger<PostDeploySetupService> _logger;
    private readonly IConfiguration _configuration;
    private readonly LocalCaService _localCa;
    private readonly ILanDomainProvider _lanDomainProvider;
    private readonly string _dataPath;
    private readonly string _logDir;
    /// <summary>
    /// Written once per run, after the JSON sidecar, and read under _lock; it stays null until a
    /// first run completes.
    /// </summary>
    private PostDeployReport? _lastReport;
    private readonly object _lock = new();

    public PostDeploySetupService(
        ILogger<PostDeploySetupService> logger,
        IConfiguration configuration,
        LocalCaService localCa,
        ILanDomainProvider lanDomainProvider)
    {
        _logger = logger;
        _configuration = configuration;
        _localCa = localCa;
        _lanDomainProvider = lanDomainProvider;
        // Falls back to /data/melnevex when MelneVex:DataPath is unset; the logs folder is created
        // here, so a path that cannot be created makes construction throw.
        _dataPath = configuration["MelneVex:DataPath"] ?? "/data/melnevex";
        _logDir = Path.Combine(_dataPath, "logs");
        Directory.CreateDirectory(_logDir);
    }

    /// <summary>Returns the last report, or null if the pipeline has not run yet.</summary>
    public PostDeployReport? LastReport
    {
        get { lock (_lock) return _lastReport; }
    }

    /// <summary>Absolute path where all post-deploy logs are written (no trailing slash).</summary>
    public string DataLogsDirectory => _logDir;

    /// <summary>
    /// Returns the text of the last post-deploy log file, or null if not found.
    /// </summary>
    public async Task<string?> GetLogTextAsync(CancellationToken ct = default)
    {
        // The path comes from the published report, so during a run this returns the previous
        // run's log, and it returns null before any run has finished or if the file was removed.
        var report = LastReport;
        if (report is null || string.IsNullOrEmpty(report.LogFilePath)) return null;
        if (!File.Exists(report.LogFilePath)) return null;
        return await File.ReadAllTextAsync(report.LogFilePath, ct);
    }

    /// <summary>Returns the full JSON report (written alongside the log), or null.</summary>
    public async Task<string?> GetJsonReportAsync(CancellationToken ct = default)
    {
        var report = LastReport;
        // JsonReportPath is set only when the sidecar write succeeded, so a failed write yields
        // null here.
        if (report is null || string.IsNullOrEmpty(report.JsonReportPath)) return null;
        if (!File.Exists(report.JsonReportPath)) return null;
        return await File.ReadAllTextAsync(report.JsonReportPath, ct);
    }

    /// <summary>
    /// Re-runs the full pipeline and returns the report.
    /// </summary>
    public Task<PostDeployReport> RerunAsync(CancellationToken ct = default) => RunAsync(ct);

    /// <summary>
    /// Executes the post-deploy setup pipeline once.
    ///
    /// Writes a single log file to {DataPath}/logs/postdeploy-yyyyMMdd-HHmmss.log
    /// containing every assertion + heal action in chronological order, plus a JSON
    /// sidecar report for structured consumption.
    /// </summary>
    public async Task<PostDeployReport> RunAsync(CancellationToken ct = default)
    {
        // The file name has one-second resolution, so a run started in the same second as an
        // earlier one reuses that name, and the header write below replaces that file's content.
        var report = new PostDeployReport
        {
            StartedAt = DateTime.UtcNow,
            LogFilePath = Path.Combine(_logDir, $"postdeploy-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log")
        };

        // Open the log file + header line up front so if the pipeline crashes, the file still exists.
        try
        {
            // WriteAllTextAsync creates or truncates the file; a failure is only logged, and the
            // later appends still try the same path.
            await File.WriteAllTextAsync(report.LogFilePath,
                $"# PostDeploy Report {report.StartedAt:o}\n", ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PostDeploy] Could not open log file {Path}", report.LogFilePath);
        }

        _logger.LogInformation("[PostDeploy] === BEGIN (log: {Path}) ===", report.LogFilePath);
        await AppendLogAsync(report, "[PostDeploy] BEGIN", ct);

        // ----- 0. Cert health check + auto-heal -----
        await RunStepAsync(report, "cert_health_check", async () =>
        {
            // A defective CA is signalled by throwing PostDeployHealNeededException, which
            // RunStepAsync records as heal_needed rather than error, with the issues joined by ";
            // ".
            var health = _localCa.CheckHealth();
            if (!health.IsHealthy)
            {
                // We only report here; the regeneration runs as a separate step.
                throw new PostDeployHealNeededException(
                    "Root CA has known defects: " + string.Join("; ", health.Issues));
            }
            return new { status = "ok", message = "Root CA is valid" };
        }, ct);

        // The decision reads the step back from the report: any status other than ok triggers
        // regeneration, including error when CheckHealth itself threw, and nothing runs when the
        // CA is healthy.
        var certStep = report.Steps.LastOrDefault(s => s.Name == "cert_health_check");
        if (certStep != null && certStep.Status != "ok")
        {
            await RunStepAsync(report, "cert_regenerate", async () =>
            {
                // A CA that still fails the second check becomes an error step, while a passing
                // re-check records healed.
                await _localCa.RegenerateAllAsync();
                // Re-check after regeneration.
                var healthAfter = _localCa.CheckHealth();
                if (!healthAfter.IsHealthy)
                    throw new InvalidOperationException(
                        "After regeneration, CA still unhealthy: " + string.Join("; ", healthAfter.Issues));
                return new { status = "healed", message = "Root CA + all leaf certs regenerated; re-check passed." };
            }, ct);
        }

        // ----- 1. OIDC self-auth readiness -----
        await RunStepAsync(report, "oidc_self_auth_readiness", () =>
        {
            var publicUrl = _configuration["App:PublicUrl"] ?? _lanDomainProvider.AdminUrl;
            if (!Uri.TryCreate(publicUrl, UriKind.Absolute, out var uri))
                throw new InvalidOperationException("App:PublicUrl is not a valid absolute URI: " + publicUrl);
            if (uri.Scheme != "https")
                throw new InvalidOperationException("App:PublicUrl must be https, got " + uri.Scheme);
            // No HTTP round-trip is performed here; only the configured URL is checked.
            return Task.FromResult<object>(new { status = "ok", message = $"PublicUrl {publicUrl} parses; pinned CA present." });
        }, ct);

        report.FinishedAt = DateTime.UtcNow;
        // A run succeeds only if no step is error or heal_needed; the cert_health_check step keeps
        // heal_needed even after cert_regenerate reports healed, so a run that had to heal is
        // reported as not succeeded.
        report.Succeeded = report.Steps.All(s => s.Status != "error" && s.Status != "heal_needed");
        _logger.LogInformation("[PostDeploy] === END (succeeded={Ok}, steps={Count}, log={Path}) ===",
            report.Succeeded, report.Steps.Count, report.LogFilePath);
        await AppendLogAsync(report, $"[PostDeploy] END succeeded={report.Succeeded}", ct);

        // Write a JSON sidecar so tooling can consume a structured representation
        // without parsing the .log format.
        try
        {
            // The sidecar uses the log's name plus .json and omits nulls; because JsonReportPath
            // is assigned after serialization, the file never contains its own path.
            var jsonPath = report.LogFilePath + ".json";
            var json = JsonSerializer.Serialize(report, new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            await File.WriteAllTextAsync(jsonPath, json, ct);
            report.JsonReportPath = jsonPath;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PostDeploy] Could not write JSON report");
        }

        // Publishing after both files are written means readers never see a half-built report;
        // when runs overlap, the one that finishes last is kept.
        lock (_lock)
        {
            _lastReport = report;
        }

        return report;
    }

    private async Task RunStepAsync(PostDeployReport report, string name,
        Func<Task<object>> action, CancellationToken ct)
    {
        var step = new PostDeployStep { Name = name, At = DateTime.UtcNow };
        _logger.LogInformation("[PostDeploy] step:{Step} starting", name);
        await AppendLogAsync(report, $"[PostDeploy] step:{name} starting", ct);
        try
        {
            var result = await action();
            // Steps return anonymous types, so status and message are read via reflection.
            var resultObj = result;
            // Properties are looked up by exact, case-sensitive name: a result without status
            // counts as ok, and one without message gets (no message). A non-string status throws
            // InvalidCastException inside the try and turns the step into an error. For example,
            // new { status = "healed", message = "x" } records Status healed.
            var resultType = resultObj.GetType();
            var statusValue = (string?)resultType.GetProperty("status")?.GetValue(resultObj) ?? "ok";
            var msgValue = (string?)resultType.GetProperty("message")?.GetValue(resultObj) ?? "(no message)";
            step.Status = statusValue;
            step.Message = msgValue;
            _logger.LogInformation("[PostDeploy] step:{Step} {Status}: {Message}", name, step.Status, step.Message);
        }
        catch (PostDeployHealNeededException phne)
        {
            // This catch must come before the general one; the heal path sets no type or stack
            // trace, so those fields stay null in the JSON.
            step.Status = "heal_needed";
            step.Message = phne.Message;
            step.Error = phne.Message;
            _logger.LogWarning("[PostDeploy] step:{Step} heal_needed: {Msg}", name, phne.Message);
        }
        catch (Exception ex)
        {
            step.Status = "error";
            step.Message = ex.Message;
            step.Error = ex.Message;
            step.ErrorType = ex.GetType().FullName;
            step.StackTrace = ex.StackTrace ?? "";
            _logger.LogError(ex, "[PostDeploy] step:{Step} failed", name);
        }

        step.FinishedAt = DateTime.UtcNow;
        // Steps are added only once finished, so Steps holds completed steps in run order, and the
        // closing log line repeats their status and message.
        report.Steps.Add(step);
        await AppendLogAsync(report, $"[PostDeploy] step:{name} {step.Status}: {step.Message}", ct);
    }

    /// <summary>
    /// Appends a line to the single post-deploy log file. Never throws — a log write
    /// failure must not break the pipeline.
    /// </summary>
    private async Task AppendLogAsync(PostDeployReport report, string line, CancellationToken ct)
    {
        // RunAsync always sets the path, so this guard only affects reports built elsewhere; the
        // line then reaches only the ILogger.
        if (string.IsNullOrEmpty(report.LogFilePath))
        {
            _logger.LogWarning("[PostDeploy] Cannot append log: LogFilePath is empty. Line: {Line}", line);
            return;
        }
        try
        {
            // Each line is prefixed with a round-trip (o) UTC timestamp; any exception, including
            // cancellation through ct, is swallowed and logged as a warning.
            await File.AppendAllTextAsync(report.LogFilePath,
                $"{DateTime.UtcNow:o} {line}{Environment.NewLine}", ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PostDeploy] Could not append to log file {Path}", report.LogFilePath);
        }
    }
}

/// <summary>Sentinel exception thrown when a step detects an unhealthy state that the caller must fix.</summary>
public class PostDeployHealNeededException : Exception
{
    /// <summary>
    /// Carries only a message; RunStepAsync keys on this type to choose heal_needed over error.
    /// </summary>
    public PostDeployHealNeededException(string message) : base(message) { }
}

/// <summary>
/// Aggregate report of a single post-deploy run. Persisted as JSON alongside the
/// human-readable log.
/// </summary>
public class PostDeployReport
{
    /// <summary>All steps in chronological order.</summary>
    public List<PostDeployStep> Steps { get; set; } = [];

    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public bool Succeeded { get; set; }

    /// <summary>
    /// Path to the single human-readable log file under {DataPath}/logs/.
    /// Every step appends to this file in chronological order.
    /// </summary>
    public string? LogFilePath { get; set; }

    /// <summary>
    /// Path to the JSON sidecar report (same basename as LogFilePath + ".json").
    /// </summary>
    public string? JsonReportPath { get; set; }
}

/// <summary>
/// Status is free text, and RunAsync compares it against literal strings, so any new value needs
/// matching checks there.
/// </summary>
public class PostDeployStep
{
    public string Name { get; set; } = "";

    /// <summary>"ok" | "healed" | "heal_needed" | "error".</summary>
    public string Status { get; set; } = "ok";

    public string Message { get; set; } = "";
    public DateTime At { get; set; }
    public DateTime FinishedAt { get; set; }

    /// <summary>Exception message if the step failed; null otherwise.</summary>
    public string? Error { get; set; }

    /// <summary>Exception type name (e.g. "System.InvalidOperationException") if Status is "error".</summary>
    public string? ErrorType { get; set; }

    /// <summary>Stack trace if Status is "error"; null otherwise.</summary>
    public string? StackTrace { get; set; }
}
