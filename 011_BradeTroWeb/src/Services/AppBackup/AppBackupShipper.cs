/*
 * Copies one finished staging directory to each target of a job, one target after another.
 * ShipAsync picks the method by target type: local and smb targets get a timestamped folder copy
 * with count-based pruning. Restic targets go through IAppBackupResticClient, using repository
 * settings from BuildSpec. Every target yields one TargetShipResult, in target order.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppBackup;

/// <summary>
/// Status is "success" or "failed". Detail holds the snapshot folder or restic summary on success,
/// and the exception message on failure.
/// </summary>
public sealed record TargetShipResult(Guid TargetId, string TargetName, string Status, string Detail);

/// <summary>
/// Ships a staged snapshot to every target on a job. Failures are per-target and
/// reported individually — one dead target must not sink the others.
/// </summary>
public sealed class AppBackupShipper
{
    private readonly ILogger<AppBackupShipper> _logger;
    private readonly IAppBackupResticClient _restic;

    public AppBackupShipper(ILogger<AppBackupShipper> logger, IAppBackupResticClient restic)
    { _logger = logger; _restic = restic; }

    public async Task<List<TargetShipResult>> ShipAsync(
        IConfiguration config, string instanceId, Guid jobId, string stagingDir,
        IReadOnlyList<AppBackupTarget> targets, CancellationToken ct)
    {
        var results = new List<TargetShipResult>();
        foreach (var target in targets)
        {
            // A cancellation seen here, outside the try, escapes the method. Any exception raised
            // while shipping a target, an unknown type included, becomes a "failed" result
            // instead.
            ct.ThrowIfCancellationRequested();
            try
            {
                // smb is handled exactly like local: both treat target.Path as a file-system path
                // and copy into it.
                var detail = target.Type switch
                {
                    "local" => await ShipToLocalAsync(target, instanceId, stagingDir, DateTime.Now, ct),
                    "smb" => await ShipToLocalAsync(target, instanceId, stagingDir, DateTime.Now, ct),
                    "restic" => await ShipToResticAsync(config, target, instanceId, jobId, stagingDir, ct),
                    _ => throw new ArgumentException($"Unknown target type {target.Type}")
                };
                results.Add(new TargetShipResult(target.Id, target.Name, "success", detail));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ship to target {Target} failed", target.Name);
                results.Add(new TargetShipResult(target.Id, target.Name, "failed", ex.Message));
            }
        }
        return results;
    }

    // The copy itself is synchronous IO.
    public async Task<string> ShipToLocalAsync(AppBackupTarget target, string instanceId, string stagingDir,
        DateTime now, CancellationToken ct = default)
    {
        // Each instance gets its own folder under the target path, so the retention below only
        // sees that instance's snapshots.
        var appDir = Path.Combine(target.Path, instanceId);
        Directory.CreateDirectory(appDir);
        // Folders are named with a fixed-width year-to-second stamp from the caller's local time,
        // so sorting the names as text also sorts them by time.
        var snapshot = Path.Combine(appDir, now.ToString("yyyyMMdd-HHmmss"));
        CopyHelper.CopyDirectory(stagingDir, snapshot);

        // Retention: keep newest N, delete the rest.
        if (target.KeepLast is > 0)
        {
            // Names are sorted as strings, newest first. With KeepLast 3 and five snapshot
            // folders, the first three are kept and the two oldest are deleted. Every subfolder of
            // appDir is counted, and a KeepLast of null or 0 turns pruning off.
            var dirs = Directory.GetDirectories(appDir).OrderByDescending(d => d).ToList();
            foreach (var old in dirs.Skip(target.KeepLast.Value))
            {
                Directory.Delete(old, recursive: true);
                _logger.LogInformation("Retention pruned local snapshot {Dir}", old);
            }
        }
        return snapshot;
    }

    private async Task<string> ShipToResticAsync(IConfiguration config, AppBackupTarget target,
        string instanceId, Guid jobId, string stagingDir, CancellationToken ct)
    {
        if (_restic is null) throw new InvalidOperationException("restic client unavailable");
        var spec = BuildSpec(config, target);
        await _restic.EnsureInitializedAsync(spec, ct);
        var result = await _restic.BackupAsync(spec, stagingDir,
            new[] { instanceId, $"job-{jobId}" }, null, ct);
        await _restic.ApplyRetentionAsync(spec, instanceId,
            new AppBackupRetention(target.KeepLast, target.KeepDaily, target.KeepWeekly, target.KeepMonthly), ct);
        // This text becomes the Detail of the target's success result.
        return $"snapshot {result.SnapshotId} (+{result.BytesAdded} bytes)";
    }

    /// <summary>Map a persisted target row + secret stores to restic repo parms.</summary>
    public ResticRepoSpec BuildSpec(IConfiguration config, AppBackupTarget target)
    {
        // The password file path is built for every target, even before the type is checked.
        var passwordPath = TargetPasswordPath(config, target.Id);
        // A REST URL wins over an S3 endpoint, which wins over a plain path. The REST password is
        // resolved only when a username is set. For S3, an endpoint ending in '/' and a path of
        // '/bucket/app/' join as endpoint/bucket/app.
        return target.Type switch
        {
            "restic" when target.RestUrl is { } rest => new ResticRepoSpec(
                "rest", RepoUrl: rest, PasswordFile: passwordPath,
                AccessKey: null, SecretKey: null, Region: null, UsePathStyle: false, CaCertPath: null,
                RestUsername: target.RestUsername,
                RestPassword: target.RestUsername is null
                    ? null
                    : AppBackupTargetSecrets.ResolvePassword(config, target.Id, _logger)),
            "restic" when target.S3Endpoint is { } s3 => new ResticRepoSpec(
                "s3", RepoUrl: s3.TrimEnd('/') + "/" + target.Path.Trim('/'), PasswordFile: passwordPath,
                AccessKey: target.S3AccessKey, SecretKey: target.S3SecretKey,
                Region: target.S3Region, UsePathStyle: target.UsePathStyle, CaCertPath: null,
                RestUsername: null, RestPassword: null),
            // Restic's local backend can live on any mounted path (local or SMB).
            "restic" => new ResticRepoSpec(
                "local", RepoUrl: target.Path, PasswordFile: passwordPath,
                AccessKey: null, SecretKey: null, Region: null, UsePathStyle: false, CaCertPath: null,
                RestUsername: null, RestPassword: null),
            _ => throw new ArgumentException($"Target {target.Name} is not a restic target")
        };
    }

    /// <summary>
    /// Falls back to /data when MelneVex:DataPath is unset. The file sits in that path's config
    /// folder, under the name from AppBackupTargetSecrets.PasswordFileNameFor.
    /// </summary>
    public static string TargetPasswordPath(IConfiguration config, Guid targetId)
        => Path.Combine(config["MelneVex:DataPath"] ?? "/data", "config",
            AppBackupTargetSecrets.PasswordFileNameFor(targetId));
}
