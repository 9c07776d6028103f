/*
 * Builds restic argument lists as plain string lists and never starts a process. Global turns a
 * ResticRepoSpec into the repository option, plus the CA bundle when one is set, and RepoUrl
 * resolves the backend-specific location for it. Every other ResticArgs method returns one
 * subcommand with its flags and shares no state, so the caller combines Global with whichever
 * command list it needs. The records carry repository settings, retention counts and parsed
 * results.
 */
using System;
using System.Collections.Generic;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Repository specification for a restic run:
/// <list type="bullet">
/// <item><c>Backend</c>: "local" | "s3" | "rest"</item>
/// <item><c>RepoUrl</c>: for local a path; for S3 the location, prefixed with "s3:"
/// when it lacks it; for rest a URL</item>
/// <item><c>PasswordFile</c>: path of the file holding the restic password</item>
/// <item><c>AccessKey</c>/<c>SecretKey</c>/<c>Region</c>/<c>UsePathStyle</c>: S3-only</item>
/// <item><c>CaCertPath</c>: CA bundle passed to restic as <c>--cacert</c></item>
/// <item><c>RestUsername</c>/<c>RestPassword</c>: HTTP basic auth for a REST server</item>
/// </list>
/// </summary>
public sealed record ResticRepoSpec(
    string Backend,
    string RepoUrl,
    string? PasswordFile,
    string? AccessKey,
    string? SecretKey,
    string? Region,
    bool UsePathStyle,
    string? CaCertPath,
    string? RestUsername,
    string? RestPassword);

/// <summary>Backup retention forwarded to <c>restic forget</c>.</summary>
public sealed record AppBackupRetention(int? KeepLast, int? KeepDaily, int? KeepWeekly, int? KeepMonthly);

/// <summary>Result of a restic backup run.</summary>
public sealed record ResticBackupResult(
    string SnapshotId,
    long TotalBytes,
    long BytesAdded,
    double DurationSeconds);

/// <summary>Snapshot metadata: id, time and tags.</summary>
public sealed record ResticSnapshotInfo(
    string Id,
    string Time,
    List<string> Tags);

/// <summary>
/// Pure argv constructors for restic; none of them spawns a process.
/// </summary>
public static class ResticArgs
{
    /// <summary>
    /// The backend match is exact and case-sensitive, so "S3" or "Local" throws. An s3 location
    /// gains the prefix only when it is missing: "bucket/data" becomes "s3:bucket/data", while
    /// "s3:bucket/data" is returned unchanged. A null RepoUrl with the s3 backend falls through to
    /// the ArgumentException.
    /// </summary>
    public static string RepoUrl(ResticRepoSpec spec) => spec.Backend switch
    {
        "local" => spec.RepoUrl,
        // The caller composes the full REST URL in RepoUrl.
        "rest" => spec.RepoUrl,
        "s3" when spec.RepoUrl is not null => spec.RepoUrl.StartsWith("s3:", StringComparison.Ordinal)
            ? spec.RepoUrl
            : $"s3:{spec.RepoUrl}",
        _ => throw new ArgumentException($"Unsupported restic backend '{spec.Backend}' (local|rest|s3)")
    };

    /// <summary>
    /// Global restic options: the repository and, when set, the CA bundle.
    /// </summary>
    public static List<string> Global(ResticRepoSpec spec)
    {
        var args = new List<string> { "--repo", RepoUrl(spec) };
        // A null CaCertPath leaves the option out entirely.
        if (spec.CaCertPath is { } ca)
        {
            args.AddRange(["--cacert", ca]);
        }
        return args;
    }

    public static List<string> Init() => ["init", "--json"];

    public static List<string> Snapshots(params string[] tags)
    {
        // With no tags this is just "snapshots --json"; each tag adds its own "--tag" pair.
        var args = new List<string> { "snapshots", "--json" };
        foreach (var tag in tags)
        {
            args.AddRange(["--tag", tag]);
        }
        return args;
    }

    public static List<string> Backup(IEnumerable<string> paths, IEnumerable<string> tags)
    {
        // Tags and "--json" come first and the paths are appended last as positional arguments.
        var args = new List<string> { "backup" };
        foreach (var tag in tags)
        {
            args.AddRange(["--tag", tag]);
        }
        args.Add("--json");
        args.AddRange(paths);
        return args;
    }

    public static List<string> Forget(string tag, AppBackupRetention policy)
    {
        // Each retention value that is set adds its flag, and null ones are skipped. For example,
        // KeepDaily 7 and KeepWeekly 4 give "forget --tag t --keep-daily 7 --keep-weekly 4". If
        // every value is null, the list is only "forget --tag t".
        var args = new List<string> { "forget", "--tag", tag };
        if (policy.KeepLast is { } keepLast)
        {
            args.AddRange(["--keep-last", keepLast.ToString()]);
        }
        if (policy.KeepDaily is { } keepDaily)
        {
            args.AddRange(["--keep-daily", keepDaily.ToString()]);
        }
        if (policy.KeepWeekly is { } keepWeekly)
        {
            args.AddRange(["--keep-weekly", keepWeekly.ToString()]);
        }
        if (policy.KeepMonthly is { } keepMonthly)
        {
            args.AddRange(["--keep-monthly", keepMonthly.ToString()]);
        }
        return args;
    }

    /// <summary>
    /// Prune is its own command, so forget only drops snapshots and space is reclaimed when this
    /// runs separately.
    /// </summary>
    public static List<string> Prune() => ["prune"];

    public static List<string> Restore(string snapshotId, string targetDir) =>
        ["restore", snapshotId, "--target", targetDir, "--json"];
}
