/*
 * Manages the device's local name service: it reads interface addresses from `ip -j addr`, edits
 * the dnsmasq config and hosts files under $HOME/app/common/dnsmasq, and starts or stops
 * avahi-daemon through BashExecutor. ApplyWithFailsafeAsync wraps any change. It copies those
 * files plus /etc/avahi/hosts and /etc/hostname into a folder named by the backup id, runs the
 * caller's action, and restores the copies if the action fails or throws. On success a background
 * task waits 120 seconds, then rolls back or deletes the copies depending on a local health
 * request. A backup folder that still exists marks a pending change, and confirming deletes it so
 * the delayed check finds nothing to do.
 */
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public class NetworkService
{
    private readonly OledService _oledService;
    private readonly ILogger<NetworkService> _logger;
    /// <summary>
    /// Root for the per-change backup folders; GetBackupPath accepts only ids that name a direct
    /// child of it.
    /// </summary>
    private readonly string _backupDir;

    public NetworkService(OledService oledService, ILogger<NetworkService> logger)
    {
        _oledService = oledService;
        _logger = logger;

        // Falls back to /home/<user> when HOME is unset, the same derivation every path in this
        // class repeats.
        var home = Environment.GetEnvironmentVariable("HOME") ?? "/home/" + Environment.UserName;
        _backupDir = Path.Combine(home, "app", "common", "network-backup");
    }

    /// <summary>
    /// Parses the JSON array printed by `ip -j addr show`, skipping unnamed entries and loopback.
    /// Any failure, including malformed JSON, is logged and returns the interfaces collected so
    /// far.
    /// </summary>
    public async Task<List<NetworkInterfaceInfo>> GetNetworkInterfacesAsync()
    {
        var interfaces = new List<NetworkInterfaceInfo>();

        try
        {
            // stderr is discarded so only JSON reaches the parser; empty output gives an empty
            // list.
            var json = await BashExecutor.RunAsync("ip -j addr show 2>/dev/null");

            if (!string.IsNullOrEmpty(json))
            {
                var doc = System.Text.Json.JsonDocument.Parse(json);
                foreach (var iface in doc.RootElement.EnumerateArray())
                {
                    var name = iface.TryGetProperty("ifname", out var n) ? n.GetString() ?? "" : "";
                    if (string.IsNullOrEmpty(name) || name == "lo") continue;

                    var state = iface.TryGetProperty("operstate", out var s) ? s.GetString() ?? "" : "";
                    var ipAddress = "";

                    if (iface.TryGetProperty("addr_info", out var addrs) && addrs.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var a in addrs.EnumerateArray())
                        {
                            var family = a.TryGetProperty("family", out var f) ? f.GetString() ?? "" : "";
                            // Only the first inet entry is taken and inet6 entries are ignored, so
                            // an interface with no IPv4 address reports an empty IpAddress.
                            if (family == "inet")
                            {
                                ipAddress = a.TryGetProperty("local", out var l) ? l.GetString() ?? "" : "";
                                break;
                            }
                        }
                    }

                    interfaces.Add(new NetworkInterfaceInfo
                    {
                        Name = name,
                        State = state,
                        IpAddress = ipAddress
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting network interfaces: {Message}", ex.Message);
        }

        return interfaces;
    }

    /// <summary>
    /// Returns the raw file text, or an empty string when the file does not exist; read errors
    /// reach the caller because this method has no catch.
    /// </summary>
    public async Task<string> GetDnsmasqConfigAsync()
    {
        var home = Environment.GetEnvironmentVariable("HOME") ?? "/home/" + Environment.UserName;
        var configPath = Path.Combine(home, "app", "common", "dnsmasq", "dnsmasq.conf");

        if (File.Exists(configPath))
        {
            return await File.ReadAllTextAsync(configPath);
        }

        return "";
    }

    /// <summary>
    /// Replaces the whole config with content, creating the dnsmasq directory first, and logs and
    /// returns false on any I/O failure. It does not reload dnsmasq; ReloadDnsmasqAsync does that
    /// separately.
    /// </summary>
    public async Task<bool> UpdateDnsmasqConfigAsync(string content)
    {
        try
        {
            var home = Environment.GetEnvironmentVariable("HOME") ?? "/home/" + Environment.UserName;
            var configPath = Path.Combine(home, "app", "common", "dnsmasq", "dnsmasq.conf");

            var dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            await File.WriteAllTextAsync(configPath, content);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating dnsmasq config: {Message}", ex.Message);
            return false;
        }
    }

    public async Task<bool> ReloadDnsmasqAsync()
    {
        try
        {
            // The output is discarded, so true means only that RunAsync did not throw.
            await BashExecutor.RunAsync("sudo systemctl reload dnsmasq 2>&1");
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<List<DnsEntry>> GetDnsEntriesAsync()
    {
        var entries = new List<DnsEntry>();

        try
        {
            var home = Environment.GetEnvironmentVariable("HOME") ?? "/home/" + Environment.UserName;
            var hostsPath = Path.Combine(home, "app", "common", "dnsmasq", "hosts");

            if (File.Exists(hostsPath))
            {
                var lines = await File.ReadAllLinesAsync(hostsPath);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;

                    var parts = line.Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        entries.Add(new DnsEntry
                        {
                            IpAddress = parts[0],
                            Hostname = parts[1]
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting DNS entries: {Message}", ex.Message);
        }

        return entries;
    }

    /// <summary>
    /// Appends a tab-separated line without looking for an existing hostname, so adding nas twice
    /// leaves two entries. The directory is created if missing.
    /// </summary>
    public async Task<bool> AddDnsEntryAsync(string ipAddress, string hostname)
    {
        try
        {
            var home = Environment.GetEnvironmentVariable("HOME") ?? "/home/" + Environment.UserName;
            var hostsPath = Path.Combine(home, "app", "common", "dnsmasq", "hosts");

            var dir = Path.GetDirectoryName(hostsPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            await File.AppendAllTextAsync(hostsPath, $"{ipAddress}\t{hostname}\n");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites the file, keeping every line whose second field differs from hostname; lines with
    /// fewer than two fields always survive. Every matching line is removed. The method returns
    /// true even when nothing matched, and false only when the file is missing or I/O throws.
    /// </summary>
    public async Task<bool> RemoveDnsEntryAsync(string hostname)
    {
        try
        {
            var home = Environment.GetEnvironmentVariable("HOME") ?? "/home/" + Environment.UserName;
            var hostsPath = Path.Combine(home, "app", "common", "dnsmasq", "hosts");

            if (!File.Exists(hostsPath)) return false;

            var lines = (await File.ReadAllLinesAsync(hostsPath))
                .Where(l =>
                {
                    var parts = l.Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                    return parts.Length < 2 || parts[1] != hostname;
                })
                .ToList();

            await File.WriteAllLinesAsync(hostsPath, lines);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> IsMdnsEnabledAsync()
    {
        try
        {
            var output = await BashExecutor.RunAsync("systemctl is-active avahi-daemon 2>/dev/null");
            // True only when the trimmed output is exactly "active"; any other state or a thrown
            // error gives false.
            return output.Trim() == "active";
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> EnableMdnsAsync()
    {
        try
        {
            // Enabling covers later boots and starting covers the running system; true means
            // neither command threw.
            await BashExecutor.RunAsync("sudo systemctl enable avahi-daemon 2>&1");
            await BashExecutor.RunAsync("sudo systemctl start avahi-daemon 2>&1");
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DisableMdnsAsync()
    {
        try
        {
            // The reverse order of EnableMdnsAsync: the daemon is stopped now, then disabled at
            // boot.
            await BashExecutor.RunAsync("sudo systemctl stop avahi-daemon 2>&1");
            await BashExecutor.RunAsync("sudo systemctl disable avahi-daemon 2>&1");
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<NetworkFailsafeResult> ApplyWithFailsafeAsync(string description, Func<Task<bool>> applyAction)
    {
        // The yyyyMMdd-HHmmss id makes the descending name sort in ListBackupsAsync return the
        // newest change first. Calls within the same second share one folder.
        var backupId = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var result = new NetworkFailsafeResult { BackupId = backupId };

        try
        {
            // The backup must come before the action so that RollbackAsync has something to
            // restore. If the backup throws, the catch still tries a rollback from whatever was
            // written.
            await CreateBackupAsync(backupId);
            await _oledService.DisplayAsync("NET CHANGE", description);

            // applyAction reports failure by returning false; if it throws instead, the catch
            // below handles it.
            var success = await applyAction();

            if (!success)
            {
                var rolledBack = await RollbackAsync(backupId);
                result.Success = false;
                result.Message = rolledBack
                    ? $"Change failed, automatically rolled back"
                    : $"Change failed, rollback failed";
                await _oledService.DisplayAsync(rolledBack ? "ROLLBACK" : "ROLLBACK FAIL", description);
                return result;
            }

            // Does not wait for the check. The result reports its timeout so the caller can
            // confirm before it fires.
            var failsafeResult = await ScheduleFailsafeCheckAsync(backupId, description);
            result.Success = true;
            result.Message = $"Change applied. Failsafe check in {failsafeResult.TimeoutSeconds}s";
            result.FailsafeActive = true;
            result.FailsafeTimeoutSeconds = failsafeResult.TimeoutSeconds;

            return result;
        }
        catch (Exception ex)
        {
            // The nested try logs a failed rollback, so the original error message still reaches
            // the result and the display.
            var rolledBack = false;
            try
            {
                rolledBack = await RollbackAsync(backupId);
            }
            catch (Exception rollbackEx)
            {
                _logger.LogError(rollbackEx, "Failed to rollback network changes: {Message}", rollbackEx.Message);
            }

            result.Success = false;
            result.Message = rolledBack
                ? $"Error: {ex.Message}. Rolled back."
                : $"Error: {ex.Message}. Rollback failed.";
            await _oledService.DisplayAsync("NET ERROR", rolledBack ? "Rolled back" : "Rollback failed");
            return result;
        }
    }

    public async Task ConfirmChangeAsync(string backupId)
    {
        // Deleting the backup folder is what stops the pending check, because the background task
        // returns early when the folder is gone.
        await CancelFailsafeCheckAsync(backupId);
        await CleanupBackupAsync(backupId);

        await _oledService.DisplayAsync("NET OK", "Change confirmed");
        _logger.LogInformation("NetworkFailsafe: Change confirmed, backup {BackupId} cleaned up", backupId);
    }

    /// <summary>
    /// Throws ArgumentException for an id that resolves outside the backup root. Local dnsmasq
    /// files are copied directly. The /etc files are read with cat and written into the folder, and
    /// a failure there is only logged, so one unreadable file does not stop the backup. Sources
    /// that do not exist are skipped, and a rollback then leaves those targets unchanged.
    /// </summary>
    public async Task CreateBackupAsync(string backupId)
    {
        Directory.CreateDirectory(_backupDir);

        var backupPath = GetBackupPath(backupId)
            ?? throw new ArgumentException("Invalid backup id", nameof(backupId));
        Directory.CreateDirectory(backupPath);

        var home = Environment.GetEnvironmentVariable("HOME") ?? "/home/" + Environment.UserName;

        var dnsmasqConfig = Path.Combine(home, "app", "common", "dnsmasq", "dnsmasq.conf");
        if (File.Exists(dnsmasqConfig))
        {
            File.Copy(dnsmasqConfig, Path.Combine(backupPath, "dnsmasq.conf"), overwrite: true);
        }

        var hostsFile = Path.Combine(home, "app", "common", "dnsmasq", "hosts");
        if (File.Exists(hostsFile))
        {
            File.Copy(hostsFile, Path.Combine(backupPath, "hosts"), overwrite: true);
        }

        var avahiHostsFile = "/etc/avahi/hosts";
        if (File.Exists(avahiHostsFile))
        {
            try
            {
                var content = await BashExecutor.RunAsync($"cat {avahiHostsFile}");
                await File.WriteAllTextAsync(Path.Combine(backupPath, "avahi-hosts"), content);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to backup avahi hosts: {Message}", ex.Message);
            }
        }

        var hostnameFile = "/etc/hostname";
        if (File.Exists(hostnameFile))
        {
            try
            {
                var content = await BashExecutor.RunAsync($"cat {hostnameFile}");
                await File.WriteAllTextAsync(Path.Combine(backupPath, "hostname"), content);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to backup hostname: {Message}", ex.Message);
            }
        }

        _logger.LogInformation("NetworkFailsafe: Backup created: {BackupId}", backupId);
    }

    /// <summary>
    /// Returns false without changing anything for an unknown or rejected id. Restores the local
    /// files and reloads dnsmasq, then restores the /etc files. The first exception stops the
    /// remaining steps and gives false, and steps already done stay applied.
    /// </summary>
    public async Task<bool> RollbackAsync(string backupId)
    {
        var backupPath = GetBackupPath(backupId);

        if (backupPath == null || !Directory.Exists(backupPath))
        {
            _logger.LogWarning("NetworkFailsafe: Backup not found: {BackupId}", backupId);
            return false;
        }

        var home = Environment.GetEnvironmentVariable("HOME") ?? "/home/" + Environment.UserName;
        var success = true;

        try
        {
            var dnsmasqBackup = Path.Combine(backupPath, "dnsmasq.conf");
            if (File.Exists(dnsmasqBackup))
            {
                var dnsmasqConfig = Path.Combine(home, "app", "common", "dnsmasq", "dnsmasq.conf");
                File.Copy(dnsmasqBackup, dnsmasqConfig, overwrite: true);
            }

            var hostsBackup = Path.Combine(backupPath, "hosts");
            if (File.Exists(hostsBackup))
            {
                var hostsFile = Path.Combine(home, "app", "common", "dnsmasq", "hosts");
                File.Copy(hostsBackup, hostsFile, overwrite: true);
            }

            await BashExecutor.RunAsync("sudo systemctl reload dnsmasq 2>&1");

            var avahiHostsBackup = Path.Combine(backupPath, "avahi-hosts");
            if (File.Exists(avahiHostsBackup))
            {
                var content = await File.ReadAllTextAsync(avahiHostsBackup);
                // The content is staged in a temp file because the /etc target is written only
                // through the sudo cp command; avahi-daemon is restarted only if that copy
                // succeeds.
                var tempFile = Path.GetTempFileName();
                await File.WriteAllTextAsync(tempFile, content);
                await BashExecutor.RunAsync($"sudo cp {tempFile} /etc/avahi/hosts && sudo systemctl restart avahi-daemon 2>&1");
                File.Delete(tempFile);
            }

            var hostnameBackup = Path.Combine(backupPath, "hostname");
            if (File.Exists(hostnameBackup))
            {
                var content = await File.ReadAllTextAsync(hostnameBackup);
                // The hostname is trimmed, so the file under /etc gets no trailing newline.
                var hostname = content.Trim();
                var tempFile = Path.GetTempFileName();
                await File.WriteAllTextAsync(tempFile, hostname);
                await BashExecutor.RunAsync($"sudo cp {tempFile} /etc/hostname 2>&1");
                File.Delete(tempFile);
            }

            _logger.LogInformation("NetworkFailsafe: Rollback completed: {BackupId}", backupId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "NetworkFailsafe: Rollback failed: {Message}", ex.Message);
            success = false;
        }

        return success;
    }

    /// <summary>
    /// Does nothing for an unknown or rejected id; otherwise removes the folder and all of its
    /// contents.
    /// </summary>
    public async Task CleanupBackupAsync(string backupId)
    {
        var backupPath = GetBackupPath(backupId);
        if (backupPath != null && Directory.Exists(backupPath))
        {
            Directory.Delete(backupPath, recursive: true);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Resolves the id against the normalized backup root and accepts it only if the resolved
    /// path's parent is exactly that root, compared ordinally. For example, "abc" maps to
    /// &lt;root&gt;/abc, while "../x" or "a/b" resolves elsewhere and gives null. A null or empty
    /// id resolves to the root itself, whose parent is not the root, so null is returned.
    /// </summary>
    private string? GetBackupPath(string backupId)
    {
        var baseDir = Path.GetFullPath(_backupDir).TrimEnd(Path.DirectorySeparatorChar);
        var backupPath = Path.GetFullPath(Path.Combine(baseDir, backupId ?? ""));
        var parent = Path.GetDirectoryName(backupPath);
        return string.Equals(parent, baseDir, StringComparison.Ordinal) ? backupPath : null;
    }

    public async Task<List<string>> ListBackupsAsync()
    {
        if (!Directory.Exists(_backupDir))
        {
            return new List<string>();
        }

        // Any folder in the root is listed, not only timestamp ids; for timestamp names the
        // descending order puts the newest first.
        var backups = Directory.GetDirectories(_backupDir)
            .Select(d => Path.GetFileName(d))
            .OrderByDescending(d => d)
            .ToList();

        return backups;
    }

    /// <summary>
    /// The task is discarded, so its outcome shows only in the logs and on the display. After the
    /// delay it stops if the backup folder is gone. Otherwise the change is kept only when the
    /// output contains "ok" and not "FAIL"; anything else triggers a rollback.
    /// </summary>
    private async Task<FailsafeCheckResult> ScheduleFailsafeCheckAsync(string backupId, string description)
    {
        var timeoutSeconds = 120;

        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));

            try
            {
                var backupPath = Path.Combine(_backupDir, backupId);
                if (!Directory.Exists(backupPath))
                {
                    return;
                }

                _logger.LogWarning("NetworkFailsafe: Failsafe triggered for: {Description}", description);

                // Because of the `|| echo`, any curl failure, including an HTTP error status under
                // -f, yields "FAIL" as text.
                var healthCheck = await BashExecutor.RunAsync("curl -sf http://localhost:5001/health 2>/dev/null || echo FAIL");

                if (healthCheck.Contains("FAIL") || !healthCheck.Contains("ok"))
                {
                    _logger.LogError("NetworkFailsafe: Health check failed, rolling back...");
                    var rolledBack = await RollbackAsync(backupId);
                    await _oledService.DisplayAsync(rolledBack ? "AUTO ROLLBACK" : "ROLLBACK FAIL", description);
                }
                else
                {
                    _logger.LogInformation("NetworkFailsafe: Health check passed, keeping changes");
                    await CleanupBackupAsync(backupId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "NetworkFailsafe: Failsafe check error: {Message}", ex.Message);
            }
        });

        return new FailsafeCheckResult { TimeoutSeconds = timeoutSeconds };
    }

    /// <summary>
    /// Status comes from the newest folder's creation time, not from the background task. A folder
    /// created 45 seconds ago gives RemainingSeconds 75 and IsPending true. After 120 seconds it
    /// reports 0 and not pending, even when the folder still exists.
    /// </summary>
    public async Task<FailsafeStatus> GetFailsafeStatusAsync()
    {
        var backups = await ListBackupsAsync();

        if (!backups.Any())
        {
            return new FailsafeStatus { IsPending = false, RemainingSeconds = 0 };
        }

        var latestBackup = backups.First();
        var backupPath = Path.Combine(_backupDir, latestBackup);
        var createdAt = Directory.GetCreationTime(backupPath);
        var elapsed = (DateTime.Now - createdAt).TotalSeconds;
        // The cast truncates, so 45.9 seconds counts as 45; Math.Max keeps the result from going
        // below zero.
        var remaining = Math.Max(0, 120 - (int)elapsed);

        return new FailsafeStatus
        {
            IsPending = remaining > 0,
            RemainingSeconds = remaining,
            BackupId = latestBackup
        };
    }

    /// <summary>
    /// Confirms only the backup with the highest name; older folders stay in place.
    /// </summary>
    public async Task ConfirmLatestChangeAsync()
    {
        var backups = await ListBackupsAsync();
        if (backups.Any())
        {
            await ConfirmChangeAsync(backups.First());
        }
    }

    /// <summary>
    /// Restores the newest backup without deleting it, so it is still the latest afterwards;
    /// returns false when no backups exist.
    /// </summary>
    public async Task<bool> RollbackLatestChangeAsync()
    {
        var backups = await ListBackupsAsync();
        if (backups.Any())
        {
            return await RollbackAsync(backups.First());
        }
        return false;
    }

    private async Task CancelFailsafeCheckAsync(string backupId)
    {
        await Task.CompletedTask;
    }
}
