/*
 * Decides, for each app and backing service, whether a stored credential still works. It compares
 * a SHA-256 of the credential file under the configured data path with the hash, probe result and
 * resource flag recorded in one database row, keyed by app slug and service. The two record
 * methods write that row through a shared upsert that rehashes the file at write time, so the
 * stored hash describes the file as it was when the probe ran. CheckAsync reads the row without
 * tracking and returns Unknown, Healthy, FileDrift or ServerDrift. CheckAllAsync repeats the check
 * for every service in the fixed list.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Implements <see cref="ICredentialHealthService"/> against the
/// <c>app_credential_states</c> table.
///
/// Cross-references live server state (probe results stored by the
/// install flow) with the on-disk canonical file (SHA256
/// tracking) to surface drift before the user hits a confusing
/// authentication error.
/// </summary>
public sealed class CredentialHealthService : ICredentialHealthService
{
    /// <summary>
    /// The order here is the order of CheckAllAsync results, and each name must be one the
    /// file-name switch accepts, otherwise checking throws ArgumentException.
    /// </summary>
    public static readonly IReadOnlyList<string> AllServices = new[] { "postgres", "redis", "minio", "nats" };

    private readonly MelneVexDbContext _db;
    private readonly IConfiguration _config;
    private readonly ILogger<CredentialHealthService> _logger;

    public CredentialHealthService(
        MelneVexDbContext db,
        IConfiguration config,
        ILogger<CredentialHealthService> logger)
    {
        _db = db;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Throws ArgumentException for a blank slug or service, or for a service the switch does not
    /// handle, before any disk or database access. Otherwise it hashes the live file if present,
    /// loads the recorded row, and returns both hashes so callers can compare them.
    /// </summary>
    public async Task<CredentialHealth> CheckAsync(
        string appSlug,
        string service,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(appSlug)) throw new ArgumentException("appSlug is required", nameof(appSlug));
        if (string.IsNullOrWhiteSpace(service)) throw new ArgumentException("service is required", nameof(service));

        var canonicalFile = ResolveCanonicalFileName(service, appSlug);
        // The base comes from MelneVex:DataPath, falling back to /data; for example slug "blog" with
        // service "minio" resolves to /data/config/.minio-melnevex-blog-secret.
        var canonicalPath = Path.Combine(_config["MelneVex:DataPath"] ?? "/data", "config", canonicalFile);

        // ── Step 1: live file SHA ────────────────────────────────
        string? liveSha = null;
        var fileExists = false;
        // A missing file leaves fileExists false and liveSha null. A file that exists but can't be
        // read leaves fileExists true with liveSha null, and the failure is only logged, so the
        // check still returns a result.
        if (File.Exists(canonicalPath))
        {
            fileExists = true;
            try
            {
                var content = await File.ReadAllTextAsync(canonicalPath, ct);
                liveSha = Sha256Hex(content);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "CredentialHealth: could not read canonical file {Path}", canonicalPath);
            }
        }

        // ── Step 2: probe history from DB ────────────────────────
        var stateRow = await _db.AppCredentialStates
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.AppSlug == appSlug && r.Service == service, ct);

        // With no recorded row there is nothing to compare against, so the state is Unknown
        // whether or not the file exists.
        if (stateRow is null)
        {
            return new CredentialHealth(
                AppSlug:               appSlug,
                Service:               service,
                State:                 CredentialHealthState.Unknown,
                DriftReason:            $"No probe has been recorded for this service yet. Run the install or a probe to populate the credential-health record.",
                LastProbeResult:       null,
                LastProbeDiagnostic:   null,
                LastProbeAt:           null,
                CanonicalFile:         canonicalFile,
                CanonicalFileExists:            fileExists,
                LiveFileSha256:        liveSha,
                DbFileSha256: null);
        }

        // The match is an exact ordinal comparison of lowercase hex hashes. A null or empty
        // recorded hash never matches, and neither does an unreadable live file, so both cases
        // fall through to FileDrift.
        var fileMatchesProbe = !string.IsNullOrEmpty(stateRow.FileSha256) &&
                               string.Equals(stateRow.FileSha256, liveSha, StringComparison.Ordinal);

        // Any result other than "ok" in any letter case, including null, counts as a failed probe.
        var probeOk = string.Equals(stateRow.LastProbeResult, "ok", StringComparison.OrdinalIgnoreCase);
        var serverExists = stateRow.ServerResourceExists;

        // File drift is reported before server drift: a file changed after the
        // probe means the running app still uses the old value.
        if (fileMatchesProbe && probeOk && serverExists)
            return new CredentialHealth(appSlug,
                Service: service,
                State:                 CredentialHealthState.Healthy,
                DriftReason:            null,
                LastProbeResult:       stateRow.LastProbeResult,
                LastProbeDiagnostic:   stateRow.LastProbeDiagnostic,
                LastProbeAt:           ParseIso(stateRow.LastProbeAt),
                CanonicalFile:         canonicalFile,
                CanonicalFileExists:            fileExists,
                LiveFileSha256:        liveSha,
                DbFileSha256: stateRow.FileSha256);
        // This branch runs on any hash mismatch, whatever the probe result and resource flag say.
        if (!fileMatchesProbe)
            return new CredentialHealth(appSlug,
                Service: service,
                State:                 CredentialHealthState.FileDrift,
                "The canonical credential file was changed after the last successful probe. The running app may still be using the previous value. Restart the app to pick up the new value, then re-run the credential probe.",
                LastProbeResult:       stateRow.LastProbeResult,
                LastProbeDiagnostic:   stateRow.LastProbeDiagnostic,
                LastProbeAt:           ParseIso(stateRow.LastProbeAt),
                CanonicalFile:         canonicalFile,
                CanonicalFileExists:            fileExists,
                LiveFileSha256:        liveSha,
                DbFileSha256: stateRow.FileSha256);

        // When the probe failed, that message wins over the missing-resource message; the state is
        // ServerDrift either way.
        if (!probeOk || !serverExists)
        {
            string? driftReason = !probeOk
                ? $"The credential probe failed on the live server " +
                  $"({stateRow.LastProbeResult ?? "unknown"}). The canonical file " +
                  $"still holds the value the running app is using, but the " +
                  $"server is no longer accepting it. " +
                  $"Diagnostic: {stateRow.LastProbeDiagnostic ?? "(none)"}"
                : "The credential probe succeeded but the server resource is no longer present (e.g. role was dropped, bucket was deleted). Re-provision the resource.";
            return new CredentialHealth(appSlug,
                Service: service,
                State:                 CredentialHealthState.ServerDrift,
                DriftReason:            driftReason,
                LastProbeResult:       stateRow.LastProbeResult,
                LastProbeDiagnostic:   stateRow.LastProbeDiagnostic,
                LastProbeAt:           ParseIso(stateRow.LastProbeAt),
                CanonicalFile:         canonicalFile,
                CanonicalFileExists:            fileExists,
                LiveFileSha256:        liveSha,
                DbFileSha256: stateRow.FileSha256);
        }

        return new CredentialHealth(appSlug,
            Service: service,
            State:                 CredentialHealthState.Unknown,
            DriftReason:            "Could not determine drift state. " +
                                   $"fileMatches={fileMatchesProbe}, lastProbeOk={probeOk}, " +
                                   $"serverExists={serverExists}.",
            LastProbeResult:       stateRow.LastProbeResult,
            LastProbeDiagnostic:   stateRow.LastProbeDiagnostic,
            LastProbeAt:           ParseIso(stateRow.LastProbeAt),
            CanonicalFile:         canonicalFile,
            CanonicalFileExists:            fileExists,
            LiveFileSha256:        liveSha,
            DbFileSha256: stateRow.FileSha256);
    }

    /// <summary>
    /// Checks run one after another on the same database context, and an exception from any single
    /// check aborts the whole list.
    /// </summary>
    public async Task<IReadOnlyList<CredentialHealth>> CheckAllAsync(
        string appSlug,
        CancellationToken ct = default)
    {
        var results = new List<CredentialHealth>(AllServices.Count);
        foreach (var svc in AllServices)
        {
            results.Add(await CheckAsync(appSlug, svc, ct));
        }
        return results;
    }

    /// <summary>
    /// Fixes the result to "ok"; the diagnostic still passes through the same 500-character cap
    /// used for failures.
    /// </summary>
    public async Task RecordSuccessfulProbeAsync(
        string appSlug, string service, string resourceName, string canonicalFile,
        string probeDiagnostic, bool serverResourceExists, CancellationToken ct = default)
    {
        await UpsertAsync(appSlug, service, resourceName, canonicalFile,
            probeResult: "ok",
            probeDiagnostic: probeDiagnostic,
            serverResourceExists: serverResourceExists,
            ct: ct);
    }

    // ── Failed-probe recorder ─────────────────────────────────────
    public async Task RecordFailedProbeAsync(
        string appSlug, string service, string resourceName, string canonicalFile,
        string? probeResult, string? probeDiagnostic, bool serverResourceExists, CancellationToken ct = default)
    {
        // probeResult is stored as given, so passing "ok" here produces a row that CheckAsync
        // treats as a successful probe.
        await UpsertAsync(appSlug, service, resourceName, canonicalFile,
            probeResult: probeResult,
            probeDiagnostic: Truncate(probeDiagnostic, 500),
            serverResourceExists: serverResourceExists,
            ct: ct);
    }

    /// <summary>
    /// Loads the row with tracking so edits are saved, hashes the file, overwrites every field,
    /// then saves once. The stored hash and modification time describe the file at this moment,
    /// which is what later checks compare against.
    /// </summary>
    private async Task UpsertAsync(
        string appSlug, string service, string resourceName, string canonicalFile,
        string? probeResult, string? probeDiagnostic, bool serverResourceExists, CancellationToken ct)
    {
        // The round-trip "o" format lets ParseIso read the value back as UTC.
        var now = DateTime.UtcNow.ToString("o");

        var row = await _db.AppCredentialStates
            .FirstOrDefaultAsync(r => r.AppSlug == appSlug && r.Service == service, ct);

        // Compute live SHA at the same time so the snapshot is
        // consistent with the probe state.
        var canonicalPath = Path.Combine(_config["MelneVex:DataPath"] ?? "/data", "config", canonicalFile);
        // If the file is absent both values stay empty, and CheckAsync reports FileDrift for this
        // row until a probe is recorded while the file exists.
        var fileSha = "";
        var mtime = "";
        if (File.Exists(canonicalPath))
        {
            // Unlike the check path, a read failure here propagates and nothing is saved.
            var content = await File.ReadAllTextAsync(canonicalPath, ct);
            fileSha = Sha256Hex(content);
            mtime = File.GetLastWriteTimeUtc(canonicalPath).ToString("o");
        }

        if (row is null)
        {
            // A row is added only when none exists for this slug and service pair, so this path
            // keeps one row per pair.
            row = new AppCredentialState { AppSlug = appSlug, Service = service };
            _db.AppCredentialStates.Add(row);
        }

        row.ResourceName = resourceName;
        row.CanonicalFile = canonicalFile;
        row.FileSha256 = fileSha;
        row.FileMTime = mtime;
        row.LastProbeAt = now;
        row.LastProbeResult = probeResult;
        // LastProbeAt and UpdatedAt share one timestamp taken before the lookup.
        row.LastProbeDiagnostic = Truncate(probeDiagnostic, 500);
        row.ServerResourceExists = serverResourceExists;
        row.UpdatedAt = now;

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "CredentialHealth: recorded {Result} probe for {App}/{Service} (resource={Resource}, fileSha={FileShaShort}, serverExists={Exists})",
            probeResult, appSlug, service, resourceName,
            fileSha.Length >= 8 ? fileSha[..8] : fileSha, serverResourceExists);
    }

    // ── helpers ───────────────────────────────────────────────────

    internal static string ResolveCanonicalFileName(string service, string appSlug)
    {
        // Matching ignores case, so "Redis" resolves here, but the database lookup in CheckAsync
        // uses the service string exactly as passed.
        return service.ToLowerInvariant() switch
        {
            "postgres" => PlatformSecrets.PostgresAppPasswordFileName(appSlug),
            "redis"    => PlatformSecrets.RedisAppPasswordFileName(appSlug),
            "minio"    => ".minio-melnevex-" + appSlug + "-secret",
            "nats"     => PlatformSecrets.NatsAppPasswordFileName(appSlug),
            _ => throw new ArgumentException(
                $"Unknown service '{service}'. Expected postgres|redis|minio|nats.", nameof(service)),
        };
    }

    /// <summary>
    /// Hashes the decoded text re-encoded as UTF-8, not the raw file bytes, and yields 64 lowercase
    /// hex characters, the form CheckAsync compares.
    /// </summary>
    private static string Sha256Hex(string content)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Null and empty values pass through unchanged; longer strings keep their first max
    /// characters, so 600 characters become 500.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) ? s :
        s.Length <= max ? s : s[..max];

    /// <summary>
    /// RoundtripKind keeps the UTC kind of the "o" strings UpsertAsync writes; null or unparseable
    /// input returns null instead of throwing.
    /// </summary>
    private static DateTime? ParseIso(string? s) =>
        DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var r)
            ? r.ToUniversalTime()
            : null;
}
