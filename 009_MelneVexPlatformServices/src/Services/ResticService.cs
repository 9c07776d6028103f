/*
 * Wraps the restic command-line tool. Each public operation builds an argument string and starts a
 * restic process aimed at the active repository. It then either returns stdout, or throws
 * InvalidOperationException carrying stderr when the exit code is non-zero. Repository settings
 * come from GetConfig, which reads the Backup keys of system config on every call. Backup and
 * restore go through RunResticWithProgressAsync, which turns restic's line-by-line JSON events into
 * IProgress reports, while the listing methods parse one JSON object per line. S3 credentials
 * reach restic through environment variables, and the password through one generated file shared
 * by every command.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Holds mutable cached repository settings, so all callers of one instance share whichever config
/// was set or resolved last.
/// </summary>
public class ResticService : IResticService
{
    private readonly ILogger<ResticService> _logger;
    private readonly SystemConfigService _configService;

    /// <summary>The repository password file, under the configured data path.</summary>
    private readonly string _passwordFilePath;

    public ResticService(ILogger<ResticService> logger, SystemConfigService configService, IConfiguration? configuration = null)
    {
        _logger = logger;
        _configService = configService;
        _passwordFilePath = Path.Combine(configuration?["MelneVex:DataPath"] ?? "/data", "config", "restic-password");
    }

    public async Task InitRepositoryAsync(BackupRepositoryConfig config, CancellationToken ct)
    {
        await RunResticAsync("init", config, ct);
        _logger.LogInformation("Restic repository initialized at {Path}", config.Path);
    }

    public async Task BackupAsync(BackupRequest request, IProgress<BackupProgressInfo>? progress, CancellationToken ct)
    {
        var config = GetConfig();
        // Each path is appended as its own quoted argument. With an empty Paths list the command
        // is just "backup" plus any flags.
        var args = "backup";

        foreach (var path in request.Paths)
        {
            args += $" {QuoteArg(path)}";
        }

        // A null Tags list makes the comparison false, so null and empty both add no --tag flags.
        if (request.Tags?.Count > 0)
        {
            foreach (var tag in request.Tags)
            {
                args += $" --tag {QuoteArg(tag)}";
            }
        }

        if (!string.IsNullOrEmpty(request.ExcludeFile))
        {
            args += $" --exclude-file={QuoteArg(request.ExcludeFile)}";
        }

        // Without --json, restic's output would not be line JSON, and RunResticWithProgressAsync
        // would skip every line and report no progress.
        args += " --json";

        await RunResticWithProgressAsync(args, config, progress, ct);
    }

    public async Task RestoreAsync(RestoreRequest request, IProgress<BackupProgressInfo>? progress, CancellationToken ct)
    {
        var config = GetConfig();
        // Snapshot id and target are quoted separately. Each include path becomes its own
        // --include flag, which limits the restore to those paths.
        var args = $"restore {QuoteArg(request.SnapshotId)} --target {QuoteArg(request.TargetPath)}";

        if (request.IncludePaths?.Count > 0)
        {
            foreach (var path in request.IncludePaths)
            {
                args += $" --include {QuoteArg(path)}";
            }
        }

        await RunResticWithProgressAsync(args, config, progress, ct);
    }

    public async Task<List<ResticSnapshot>> GetSnapshotsAsync(CancellationToken ct)
    {
        var config = GetConfig();
        var output = await RunResticAsync("snapshots --json", config, ct);
        // Blank output yields an empty list rather than a parse attempt.
        if (string.IsNullOrWhiteSpace(output))
        {
            return new List<ResticSnapshot>();
        }

        try
        {
            // The whole output is parsed as one JSON array. A parse failure is logged and returns
            // an empty list, while a non-zero restic exit has already thrown inside
            // RunResticAsync.
            var snapshots = JsonSerializer.Deserialize<List<ResticSnapshot>>(output, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return snapshots ?? new List<ResticSnapshot>();
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse restic snapshots output");
            return new List<ResticSnapshot>();
        }
    }

    public async Task CheckRepositoryAsync(CancellationToken ct)
    {
        var config = GetConfig();
        await RunResticAsync("check", config, ct);
        _logger.LogInformation("Restic repository check completed");
    }

    /// <summary>
    /// Runs restic forget + prune with retention policy.
    /// </summary>
    public async Task ForgetAsync(RetentionPolicy policy, CancellationToken ct)
    {
        var config = GetConfig();
        // Only rules with a value are added. For example, KeepLast 3 and KeepDaily 7 give "forget
        // --keep-last 3 --keep-daily 7 --prune". With no rules set, the command is just "forget
        // --prune".
        var args = "forget";

        if (policy.KeepLast.HasValue)
            args += $" --keep-last {policy.KeepLast.Value}";
        if (policy.KeepDaily.HasValue)
            args += $" --keep-daily {policy.KeepDaily.Value}";
        if (policy.KeepWeekly.HasValue)
            args += $" --keep-weekly {policy.KeepWeekly.Value}";
        if (policy.KeepMonthly.HasValue)
            args += $" --keep-monthly {policy.KeepMonthly.Value}";
        if (policy.KeepYearly.HasValue)
            args += $" --keep-yearly {policy.KeepYearly.Value}";

        args += " --prune";

        await RunResticAsync(args, config, ct);
        _logger.LogInformation("Restic forget+prune completed with policy");
    }

    /// <summary>
    /// Prunes stale data from the repository without forgetting snapshots.
    /// </summary>
    public async Task PruneAsync(CancellationToken ct)
    {
        var config = GetConfig();
        await RunResticAsync("prune", config, ct);
        _logger.LogInformation("Restic prune completed");
    }

    /// <summary>
    /// Lists files within a specific snapshot. Returns just paths.
    /// </summary>
    public async Task<List<string>> ListFilesAsync(string snapshotId, CancellationToken ct)
    {
        var config = GetConfig();
        var output = await RunResticAsync($"ls --json {QuoteArg(snapshotId)}", config, ct);
        if (string.IsNullOrWhiteSpace(output))
        {
            return new List<string>();
        }

        try
        {
            var paths = new List<string>();
            // Output is split per line and each line is parsed on its own. Lines lacking a "path"
            // property, or whose path is JSON null, add nothing.
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.TryGetProperty("path", out var pathElement))
                    {
                        var path = pathElement.GetString();
                        if (path != null)
                        {
                            paths.Add(path);
                        }
                    }
                }
                catch (JsonException)
                {
                    // Skip non-JSON lines (restic may output mixed content)
                }
            }
            return paths;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse restic ls output");
            return new List<string>();
        }
    }

    /// <summary>
    /// Lists files with structured metadata (path, type, size, mtime).
    /// Supports optional path prefix filtering.
    /// </summary>
    public async Task<List<ResticFileInfo>> ListFilesStructuredAsync(string snapshotId, string? pathPrefix, CancellationToken ct)
    {
        var config = GetConfig();
        var args = $"ls --json {QuoteArg(snapshotId)}";
        if (!string.IsNullOrEmpty(pathPrefix))
        {
            // The prefix is passed as an extra quoted positional argument after the snapshot id,
            // so restic lists only under that path.
            args += $" {QuoteArg(pathPrefix)}";
        }
        var output = await RunResticAsync(args, config, ct);
        if (string.IsNullOrWhiteSpace(output))
        {
            return new List<ResticFileInfo>();
        }

        var files = new List<ResticFileInfo>();
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                var path = root.TryGetProperty("path", out var p) ? p.GetString() : null;
                if (path == null) continue;

                // Missing fields fall back to type "file", size 0 and a null mtime. A JSON null
                // type makes GetString return null, which the constructor call replaces with
                // "file".
                var type = root.TryGetProperty("type", out var t) ? t.GetString() : "file";
                var size = root.TryGetProperty("size", out var s) ? s.GetInt64() : 0;
                var mtime = root.TryGetProperty("mtime", out var m) ? m.GetString() : null;

                files.Add(new ResticFileInfo(path, type ?? "file", size, mtime));
            }
            catch (JsonException)
            {
                // Skip non-JSON lines
            }
        }

        return files;
    }

    /// <summary>
    /// Copies snapshots to another restic repository using restic copy.
    /// </summary>
    public async Task CopyAsync(string targetRepo, BackupRepositoryConfig targetConfig, CancellationToken ct)
    {
        var config = GetConfig();
        // Built the same way as in CreateResticProcess. For example, type "s3" with endpoint
        // "minio:9000" and path "backups" gives "s3:minio:9000/backups". A local repository, or S3
        // without an endpoint, uses Path unchanged.
        var sourceRepoUri = config.Type.Equals("s3", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(config.S3Endpoint)
            ? $"s3:{config.S3Endpoint}/{config.Path}"
            : config.Path;

        var args = $"copy --repo {QuoteArg(targetRepo)} --json";
        // Source credentials go under the plain AWS names and target credentials under
        // RESTIC_-prefixed names, so the two sets stay apart in one environment.
        var psi = CreateResticProcessWithTarget(args, config, targetConfig);

        using var process = psi;
        process.Start();

        // Same completion handling as RunResticAsync: the output is read in full, and a non-zero
        // exit is logged and thrown with the stderr text.
        var outputTask = process.StandardOutput.ReadToEndAsync(ct);
        var errorTask = process.StandardError.ReadToEndAsync(ct);
        await WaitForResticAsync(process, Task.WhenAll(outputTask, errorTask), ct);
        var error = await errorTask;

        if (process.ExitCode != 0)
        {
            _logger.LogError("Restic copy failed (exit {Code}): {Error}", process.ExitCode, error);
            throw new InvalidOperationException($"Restic copy failed: {error}");
        }

        _logger.LogInformation("Restic copy to off-site repository completed");
    }

    // Internal helpers

    private BackupRepositoryConfig GetConfig()
    {
        // Resolve from system config on every call, so edits to the Backup keys apply at once
        var extra = _configService.GetConfig().ExtraProperties;
        // Each missing key falls back to a default: type "local", a fixed local path, and null for
        // the S3 fields and CA path.
        var type = extra.TryGetValue("Backup:Type", out var t) ? t : "local";
        var path = extra.TryGetValue("Backup:Path", out var p) ? p : "/data/backups/restic";
        var s3Endpoint = extra.TryGetValue("Backup:S3Endpoint", out var e) ? e : null;
        var s3AccessKey = extra.TryGetValue("Backup:S3AccessKey", out var ak) ? ak : null;
        var s3SecretKey = extra.TryGetValue("Backup:S3SecretKey", out var sk) ? sk : null;
        var s3Region = extra.TryGetValue("Backup:S3Region", out var r) ? r : null;
        // Only the exact lowercase string "true" enables path style. "True" or "1" give false.
        var usePathStyle = extra.TryGetValue("Backup:UsePathStyle", out var ps) && ps == "true";
        var caCertPath = extra.TryGetValue("Backup:CaCertPath", out var ca) ? ca : null;

        return new BackupRepositoryConfig(type, path, s3Endpoint, s3AccessKey, s3SecretKey, s3Region, usePathStyle, caCertPath);
    }

    /// <summary>
    /// Reads all of stdout and stderr together, then waits for exit, all cancellable through ct. It
    /// returns stdout only on exit code 0.
    /// </summary>
    private async Task<string> RunResticAsync(string args, BackupRepositoryConfig config, CancellationToken ct)
    {
        using var process = CreateResticProcess(args, config);
        process.Start();

        var outputTask = process.StandardOutput.ReadToEndAsync(ct);
        var errorTask = process.StandardError.ReadToEndAsync(ct);
        await WaitForResticAsync(process, Task.WhenAll(outputTask, errorTask), ct);
        var output = await outputTask;
        var error = await errorTask;

        if (process.ExitCode != 0)
        {
            _logger.LogError("Restic command failed (exit {Code}): {Error}", process.ExitCode, error);
            throw new InvalidOperationException($"Restic command failed: {error}");
        }

        return output;
    }

    private async Task RunResticWithProgressAsync(string args, BackupRepositoryConfig config, IProgress<BackupProgressInfo>? progress, CancellationToken ct)
    {
        using var process = CreateResticProcess(args, config);
        process.Start();

        // Keeps only the last stderr line. It is written by the background reader and read after
        // both readers finish, to build the failure message.
        string? lastError = null;

        // Read stderr in background for error capture
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            // Draining stderr alongside stdout means the child process is not left blocked writing
            // to an unread pipe.
            while ((line = await process.StandardError.ReadLineAsync(ct)) != null)
            {
                lastError = line;
                _logger.LogDebug("restic stderr: {Line}", line);
            }
        }, ct);

        // Parse JSON events from stdout
        var stdoutTask = Task.Run(async () =>
        {
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync(ct)) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    // A line without message_type becomes "" and matches no case, so it is
                    // ignored, like any unknown type.
                    var msgType = root.TryGetProperty("message_type", out var mt) ? mt.GetString() ?? "" : "";

                    switch (msgType)
                    {
                        case "status":
                            // Progress update
                            var progressInfo = ParseStatusMessage(root);
                            // Reports go out from the background reader thread, so the IProgress
                            // handler must cope with being called off the caller's context.
                            progress?.Report(progressInfo);
                            break;
                        case "summary":
                            // Final summary
                            var summary = ParseSummaryMessage(root);
                            progress?.Report(summary);
                            break;
                        case "error":
                            // Error message
                            var errorInfo = ParseErrorMessage(root);
                            progress?.Report(errorInfo);
                            break;
                    }
                }
                catch (JsonException)
                {
                    // Skip non-JSON lines
                }
            }
        }, ct);

        // Both streams must hit end-of-file before checking the exit code, so every event is
        // reported first.
        await WaitForResticAsync(process, Task.WhenAll(stdoutTask, stderrTask), ct);

        if (process.ExitCode != 0)
        {
            // lastError can be null if restic wrote nothing to stderr, giving a message with only
            // the exit code.
            throw new InvalidOperationException($"Restic command failed (exit {process.ExitCode}): {lastError}");
        }
    }

    /// <summary>
    /// Waits for the given stream reads, then for restic to exit; when ct cancels the wait, restic
    /// and its child processes are killed before the cancellation reaches the caller.
    /// </summary>
    private static async Task WaitForResticAsync(Process process, Task reads, CancellationToken ct)
    {
        try
        {
            await reads;
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
    }

    private Process CreateResticProcess(string args, BackupRepositoryConfig config)
    {
        var repoUri = config.Type.Equals("s3", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(config.S3Endpoint)
            ? $"s3:{config.S3Endpoint}/{config.Path}"
            : config.Path;

        // The repository URI is quoted and placed before the operation arguments on every command.
        var fullArgs = $"--repo {QuoteArg(repoUri)} {args}";

        var psi = new ProcessStartInfo
        {
            FileName = "restic",
            Arguments = fullArgs,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Password via file (more secure than env var for process listing)
        var passwordFile = CreatePasswordFile();
        // Every command points at the same password file, which is generated on the first call if
        // absent.
        psi.Environment["RESTIC_PASSWORD_FILE"] = passwordFile;

        // S3 credentials
        if (config.Type.Equals("s3", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(config.S3AccessKey))
                psi.Environment["AWS_ACCESS_KEY_ID"] = config.S3AccessKey;
            if (!string.IsNullOrEmpty(config.S3SecretKey))
                psi.Environment["AWS_SECRET_ACCESS_KEY"] = config.S3SecretKey;
            if (!string.IsNullOrEmpty(config.S3Region))
                psi.Environment["AWS_DEFAULT_REGION"] = config.S3Region;
            // The variable is only added when path style is on. Otherwise it is left unset, not
            // set to "false".
            if (config.UsePathStyle)
                psi.Environment["AWS_S3_FORCE_PATH_STYLE"] = "true";
        }

        // Custom CA cert for off-site endpoints
        if (!string.IsNullOrEmpty(config.CaCertPath))
        {
            // Set for any repository type whenever a CA path is configured.
            psi.Environment["RESTIC_CACERT"] = config.CaCertPath;
        }

        return new Process { StartInfo = psi };
    }

    private Process CreateResticProcessWithTarget(string args, BackupRepositoryConfig sourceConfig, BackupRepositoryConfig targetConfig)
    {
        var sourceRepoUri = sourceConfig.Type.Equals("s3", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(sourceConfig.S3Endpoint)
            ? $"s3:{sourceConfig.S3Endpoint}/{sourceConfig.Path}"
            : sourceConfig.Path;

        // Appends the source repository as --from-repo after the given arguments.
        var fullArgs = $"{args} --from-repo {QuoteArg(sourceRepoUri)}";

        var psi = new ProcessStartInfo
        {
            FileName = "restic",
            Arguments = fullArgs,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        var passwordFile = CreatePasswordFile();
        psi.Environment["RESTIC_PASSWORD_FILE"] = passwordFile;
        // Both the source and the target are given the same password file, so a copy assumes both
        // repositories use this one password.
        psi.Environment["RESTIC_FROM_PASSWORD_FILE"] = passwordFile;

        // Source credentials
        if (sourceConfig.Type.Equals("s3", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(sourceConfig.S3AccessKey))
                psi.Environment["AWS_ACCESS_KEY_ID"] = sourceConfig.S3AccessKey;
            if (!string.IsNullOrEmpty(sourceConfig.S3SecretKey))
                psi.Environment["AWS_SECRET_ACCESS_KEY"] = sourceConfig.S3SecretKey;
            if (!string.IsNullOrEmpty(sourceConfig.S3Region))
                psi.Environment["AWS_DEFAULT_REGION"] = sourceConfig.S3Region;
            if (sourceConfig.UsePathStyle)
                psi.Environment["AWS_S3_FORCE_PATH_STYLE"] = "true";
        }

        // Target credentials
        if (targetConfig.Type.Equals("s3", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(targetConfig.S3AccessKey))
                psi.Environment["RESTIC_AWS_ACCESS_KEY_ID"] = targetConfig.S3AccessKey;
            if (!string.IsNullOrEmpty(targetConfig.S3SecretKey))
                psi.Environment["RESTIC_AWS_SECRET_ACCESS_KEY"] = targetConfig.S3SecretKey;
            if (!string.IsNullOrEmpty(targetConfig.S3Region))
                psi.Environment["RESTIC_AWS_DEFAULT_REGION"] = targetConfig.S3Region;
            if (targetConfig.UsePathStyle)
                psi.Environment["RESTIC_AWS_S3_FORCE_PATH_STYLE"] = "true";
        }

        // CA certs (source + target)
        if (!string.IsNullOrEmpty(sourceConfig.CaCertPath))
            psi.Environment["RESTIC_CACERT"] = sourceConfig.CaCertPath;
        // The source CA goes in RESTIC_CACERT and the target CA in RESTIC_CACERT2, each set only
        // when configured.
        if (!string.IsNullOrEmpty(targetConfig.CaCertPath))
            psi.Environment["RESTIC_CACERT2"] = targetConfig.CaCertPath;

        return new Process { StartInfo = psi };
    }

    /// <summary>
    /// Wraps a value in double quotes so it reaches restic as one argument. Null becomes "". For
    /// example, a"b becomes "a\"b", and dir\ becomes "dir\\".
    /// </summary>
    private static string QuoteArg(string? value)
    {
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in value ?? string.Empty)
        {
            // Backslashes are only counted here, since how many to emit depends on what follows
            // them.
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            if (ch == '"')
                sb.Append('\\', backslashes * 2 + 1);
            else
                sb.Append('\\', backslashes);

            backslashes = 0;
            sb.Append(ch);
        }
        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Generates the password only when the file is absent: 32 random bytes, Base64-encoded into a
    /// 44-character string. An existing file is reused as is. Replacing it would give a new
    /// password that no longer opens repositories made with the old one.
    /// </summary>
    private string CreatePasswordFile()
    {
        var passwordFilePath = _passwordFilePath;
        if (!File.Exists(passwordFilePath))
        {
            var dir = Path.GetDirectoryName(passwordFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var bytes = new byte[32];
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            var password = Convert.ToBase64String(bytes);
            File.WriteAllText(passwordFilePath, password);
            // Narrows the file to owner read/write. Any failure, such as on a platform without
            // Unix modes, is ignored and leaves default permissions.
            try { new FileInfo(passwordFilePath).UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite; } catch { }
        }
        return passwordFilePath;
    }

    private static BackupProgressInfo ParseStatusMessage(JsonElement root)
    {
        // Fields absent from a status event stay null instead of defaulting to 0.
        var bytesDone = root.TryGetProperty("bytes_done", out var bd) ? (long?)bd.GetInt64() : null;
        var totalBytes = root.TryGetProperty("total_bytes", out var tb) ? (long?)tb.GetInt64() : null;
        double? percent = null;
        if (bytesDone.HasValue && totalBytes.HasValue && totalBytes.Value > 0)
        {
            // For example, bytes_done 50 and total_bytes 200 give 25.0. A missing or zero total
            // leaves the percent null, so there is no division by zero.
            percent = (double)bytesDone.Value / totalBytes.Value * 100.0;
        }
        // Read as a double and truncated toward zero, so 1234.9 becomes 1234.
        var speed = root.TryGetProperty("bytes_per_second", out var bps) ? (long?)(long)bps.GetDouble() : null;
        var currentFile = root.TryGetProperty("current_file", out var cf) ? cf.GetString() : null;

        return new BackupProgressInfo(
            MessageType: "status",
            Status: "in_progress",
            BytesDone: bytesDone,
            TotalBytes: totalBytes,
            Percent: percent,
            Speed: speed,
            CurrentFile: currentFile,
            Error: null,
            Summary: null);
    }

    private static BackupProgressInfo ParseSummaryMessage(JsonElement root)
    {
        // Missing summary fields count as 0. The report always claims 100 percent, with both
        // BytesDone and TotalBytes set to the processed bytes.
        var bytesProcessed = root.TryGetProperty("total_bytes_processed", out var btp) ? btp.GetInt64() : 0;
        var dataAdded = root.TryGetProperty("data_added", out var da) ? da.GetInt64() : 0;
        var filesNew = root.TryGetProperty("files_new", out var fn) ? fn.GetInt32() : 0;
        var filesChanged = root.TryGetProperty("files_changed", out var fc) ? fc.GetInt32() : 0;
        var filesUnmodified = root.TryGetProperty("files_unmodified", out var fu) ? fu.GetInt32() : 0;
        var dirsNew = root.TryGetProperty("dirs_new", out var dn) ? dn.GetInt32() : 0;
        var dirsChanged = root.TryGetProperty("dirs_changed", out var dc) ? dc.GetInt32() : 0;
        var dirsUnmodified = root.TryGetProperty("dirs_unmodified", out var du) ? du.GetInt32() : 0;
        var duration = root.TryGetProperty("total_duration", out var td) ? td.GetDouble() : 0;

        var summary = new BackupSummary(
            TotalBytes: bytesProcessed,
            BytesAdded: dataAdded,
            FilesNew: filesNew,
            FilesChanged: filesChanged,
            FilesUnmodified: filesUnmodified,
            DirsNew: dirsNew,
            DirsChanged: dirsChanged,
            DirsUnmodified: dirsUnmodified,
            Duration: duration);

        return new BackupProgressInfo(
            MessageType: "summary",
            Status: "completed",
            BytesDone: bytesProcessed,
            TotalBytes: bytesProcessed,
            Percent: 100.0,
            Speed: null,
            CurrentFile: null,
            Error: null,
            Summary: summary);
    }

    private static BackupProgressInfo ParseErrorMessage(JsonElement root)
    {
        // Falls back to "Unknown error" when the event has no error property.
        var error = root.TryGetProperty("error", out var e) ? e.GetString() : "Unknown error";

        return new BackupProgressInfo(
            MessageType: "error",
            Status: "error",
            BytesDone: null,
            TotalBytes: null,
            Percent: null,
            Speed: null,
            CurrentFile: null,
            Error: error,
            Summary: null);
    }
}
