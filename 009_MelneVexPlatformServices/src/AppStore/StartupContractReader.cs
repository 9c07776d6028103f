/*
 * Gathers up to four independent startup signals from one container and reduces them to a verdict
 * plus a readable reason. ReadAsync runs the status-file read, the log banner scan, the exit-code
 * inspect and the HTTP health probe in that fixed order. Each step is wrapped so that a failure
 * yields null or zero codes rather than an exception, and every result is stored on a
 * ContractReadResult. SynthesizeVerdict then ranks those fields, and GetUserFacingReason later
 * ranks them again, in its own order, to pick one explanatory sentence. All container access goes
 * through the injected runtime service, and the class keeps no per-call state.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Reads MelneVex Startup Contract data from a running install container.
/// Three signals in priority order:
///   1. /app/data/.startup-status.json (v1.2+ apps that implement the contract)
///   2. [STARTUP] banner from container logs (v1.1+ apps)
///   3. Container exit code via docker inspect + HTTP probe of /health/live
/// </summary>
public class StartupContractReader
{
    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<StartupContractReader> _logger;

    public const string DefaultStatusFilePath = "/app/data/.startup-status.json";

    /// <summary>
    /// Matches banners such as [STARTUP] phase=failed stage=db code=3 error="timeout", giving Phase
    /// failed, Stage db, Code 3 and Error timeout. Stage, code and error are optional but must
    /// appear in that order, and the error text stops at the first quote or line break.
    /// </summary>
    private static readonly Regex BannerRegex = new(
        @"\[STARTUP\]\s+phase=(?<phase>\w+)(?:\s+stage=(?<stage>\w+))?(?:\s+code=(?<code>\d+))?(?:\s+error=""?(?<error>[^""\r\n]+)""?)?",
        RegexOptions.Compiled);

    public StartupContractReader(IDockerRuntimeService docker, ILogger<StartupContractReader> logger)
    {
        _docker = docker;
        _logger = logger;
    }

    /// <summary>
    /// Every step runs even when an earlier one already found an answer, so the result always
    /// carries all available signals for display. The verdict is computed last because it reads all
    /// of them.
    /// </summary>
    public async Task<ContractReadResult> ReadAsync(string containerName, CancellationToken ct = default)
    {
        var result = new ContractReadResult
        {
            ContainerName = containerName,
            ReadAt = DateTime.UtcNow,
        };

        // 1. Try the v1.2+ status file first (most authoritative).
        var fileResult = await TryReadStatusFileAsync(containerName, ct);
        if (fileResult != null)
        {
            result.StatusFile = fileResult;
            // ContractImplemented becomes true when either the status file or the banner is found;
            // it stays false only when both are absent.
            result.ContractImplemented = true;
        }

        // 2. Try the v1.1+ [STARTUP] banner (fallback).
        var bannerResult = await TryReadBannerAsync(containerName, ct);
        if (bannerResult != null)
        {
            result.Banner = bannerResult;
            result.ContractImplemented = true;
        }

        // 3. Inspect the container exit code regardless — Agent signal.
        result.ExitCode = await TryReadExitCodeAsync(containerName, ct);
        if (result.ExitCode.HasValue)
            result.ExitCodeCategory = ContractExitCodeCategorize(result.ExitCode.Value);

        // 4. Best-effort /health/live + /health/ready HTTP probe.
        result.HealthProbe = await TryProbeHealthAsync(containerName, ct);

        // 5. Synthesise the final verdict.
        result.Verdict = SynthesizeVerdict(result);

        return result;
    }

    /// <summary>
    /// Reads the file by running cat inside the container, and the redirect hides the shell error,
    /// so a missing file gives empty output and null. Keys are matched in snake_case, so exit_code
    /// and elapsed_seconds fill ExitCode and ElapsedSeconds. Any exception thrown, malformed JSON
    /// or an OperationCanceledException included, is logged at debug level and becomes null.
    /// </summary>
    private async Task<ContractStatusFile?> TryReadStatusFileAsync(string containerName, CancellationToken ct)
    {
        try
        {
            var rawJson = await _docker.ExecAsync(containerName,
                $"cat {DefaultStatusFilePath} 2>/dev/null", ct);
            if (string.IsNullOrWhiteSpace(rawJson)) return null;

            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            };
            var parsed = JsonSerializer.Deserialize<ContractStatusFile>(rawJson, opts);
            if (parsed != null)
                parsed.RawJson = rawJson;
            return parsed;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read status file for {Container}", containerName);
            return null;
        }
    }

    private async Task<ContractBanner?> TryReadBannerAsync(string containerName, CancellationToken ct)
    {
        try
        {
            var logs = await _docker.GetContainerLogsAsync(containerName, 200, ct);
            if (string.IsNullOrEmpty(logs)) return null;
            // Splitting on '\n' leaves '\r' at the end of Windows-style lines; the Trim below
            // removes it before matching.
            var lines = logs.Split('\n');
            // Walk in reverse so we get the most recent banner.
            foreach (var raw in lines.Reverse())
            {
                var line = raw.Trim();
                var m = BannerRegex.Match(line);
                if (!m.Success) continue;

                // Only the last matching line in the returned logs is used, so a later phase=ready
                // banner hides an earlier failed one. A code group that fails int.TryParse, for
                // example one with too many digits for an int, leaves Code null rather than
                // throwing.
                return new ContractBanner
                {
                    Phase = m.Groups["phase"].Value,
                    Stage = m.Groups["stage"].Success ? m.Groups["stage"].Value : null,
                    Code = m.Groups["code"].Success && int.TryParse(m.Groups["code"].Value, out var c) ? c : (int?)null,
                    Error = m.Groups["error"].Success ? m.Groups["error"].Value : null,
                    RawLine = line,
                };
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read banner for {Container}", containerName);
            return null;
        }
    }

    private async Task<int?> TryReadExitCodeAsync(string containerName, CancellationToken ct)
    {
        try
        {
            var inspect = await _docker.InspectContainerAsync(containerName, ct);
            return inspect?.ExitCode;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read exit code for {Container}", containerName);
            return null;
        }
    }

    /// <summary>
    /// Runs curl inside the container against localhost:8080, first for /health/live and then for
    /// /health/ready. It fetches the full /health body only when ready answered 200. The probe
    /// object is always returned: if an exec throws, the codes not yet set stay 0, which
    /// GetUserFacingReason reads as not listening.
    /// </summary>
    private async Task<ContractHealthProbe> TryProbeHealthAsync(string containerName, CancellationToken ct)
    {
        var probe = new ContractHealthProbe();

        // Sequential probes rather than parallel; the wait is short (1-3s typical).
        try
        {
            // The || echo 000 fallback appends 000 whenever curl exits non-zero, so ParseHttpCode
            // still receives digits to work with.
            var liveCode = await _docker.ExecAsync(containerName,
                "curl -fsS -o /dev/null -w '%{http_code}' --max-time 3 http://localhost:8080/health/live 2>/dev/null || echo 000", ct);
            probe.LiveHttpCode = ParseHttpCode(liveCode);

            var readyCode = await _docker.ExecAsync(containerName,
                "curl -fsS -o /dev/null -w '%{http_code}' --max-time 3 http://localhost:8080/health/ready 2>/dev/null || echo 000", ct);
            probe.ReadyHttpCode = ParseHttpCode(readyCode);

            if (probe.ReadyHttpCode == 200)
            {
                var healthJson = await _docker.ExecAsync(containerName,
                    "curl -fsS --max-time 5 http://localhost:8080/health 2>/dev/null", ct);
                // Whitespace-only output is stored as null, so consumers only need to test
                // HealthJson for null.
                probe.HealthJson = string.IsNullOrWhiteSpace(healthJson) ? null : healthJson;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Health probe failed for {Container}", containerName);
        }

        return probe;
    }

    /// <summary>
    /// Returns 0 for empty output or when no three-digit run exists. A plain three-character answer
    /// like 503 is parsed directly. Longer output falls back to the first three-digit run, so
    /// 503000 gives 503 and 000000 gives 0.
    /// </summary>
    private static int ParseHttpCode(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return 0;
        var trimmed = output.Trim();
        // The exec output may contain stray bytes; extract the 3-digit code.
        if (trimmed.Length == 3 && int.TryParse(trimmed, out var direct)) return direct;
        var match = Regex.Match(trimmed, @"\d{3}");
        return match.Success && int.TryParse(match.Value, out var c) ? c : 0;
    }

    /// <summary>
    /// Precedence runs as follows: a 200 from /health/ready, then the status-file phase, then the
    /// banner phase, then any non-zero exit code (143 included), then a status-file phase of
    /// starting. A banner phase of starting, or no signals at all, ends as Unknown.
    /// </summary>
    private static ContractVerdict SynthesizeVerdict(ContractReadResult r)
    {
        // Highest authority: HTTP probe of /health/ready.
        if (r.HealthProbe?.ReadyHttpCode == 200) return ContractVerdict.Ready;

        // Then the banner / status-file phase.
        var phaseFromFile = r.StatusFile?.Phase;
        if (string.Equals(phaseFromFile, "ready", StringComparison.OrdinalIgnoreCase))
            return ContractVerdict.Ready;
        if (string.Equals(phaseFromFile, "failed", StringComparison.OrdinalIgnoreCase))
            return ContractVerdict.Failed;

        var phaseFromBanner = r.Banner?.Phase;
        if (string.Equals(phaseFromBanner, "ready", StringComparison.OrdinalIgnoreCase))
            return ContractVerdict.Ready;
        if (string.Equals(phaseFromBanner, "failed", StringComparison.OrdinalIgnoreCase))
            return ContractVerdict.Failed;

        // Then the exit code.
        if (r.ExitCode is int code && code != 0) return ContractVerdict.Failed;
        if (string.Equals(phaseFromFile, "starting", StringComparison.OrdinalIgnoreCase)) return ContractVerdict.Starting;

        return ContractVerdict.Unknown;
    }

    /// <summary>
    /// Categorise a process exit code per MELNEVEX_STARTUP_CONTRACT.md §3.1.
    /// </summary>
    public static string ContractExitCodeCategorize(int exitCode) => exitCode switch
    {
        0   => "ready (success)",
        1   => "generic error",
        2   => "configuration error (missing env var, bad appsettings, invalid license)",
        3   => "dependency unavailable (DB / Redis / MinIO / NATS / SSO unreachable)",
        4   => "data migration / initialisation failure",
        5   => "license / integrity check failure",
        10  => "port already in use",
        11  => "TLS / certificate failure (trust store / chain)",
        20  => "out of disk / quota",
        137 => "OOM-killed (memory limit too low — bump mem_limit in compose)",
        143 => "SIGTERM during startup (Agent is restarting — not an error)",
        _   => $"uncategorised exit code {exitCode}",
    };
}

/// <summary>
/// Holds every raw signal from one ReadAsync call together with the derived verdict; ReadAt is the
/// UTC time the read began.
/// </summary>
public class ContractReadResult
{
    public string ContainerName { get; set; } = "";
    public DateTime ReadAt { get; set; }
    public bool ContractImplemented { get; set; }
    public ContractStatusFile? StatusFile { get; set; }
    public ContractBanner? Banner { get; set; }
    public int? ExitCode { get; set; }
    public string? ExitCodeCategory { get; set; }
    public ContractHealthProbe? HealthProbe { get; set; }
    public ContractVerdict Verdict { get; set; }

    /// <summary>
    /// Best single-line failure reason for display in Store UI / Agent card / chat.
    /// Priority: status-file error &gt; banner error &gt; exit code category &gt; health probe.
    /// </summary>
    public string? GetUserFacingReason()
    {
        // A Ready verdict always suppresses a reason, even when error text is present in the
        // status file or banner.
        if (Verdict == ContractVerdict.Ready) return null;

        // (1) Structured error from the contract — most authoritative for failed phases.
        if (!string.IsNullOrEmpty(StatusFile?.Error))
            return $"[{StatusFile!.Stage ?? StatusFile.Phase ?? "UNKNOWN"}] {StatusFile.Error}";
        // Banner errors are used only when the status file has no error text. The bracketed label
        // prefers the stage, then the phase, so stage=db with error timeout shows as [db] timeout.
        if (!string.IsNullOrEmpty(Banner?.Error))
            return $"[{Banner!.Stage ?? Banner.Phase ?? "UNKNOWN"}] {Banner.Error}";

        // (2) Process exited non-cleanly.
        if (ExitCode is int code && code != 0)
        {
            // ExitCodeCategory is set whenever ExitCode is, so this text always includes a
            // category; for example, code 137 gives the out-of-memory description.
            return $"Container exited with code {code} ({ExitCodeCategory}) — the process crashed. " +
                   "Check the container logs for the crash trace.";
        }

        // (3) Still serving but unhealthy.
        if (HealthProbe?.ReadyHttpCode == 503)
        {
            return "App responded 503 to /health/ready — process is up but a dependency is unreachable. " +
                   "Check the dependency status (Postgres / Redis / MinIO / NATS) and the container logs.";
        }
        // Covers live codes 1-199 and 300-599. 2xx falls through, and 0 is handled next, so a live
        // 500 with a ready code other than 503 produces this message.
        if (HealthProbe is { LiveHttpCode: >= 300 and < 600 } or { LiveHttpCode: > 0 and < 200 })
        {
            return $"App responded HTTP {HealthProbe!.LiveHttpCode} to /health/live — " +
                   "the process is up but its liveness check is failing. Check the container logs for the error stack.";
        }
        // Zero means no parseable code came back: nothing answered, the output had no three-digit
        // run, or the exec threw before the live probe finished.
        if (HealthProbe?.LiveHttpCode == 0)
        {
            return "App is not listening on /health/live — it may have crashed during startup, or it may not implement the MelneVex Startup Contract. " +
                   "Check the container logs to see what the process printed before it stopped.";
        }

        // (4) App doesn't implement contract at all and we have no other signal.
        if (!ContractImplemented)
        {
            return "App does not implement the MelneVex Startup Contract; cannot determine failure reason. " +
                   "Check the container logs.";
        }

        // With the contract implemented and no failure signal, including a live probe answering
        // 2xx, the app is taken to be still starting.
        return "App is still starting up.";
    }
}

/// <summary>
/// Mirrors the status-file JSON; every member is nullable, so absent keys simply stay null after
/// deserialisation.
/// </summary>
public class ContractStatusFile
{
    public string? Phase { get; set; }
    public string? Version { get; set; }
    public int? ExitCode { get; set; }
    public string? Stage { get; set; }
    public string? Error { get; set; }
    public double? ElapsedSeconds { get; set; }
    /// <summary>
    /// Maps each dependency name to its own status, latency and error as written by the app.
    /// </summary>
    public Dictionary<string, ContractDependencyHealth>? Dependencies { get; set; }
    public string? RawJson { get; set; }
}

public class ContractDependencyHealth
{
    public string? Status { get; set; }
    public int? LatencyMs { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Phase is always set when a banner is built, since the regex requires it; RawLine is the trimmed
/// matching log line.
/// </summary>
public class ContractBanner
{
    public string Phase { get; set; } = "";
    public string? Stage { get; set; }
    public int? Code { get; set; }
    public string? Error { get; set; }
    public string RawLine { get; set; } = "";
}

/// <summary>
/// Codes stay 0 unless a probe returns a parseable one; HealthJson is set only after a 200 from
/// /health/ready.
/// </summary>
public class ContractHealthProbe
{
    public int LiveHttpCode { get; set; }
    public int ReadyHttpCode { get; set; }
    public string? HealthJson { get; set; }
}
