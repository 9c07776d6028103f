/*
 * Wraps the restic command-line tool: each public method builds arguments through ResticArgs and
 * runs one restic process via RunAsync. RunAsync adds repository settings and credentials, reads
 * stdout and stderr concurrently, and throws ResticException on a non-zero exit. Backup parses
 * restic's JSON lines for progress and the final summary, retention runs forget then prune, and
 * listing deserialises JSON. Calls share no state beyond the logger.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public sealed class AppBackupResticClient(ILogger<AppBackupResticClient> logger) : IAppBackupResticClient
{
    public async Task EnsureInitializedAsync(ResticRepoSpec spec, CancellationToken ct)
    {
        try
        {
            // Init is attempted on every call, and only an "already initialized" failure is
            // swallowed, so repeated calls succeed while other failures still propagate.
            await RunAsync(spec, ResticArgs.Init(), ct);
        }
        catch (ResticException ex) when (IsAlreadyInitialized(ex))
        {
            logger.LogDebug("Repo {Repo} already initialized", spec.RepoUrl);
        }
    }

    public async Task<ResticBackupResult> BackupAsync(
        ResticRepoSpec spec, string path, IReadOnlyList<string> tags,
        IProgress<(double Percent, string CurrentFile)>? progress, CancellationToken ct)
    {
        ResticBackupResult? result = null;
        // The callback runs on the stdout reader task for each line starting with '{'. Each
        // summary message overwrites result, so the last one wins.
        await RunAsync(spec, ResticArgs.Backup([path], tags), ct, onJsonLine: line =>
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var msgType = root.TryGetProperty("message_type", out var mt) ? mt.GetString() : null;
            switch (msgType)
            {
                case "status":
                {
                    var done = root.TryGetProperty("bytes_done", out var bd) ? bd.GetInt64() : 0;
                    // A missing total_bytes defaults to 1, and a total of 0 reports 0%, avoiding
                    // division by zero; 512 of 2048 bytes reports 25.0.
                    var total = root.TryGetProperty("total_bytes", out var tb) ? tb.GetInt64() : 1;
                    var file = root.TryGetProperty("current_file", out var cf) ? cf.GetString() : null;
                    progress?.Report((total > 0 ? done / (double)total * 100.0 : 0, file!));
                    break;
                }
                case "summary":
                    result = new ResticBackupResult(
                        SnapshotId: root.TryGetProperty("snapshot_id", out var sid) ? sid.GetString() ?? "" : "",
                        TotalBytes: root.TryGetProperty("total_bytes_processed", out var tbp) ? tbp.GetInt64() : 0,
                        BytesAdded: root.TryGetProperty("data_added", out var da) ? da.GetInt64() : 0,
                        DurationSeconds: root.TryGetProperty("total_duration", out var td) ? td.GetDouble() : 0);
                    break;
            }
        });
        // A run that exits with 0 but emitted no summary still throws, so any returned result came
        // from a summary message.
        return result ?? throw new ResticException("restic backup finished without a summary message");
    }

    public async Task ApplyRetentionAsync(ResticRepoSpec spec, string tag, AppBackupRetention policy, CancellationToken ct)
    {
        // Forget only drops snapshot references for this tag and policy; prune afterwards frees
        // the data no snapshot references any more.
        await RunAsync(spec, ResticArgs.Forget(tag, policy), ct);
        await RunAsync(spec, ResticArgs.Prune(), ct);
    }

    public async Task<List<ResticSnapshotInfo>> GetSnapshotsAsync(ResticRepoSpec spec, string tag, CancellationToken ct)
    {
        var output = await RunAsync(spec, ResticArgs.Snapshots([tag]), ct);
        // Blank output yields an empty list, and so does a JSON null through the ?? fallback.
        if (string.IsNullOrWhiteSpace(output)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<ResticSnapshotInfo>>(output) ?? [];
        }
        catch (JsonException ex)
        {
            // Truncated or malformed output must not crash the caller —
            // log and return an empty listing.
            logger.LogWarning(ex, "Unparseable restic snapshots output for {Repo}", spec.RepoUrl);
            return [];
        }
    }

    public Task RestoreAsync(ResticRepoSpec spec, string snapshotId, string targetDir, CancellationToken ct)
        => RunAsync(spec, ResticArgs.Restore(snapshotId, targetDir), ct);

    /// <summary>
    /// This checks only the last stderr line, in any case, since that is all ResticException keeps.
    /// </summary>
    private static bool IsAlreadyInitialized(ResticException ex)
        => ex.Stderr.Contains("already initialized", StringComparison.OrdinalIgnoreCase)
        || ex.Stderr.Contains("config file already exists", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs restic, returns stdout. Each complete stdout line is also handed to
    /// <paramref name="onJsonLine"/> when it looks like a JSON object — that is
    /// how --json progress/summary messages are streamed.
    /// </summary>
    private async Task<string> RunAsync(
        ResticRepoSpec spec, IReadOnlyList<string> resticArgs,
        CancellationToken ct, Action<string>? onJsonLine = null)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "restic",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Global repository arguments come before the subcommand's. ArgumentList passes each item
        // as its own argument, so no shell quoting is involved.
        foreach (var arg in ResticArgs.Global(spec))
            startInfo.ArgumentList.Add(arg);
        foreach (var arg in resticArgs)
            startInfo.ArgumentList.Add(arg);

        // restic gets the password file's path through the environment, never the password itself
        // on the command line.
        startInfo.Environment["RESTIC_PASSWORD_FILE"] = spec.PasswordFile;
        if (spec.Backend == "s3")
        {
            // S3 backend credentials. restic reads these from the environment;
            // nothing is passed on the command line.
            if (spec.AccessKey is not null) startInfo.Environment["AWS_ACCESS_KEY_ID"] = spec.AccessKey;
            if (spec.SecretKey is not null) startInfo.Environment["AWS_SECRET_ACCESS_KEY"] = spec.SecretKey;
            if (spec.Region is not null) startInfo.Environment["AWS_DEFAULT_REGION"] = spec.Region;
            if (spec.UsePathStyle) startInfo.Environment["AWS_S3_FORCE_PATH_STYLE"] = "true";
        }
        if (spec.Backend == "rest" && spec.RestUsername is not null && spec.RestPassword is not null
            && spec.RepoUrl.Contains("://"))
        {
            // Basic auth rides the URL userinfo (percent-encoded username/password),
            // passed through the environment rather than the restic command line.
            var schemeEnd = spec.RepoUrl.IndexOf("://", StringComparison.Ordinal) + 3;
            startInfo.Environment["RESTIC_REPOSITORY"] = string.Concat(
                spec.RepoUrl[..schemeEnd],
                Uri.EscapeDataString(spec.RestUsername), ":", Uri.EscapeDataString(spec.RestPassword), "@",
                spec.RepoUrl[schemeEnd..]);
        }

        using var process = Process.Start(startInfo) ?? throw new ResticException("failed to start the restic process");
        // Cancellation kills restic and its child processes; any exception from Kill, such as when
        // the process has already exited, is ignored.
        using var cancelReg = ct.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });

        var stdoutLines = new List<string>();
        string? lastError = null;
        // Both pipes are drained concurrently so that neither fills up and stalls restic. Every
        // stdout line is kept, but only the most recent non-blank stderr line is retained (restic
        // ends its fatal message with a blank line).
        var stdoutTask = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                stdoutLines.Add(line);
                if (onJsonLine is not null && line.StartsWith('{'))
                    onJsonLine(line);
            }
        }, ct);
        var stderrTask = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync(ct) is { } line)
                if (!string.IsNullOrWhiteSpace(line)) lastError = line;
        }, ct);

        // The readers end when their streams close; waiting for the exit afterwards makes ExitCode
        // valid.
        await Task.WhenAll(stdoutTask, stderrTask);
        await process.WaitForExitAsync(ct);

        if (process.ExitCode != 0)
        {
            logger.LogError("restic {Args} failed (exit {Code}): {Error}",
                string.Join(' ', resticArgs), process.ExitCode, lastError);
            throw new ResticException($"restic failed (exit {process.ExitCode}): {lastError}")
            {
                Stderr = lastError ?? ""
            };
        }

        // ReadLineAsync has already stripped line endings, so the lines are rejoined with '\n'
        // into the text that snapshot listing parses as a single JSON document.
        return string.Join('\n', stdoutLines);
    }
}
