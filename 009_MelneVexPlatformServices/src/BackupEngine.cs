/*
 * The platform backup engine: runs restic backups of the configured paths (on demand and once a
 * day at the configured hour while backups are enabled), applies the retention policy afterwards,
 * keeps the status the admin pages show, and runs restore jobs (whole platform, one app's folder,
 * or chosen paths) one at a time with step-by-step progress and cancellation. Settings live in the
 * system configuration under Backup:*.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>Scheduled and on-demand restic backups plus restore jobs.</summary>
public sealed class BackupEngine : BackgroundService
{
    private readonly IResticService _restic;
    private readonly SystemConfigService _config;
    private readonly IConfiguration _configuration;
    private readonly ILogger<BackupEngine> _logger;
    private readonly SemaphoreSlim _backupGate = new(1, 1);
    private readonly object _restoreLock = new();
    private CancellationTokenSource? _restoreCts;

    private DateTime? _lastBackupTime;
    private string _latestSnapshotId = "";
    private int _snapshotCount;
    private long? _totalSizeBytes;
    private string? _lastError;
    private volatile bool _running;

    public BackupEngine(IResticService restic, SystemConfigService config, IConfiguration configuration, ILogger<BackupEngine> logger)
    {
        _restic = restic;
        _config = config;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>Progress of the running or last restore job; null before the first one.</summary>
    public RestoreProgress? CurrentRestore { get; private set; }

    /// <summary>Whether scheduled backups run (Backup:Enabled in the system configuration).</summary>
    public bool IsEnabled => string.Equals(_config.GetAsync("Backup:Enabled"), "true", StringComparison.OrdinalIgnoreCase);

    public void SetEnabled(bool enabled)
    {
        _config.SetAsync("Backup:Enabled", enabled ? "true" : "false");
        _logger.LogInformation("[Backup] scheduled backups {State}", enabled ? "enabled" : "disabled");
    }

    public BackupStatusRecord GetStatus() => new(
        _lastBackupTime,
        _lastError is null,
        _latestSnapshotId,
        _snapshotCount,
        _totalSizeBytes,
        _lastError,
        _running,
        IsEnabled ? NextRun(DateTime.Now) : null);

    /// <summary>
    /// Runs one backup now: pre-hook, restic backup of the configured paths, post-hook, then the
    /// retention policy. Throws <see cref="InvalidOperationException"/> while another backup runs.
    /// </summary>
    public async Task TriggerBackupAsync(CancellationToken ct = default)
    {
        if (!await _backupGate.WaitAsync(0, ct))
            throw new InvalidOperationException("A backup is already running.");
        _running = true;
        try
        {
            await RunHookAsync("Backup:PreBackupHook", ct);
            BackupSummary? summary = null;
            var progress = new Progress<BackupProgressInfo>(p => { if (p.Summary is not null) summary = p.Summary; });
            var request = new BackupRequest(BackupPaths(), new List<string> { "melnevex" }, null);
            var repository = RepositoryConfig();
            if (repository.Type == "local" && !File.Exists(Path.Combine(repository.Path ?? "", "config")))
            {
                // First backup after setup: the local repository does not exist yet.
                _logger.LogInformation("[Backup] initialising the restic repository at {Path}", repository.Path);
                await _restic.InitRepositoryAsync(repository, ct);
            }
            try
            {
                await _restic.BackupAsync(request, progress, ct);
            }
            catch (InvalidOperationException ex) when (IsMissingRepository(ex))
            {
                // A remote repository that does not exist yet is created on the first backup.
                _logger.LogInformation("[Backup] initialising the restic repository");
                await _restic.InitRepositoryAsync(RepositoryConfig(), ct);
                await _restic.BackupAsync(request, progress, ct);
            }
            await RunHookAsync("Backup:PostBackupHook", ct);

            await _restic.ForgetAsync(new RetentionPolicy(
                null,
                ConfigInt("Backup:KeepDaily", 7),
                ConfigInt("Backup:KeepWeekly", 4),
                ConfigInt("Backup:KeepMonthly", 6),
                ConfigInt("Backup:KeepYearly", 1)), ct);

            var snapshots = await _restic.GetSnapshotsAsync(ct);
            _snapshotCount = snapshots.Count;
            _latestSnapshotId = snapshots.LastOrDefault()?.Id ?? "";
            _totalSizeBytes = summary?.TotalBytes ?? _totalSizeBytes;
            _lastBackupTime = DateTime.UtcNow;
            _lastError = null;
            _logger.LogInformation("[Backup] backup finished: snapshot {Snapshot}, {Count} snapshot(s) kept", _latestSnapshotId, _snapshotCount);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _lastError = ex.Message;
            _logger.LogError(ex, "[Backup] backup failed");
            throw;
        }
        finally
        {
            _running = false;
            _backupGate.Release();
        }
    }

    /// <summary>
    /// Runs a restore job. Mode "full" restores the whole snapshot, "app" the folder of
    /// <see cref="RestoreJobRequest.AppSlug"/>, "files" the given include paths; the target is
    /// <see cref="RestoreJobRequest.TargetPath"/> or the original location. Throws
    /// <see cref="ArgumentException"/> for a bad request and <see cref="InvalidOperationException"/>
    /// while another restore runs.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync(RestoreJobRequest request, CancellationToken ct = default)
    {
        var includes = request.Mode?.ToLowerInvariant() switch
        {
            "full" => new List<string>(),
            "app" => string.IsNullOrWhiteSpace(request.AppSlug)
                ? throw new ArgumentException("AppSlug is required for an app restore.")
                : new List<string> { Path.Combine(await _config.GetDefaultStorageRoot(), "apps", request.AppSlug) },
            "files" => request.IncludePaths is { Count: > 0 } paths && paths.All(p => !string.IsNullOrWhiteSpace(p))
                ? paths
                : throw new ArgumentException("IncludePaths are required for a files restore."),
            _ => throw new ArgumentException($"Unknown restore mode '{request.Mode}' (full, app or files)."),
        };

        CancellationTokenSource cts;
        lock (_restoreLock)
        {
            if (CurrentRestore is { IsRunning: true })
                throw new InvalidOperationException("A restore is already running.");
            _restoreCts?.Dispose();
            _restoreCts = cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            CurrentRestore = new RestoreProgress(true, "Resolve snapshot", 0, 3, new List<string>(), null);
        }

        var steps = new List<string>();
        try
        {
            var snapshotId = string.IsNullOrWhiteSpace(request.SnapshotId) ? "latest" : request.SnapshotId;
            Step(steps, $"Resolve snapshot {snapshotId}", "Restore");

            var target = string.IsNullOrWhiteSpace(request.TargetPath) ? "/" : request.TargetPath;
            await _restic.RestoreAsync(new RestoreRequest(snapshotId, target, includes), new Progress<BackupProgressInfo>(), cts.Token);
            Step(steps, includes.Count == 0 ? $"Restore snapshot to {target}" : $"Restore {string.Join(", ", includes)} to {target}", "Finish");

            Step(steps, "Finish", null);
            CurrentRestore = CurrentRestore! with { IsRunning = false, CurrentStep = null };
            return new RestoreResult(true, $"Restored snapshot {snapshotId}.", steps);
        }
        catch (OperationCanceledException)
        {
            CurrentRestore = CurrentRestore! with { IsRunning = false, Error = "Restore cancelled" };
            return new RestoreResult(false, "Restore cancelled.", steps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Backup] restore failed");
            CurrentRestore = CurrentRestore! with { IsRunning = false, Error = ex.Message };
            return new RestoreResult(false, ex.Message, steps);
        }
    }

    /// <summary>Cancels the running restore job, if any.</summary>
    public void CancelRestore()
    {
        lock (_restoreLock)
        {
            if (CurrentRestore is { IsRunning: true }) _restoreCts?.Cancel();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var next = NextRun(DateTime.Now);
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            if (DateTime.Now < next) continue;
            next = NextRun(DateTime.Now.AddMinutes(1));
            if (!IsEnabled) continue;
            try
            {
                await TriggerBackupAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning("[Backup] scheduled backup did not complete: {Message}", ex.Message);
            }
        }
    }

    /// <summary>The next local time at Backup:Schedule:Hour and :Minute (default 02:00) after
    /// <paramref name="now"/>.</summary>
    internal DateTime NextRun(DateTime now)
    {
        var at = now.Date.AddHours(ConfigInt("Backup:Schedule:Hour", 2)).AddMinutes(ConfigInt("Backup:Schedule:Minute", 0));
        return at > now ? at : at.AddDays(1);
    }

    private void Step(List<string> steps, string done, string? next)
    {
        steps.Add(done);
        CurrentRestore = CurrentRestore! with
        {
            CurrentStep = next,
            CompletedSteps = steps.Count,
            CompletedStepNames = new List<string>(steps),
        };
    }

    /// <summary>Backup:CustomPaths (comma or newline separated) or the platform data folder.</summary>
    private List<string> BackupPaths()
    {
        var custom = _config.GetAsync("Backup:CustomPaths");
        var paths = (custom ?? "").Split(new[] { ',', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (paths.Count == 0) paths.Add(_configuration["MelneVex:DataPath"] ?? "/data");
        return paths;
    }

    private static bool IsMissingRepository(Exception ex) =>
        ex.Message.Contains("unable to open config file", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("repository does not exist", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("Is there a repository", StringComparison.OrdinalIgnoreCase);

    /// <summary>The repository the Backup:* settings describe (same keys and defaults as ResticService).</summary>
    private BackupRepositoryConfig RepositoryConfig() => new(
        _config.GetAsync("Backup:Type") ?? "local",
        _config.GetAsync("Backup:Path") ?? "/data/backups/restic",
        _config.GetAsync("Backup:S3Endpoint"),
        _config.GetAsync("Backup:S3AccessKey"),
        _config.GetAsync("Backup:S3SecretKey"),
        _config.GetAsync("Backup:S3Region"),
        _config.GetAsync("Backup:UsePathStyle") == "true",
        _config.GetAsync("Backup:CaCertPath"));

    private int ConfigInt(string key, int fallback) =>
        int.TryParse(_config.GetAsync(key), out var v) ? v : fallback;

    private async Task RunHookAsync(string key, CancellationToken ct)
    {
        var command = _config.GetAsync(key);
        if (string.IsNullOrWhiteSpace(command)) return;
        var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(command);
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync(ct);
        await process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{key} exited {process.ExitCode}: {(await stderr).Trim()}");
    }
}
