/*
 * Finds usable disks, prepares and removes the folders each app instance needs, checks and repairs
 * their group permissions, and reports space used under a storage root that can be changed.
 * Instance paths come from IInstancePathResolver and the storage root from SystemConfigService,
 * and shell work goes through BashExecutor with every path passed through ShellQuote.
 * EnsureAppDirectoryStructureAsync is where ownership and modes are applied.
 * VerifyFsGroupPermissionsAsync checks only the top-level data folder, and
 * EnsureAllInstancesFsGroupAsync pairs the two, using each folder name under "<root>/apps" as an
 * instance id. Removal tries a managed delete first, then `podman unshare`, and the small classes
 * at the end carry results with ready-made display strings.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Storage disk management service.
/// </summary>
public class StorageService(ILogger<StorageService> logger, SystemConfigService configService,
    IInstancePathResolver paths, IOptions<DockerOptions>? dockerOptions = null)
{
    private readonly ILogger<StorageService> _logger = logger;
    private readonly SystemConfigService _configService = configService;
    private readonly IInstancePathResolver _paths = paths;
    /// <summary>
    /// Stays null when no options are injected, and then named-volume mode counts as off.
    /// </summary>
    private readonly DockerOptions? _dockerOptions = dockerOptions?.Value;

    /// <summary>
    /// Builds the named-volume name for an instance; for example, "abc" gives "melnevex-abc-data".
    /// Here it only appears in a log line.
    /// </summary>
    public static string AppVolumeName(string instanceId) => $"melnevex-{instanceId}-data";

    /// <summary>
    /// Quote a value as a single bash word.
    /// </summary>
    private static string ShellQuote(string value) => "'" + (value ?? "").Replace("'", "'\\''") + "'";

    /// <summary>
    /// Scan for available disks that can be used for storage.
    /// </summary>
    /// <returns>List of available disk paths with storage info.</returns>
    public List<StorageDriveInfo> ScanAvailableDisks()
    {
        var disks = new List<StorageDriveInfo>();

        // Any failure during the scan is logged and whatever disks were collected so far are still
        // returned, sorted.
        try
        {
            // Read /proc/mounts to find mounted filesystems
            if (File.Exists("/proc/mounts"))
            {
                // The presence of /proc/mounts selects the Linux path; without it the DriveInfo
                // fallback below is used.
                var lines = File.ReadAllLines("/proc/mounts");
                // Keeps only the first entry for each mount point, so later lines that mount over
                // the same path are ignored.
                var seenMounts = new HashSet<string>();

                foreach (var line in lines)
                {
                    // Format: <device> <mount_point> <filesystem> <options> <dump> <pass>
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Lines with fewer than three fields cannot supply device, mount point and
                    // type, so they are skipped.
                    if (parts.Length >= 3)
                    {
                        var device = parts[0];
                        var mountPoint = parts[1];
                        var fsType = parts[2];

                        // Skip pseudo-filesystems and duplicates
                        var skipFs = new HashSet<string> {
                            "proc", "sysfs", "devfs", "devtmpfs", "tmpfs",
                            "cgroup", "cgroup2", "pstore", "securityfs",
                            "debugfs", "hugetlbfs", "mqueue", "fusectl",
                            "configfs", "efivarfs", "bpf", "overlay", "squashfs"
                        };

                        // Pseudo and overlay filesystems are left out, so only real storage mounts
                        // reach the list.
                        if (!skipFs.Contains(fsType) && !seenMounts.Contains(mountPoint))
                        {
                            seenMounts.Add(mountPoint);

                            try
                            {
                                // Reading sizes can throw for mounts the process cannot access;
                                // the inner catch logs it and moves on, so one bad mount does not
                                // end the scan.
                                var driveInfo = new DriveInfo(mountPoint);
                                // UsedBytes is derived as total minus free: 100 GB total with 40
                                // GB free gives 60 GB used. Label is the mount point because
                                // /proc/mounts gives no volume label.
                                disks.Add(new StorageDriveInfo
                                {
                                    Device = device,
                                    MountPoint = mountPoint,
                                    FileSystemType = fsType,
                                    TotalSizeBytes = driveInfo.TotalSize,
                                    AvailableBytes = driveInfo.AvailableFreeSpace,
                                    UsedBytes = driveInfo.TotalSize - driveInfo.AvailableFreeSpace,
                                    IsReady = driveInfo.IsReady,
                                    IsLinuxNative = IsLinuxNativeFs(fsType),
                                    Label = mountPoint,
                                });
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug(ex, "Cannot read drive info for mount: {Mount}", mountPoint);
                            }
                        }
                    }
                }
            }
            else
            {
                // Fallback: use System.IO.DriveInfo (works on Windows and some Linux)
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Only ready fixed or removable drives are kept, so network, optical and RAM
                    // drives are left out, as are drives whose sizes cannot be read.
                    if (drive.IsReady && (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable))
                    {
                        disks.Add(new StorageDriveInfo
                        {
                            Device = drive.Name,
                            MountPoint = drive.RootDirectory.FullName,
                            FileSystemType = drive.DriveFormat ?? "unknown",
                            TotalSizeBytes = drive.TotalSize,
                            AvailableBytes = drive.AvailableFreeSpace,
                            UsedBytes = drive.TotalSize - drive.AvailableFreeSpace,
                            IsReady = drive.IsReady,
                            IsLinuxNative = false,
                            Label = string.IsNullOrEmpty(drive.VolumeLabel)
                                ? drive.Name
                                : drive.VolumeLabel,
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scan available disks");
        }

        // Sorted by free space, largest first, so the first entry is the disk with the most room.
        return disks.OrderByDescending(d => d.AvailableBytes).ToList();
    }

    /// <summary>
    /// Check if a filesystem type is a native Linux filesystem.
    /// </summary>
    private bool IsLinuxNativeFs(string fsType)
    {
        // Linux-native filesystems (ext*, xfs, btrfs, jfs, reiserfs, etc.)
        var linuxFs = new HashSet<string> {
            "ext2", "ext3", "ext4", "xfs", "btrfs", "jfs",
            "reiserfs", "zfs"
        };

        // The type is lowercased before lookup, so "EXT4" and "ext4" both count as native.
        return linuxFs.Contains(fsType.ToLowerInvariant());
    }

    /// <summary>
    /// Get the data directory path for a single app instance.
    /// </summary>
    public Task<string> GetAppDataDirAsync(string instanceId) => _paths.GetDataDirAsync(instanceId);
    /// <summary>Get the compose-spec directory for an app instance.</summary>
    public Task<string> GetAppComposeDirAsync(string instanceId) => _paths.GetComposeDirAsync(instanceId);

    /// <summary>Get the config directory for an app instance.</summary>
    public Task<string> GetAppConfigDirAsync(string instanceId) => _paths.GetConfigDirAsync(instanceId);

    /// <summary>
    /// Create the directory structure for an app instance.
    /// </summary>
    public async Task EnsureAppDirectoryStructureAsync(string instanceId)
    {
        var appDataDir = await _paths.GetDataDirAsync(instanceId);
        var appComposeDir = await _paths.GetComposeDirAsync(instanceId);
        var appConfigDir = await _paths.GetConfigDirAsync(instanceId);

        // In named-volume mode only the compose and config folders are created, and the method
        // returns before any chown or chmod runs.
        if (_dockerOptions?.UseNamedVolumes ?? false)
        {
            // Named-volume mode: the app's data lives in a named volume, so there's no
            // host data dir to create/chown here.
            Directory.CreateDirectory(appComposeDir);
            Directory.CreateDirectory(appConfigDir);
            _logger.LogInformation(
                "[Storage] Instance {InstanceId} uses named volume {Volume} for app data (host data dir skipped)",
                instanceId, AppVolumeName(instanceId));
            return;
        }

        // CreateDirectory does nothing for folders that already exist, which lets the self-heal
        // loop call this method again on existing instances.
        Directory.CreateDirectory(appDataDir);
        Directory.CreateDirectory(appComposeDir);
        Directory.CreateDirectory(appConfigDir);

        // On Windows the folders are created but no group ownership or mode is set.
        if (!OperatingSystem.IsWindows())
        {
            // Set top-level directory group ownership to GID 2000
            var (chownOk, _, chownError) = await BashExecutor.RunWithOutputAsync($"chown :2000 {ShellQuote(appDataDir)}");
            // Only a failure on the top-level folder is fatal. The exception stops instance setup,
            // while EnsureAllInstancesFsGroupAsync catches it and moves on to the next instance.
            if (!chownOk)
            {
                _logger.LogError(
                    "Failed to set fsGroup (GID={Gid}) on top-level data dir {Dir}: {Error}. The app container will likely get EACCES creating files in /app/data. Fix: run 'sudo usermod -aG melnevex-apps melnevex' then restart the melnevex service, or manually run 'sudo chown :2000 /path/to/data && sudo chmod 2770 /path/to/data'.",
                    2000, appDataDir, chownError);
                throw new InvalidOperationException(
                    $"Failed to set fsGroup permissions on data directory '{appDataDir}': {chownError}. " +
                    $"The app container will not be able to write to /app/data. " +
                    $"Fix: run 'sudo usermod -aG melnevex-apps melnevex' then restart the melnevex service, " +
                    $"or manually run 'sudo chown :2000 \"{appDataDir}\" && sudo chmod 2770 \"{appDataDir}\"'.");
            }

            // Ensure child directories (logs/, uploads/, backups/, etc.) also get the group.
            // Use best-effort (not fatal) since they'll be inherited via setgid bit from the parent anyway.
            var (subDirOk, _, subDirError) = await BashExecutor.RunWithOutputAsync($"find {ShellQuote(appDataDir)} -mindepth 1 -type d -exec chown :2000 {{}} + 2>/dev/null");
            // The find commands send stderr to /dev/null, so a failure here is logged at debug
            // level only and setup continues.
            if (!subDirOk)
            {
                // Non-fatal: find errors on container-owned dirs are expected
                _logger.LogDebug("Best-effort subdirectory chown failed (expected for container-owned dirs): {Error}", subDirError);
            }

            // Also chown any files (not just directories) to ensure full group ownership
            var (fileOk, _, fileError) = await BashExecutor.RunWithOutputAsync($"find {ShellQuote(appDataDir)} -type f -exec chown :2000 {{}} + 2>/dev/null");
            if (!fileOk)
            {
                _logger.LogDebug("Best-effort file chown failed (expected for container-owned files): {Error}", fileError);
            }

            // Ensure directory permissions allow group read+write+search (mode 2770)
            var (chmodOk, _, chmodError) = await BashExecutor.RunWithOutputAsync($"chmod 2770 {ShellQuote(appDataDir)}");
            // Mode 2770 means setgid (2), so new entries inherit group 2000, plus rwx for owner
            // and group and nothing for others. A failure here is fatal like the chown above.
            if (!chmodOk)
            {
                _logger.LogError("Failed to chmod {Mode} on top-level data dir {Dir}: {Error}", "2770", appDataDir, chmodError);
                throw new InvalidOperationException(
                    $"Failed to set directory permissions (chmod 2770) on data directory '{appDataDir}': {chmodError}. " +
                    $"The app container will not be able to write to /app/data. " +
                    $"Fix: run 'sudo chmod 2770 \"{appDataDir}\"'.");
            }

            // Also chmod child directories to 2770 (g+s + rwx) so the container process can write to them.
            // Using find with best-effort (not fatal) since some child dirs may be container-owned already.
            var (subChmodDirOk, _, subChmodDirError) = await BashExecutor.RunWithOutputAsync($"find {ShellQuote(appDataDir)} -mindepth 1 -type d -exec chmod 2770 {{}} + 2>/dev/null");
            // Runs after the top-level chmod and changes only entries below it (-mindepth 1), so a
            // failure on container-owned folders does not undo the top-level mode.
            if (!subChmodDirOk)
            {
                // Non-fatal: find errors on container-owned files are expected
                _logger.LogDebug("Best-effort subdirectory chmod failed (expected for container-owned dirs): {Error}", subChmodDirError);
            }

            // Make files in the data dir group-writable so container processes can
            // modify files created by root.
            var (chmodFileOk, _, chmodFileError) = await BashExecutor.RunWithOutputAsync($"find {ShellQuote(appDataDir)} -type f -exec chmod g+rw {{}} + 2>/dev/null");
            // Files get g+rw rather than a full mode, so the owner's and others' bits on each file
            // stay as they were.
            if (!chmodFileOk)
            {
                _logger.LogDebug("Best-effort file chmod g+rw failed (expected for container-owned files): {Error}", chmodFileError);
            }
        }

        // Reached only in host-folder mode, after the fatal steps have succeeded or been skipped
        // on Windows.
        _logger.LogInformation("Ensured directory structure for instance {InstanceId} at {Root}", instanceId, appDataDir);
    }

    /// <summary>
    /// Verify that the fsGroup permissions are correctly applied on the app data directory.
    /// Returns true if the permissions are correct, false if they need repair.
    /// </summary>
    public async Task<bool> VerifyFsGroupPermissionsAsync(string instanceId)
    {
        if (OperatingSystem.IsWindows())
        {
            // Windows always reports correct, so the self-heal loop never repairs anything there.
            return true;
        }

        try
        {
            var appDataDir = await _paths.GetDataDirAsync(instanceId);

            // Check top-level directory ownership and permissions
            var topLevelOutput = await BashExecutor.RunAsync($"stat -c '%g:%a' {ShellQuote(appDataDir)}");
            var parts = topLevelOutput.Trim().Split(':');
            if (parts.Length == 2)
            {
                // A non-numeric group makes int.Parse throw. The catch below turns that into
                // false, which means "needs repair".
                var gid = int.Parse(parts[0]);
                var mode = parts[1];

                // Expected: GID = 2000, mode = 2770 (drwxrws---)
                if (gid == 2000 && mode.StartsWith("277"))
                {
                    _logger.LogInformation("fsGroup permissions verified for {InstanceId}: GID={Gid}, mode={Mode}", instanceId, gid, mode);
                    return true;
                }
                else
                {
                    _logger.LogWarning("fsGroup permissions incorrect for {InstanceId}: expected GID={ExpectedGid}, mode=2770, got GID={ActualGid}, mode={ActualMode}",
                        instanceId, 2000, gid, mode);
                    return false;
                }
            }
            else
            {
                _logger.LogWarning("Failed to parse stat output for {InstanceId}: {Output}", instanceId, topLevelOutput);
                // Output that is not exactly two fields is treated like wrong permissions, so the
                // caller will re-apply them.
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to verify fsGroup permissions for {InstanceId}", instanceId);
            // Errors count as "needs repair" rather than propagating, so the self-heal loop
            // retries setup for that instance.
            return false;
        }
    }

    /// <summary>
    /// Self-heal fsGroup permissions for existing instances.
    ///
    /// Each instance directory under the storage root's apps folder is verified; those whose
    /// top-level data dir lacks GID 2000 / mode 2770 get their directory structure re-applied.
    ///
    /// Idempotent: instances already correct skip the privileged chown.
    /// </summary>
    public async Task<int> EnsureAllInstancesFsGroupAsync()
    {
        if (OperatingSystem.IsWindows())
        {
            // Returns 0 repaired on Windows, matching the verify step that always passes there.
            return 0;
        }

        var appsRoot = await _configService.GetDefaultStorageRoot();

        // Instances are found by listing "<root>/apps". A missing folder means there are no
        // instances and 0 is returned.
        var instancesParentDir = Path.Combine(appsRoot, "apps");
        if (!Directory.Exists(instancesParentDir))
        {
            return 0;
        }

        int repaired = 0;
        foreach (var slugDir in Directory.EnumerateDirectories(instancesParentDir))
        {
            // The folder name itself is passed as the instance id to the verify and setup methods.
            var instanceId = Path.GetFileName(slugDir);
            if (string.IsNullOrEmpty(instanceId))
                continue;

            try
            {
                // Instances that already verify are skipped, so repeated runs only repair the ones
                // that drifted.
                var verified = await VerifyFsGroupPermissionsAsync(instanceId);
                if (verified)
                    continue;

                // Repair: re-apply chown/chmod on the instance dir.
                await EnsureAppDirectoryStructureAsync(instanceId);
                // Counts only instances whose setup finished without throwing. Failed repairs are
                // logged below and not counted.
                repaired++;
                _logger.LogInformation(
                    "fsGroup self-heal: repaired permissions for {InstanceId}", instanceId);
            }
            catch (Exception ex)
            {
                // One broken instance must not abort the loop.
                _logger.LogWarning(ex,
                    "fsGroup self-heal failed for {InstanceId}", instanceId);
            }
        }

        // The count lets callers see how many instances had their permissions re-applied in this
        // pass.
        return repaired;
    }

    /// <summary>
    /// Remove directory structure for an app instance.
    ///
    /// Files written by a rootless container into the bind-mounted data dir are owned by UIDs
    /// from the host user's subuid range, so a plain `Directory.Delete` can fail with
    /// UnauthorizedAccessException or IOException. When that happens we fall back to
    /// `podman unshare rm -rf`, which runs inside the user namespace and can delete those files.
    /// </summary>
    public async Task RemoveAppDirectoryStructureAsync(string instanceId)
    {
        // The whole instance root from the resolver is removed. A missing folder returns at once,
        // so removing twice is harmless.
        var appDir = await _paths.GetInstanceRootAsync(instanceId);
        if (!Directory.Exists(appDir))
            return;

        try
        {
            Directory.Delete(appDir, recursive: true);
            _logger.LogInformation("Removed directory structure for instance {InstanceId}", instanceId);
            // Returns on success so the fallback runs only after a permission or I/O failure. Any
            // other exception type propagates to the caller.
            return;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            _logger.LogWarning(ex,
                "Plain Directory.Delete failed for {InstanceId} at {Dir} (likely subuid/root-owned files written by the rootless container into the bind-mounted data dir). Falling back to 'podman unshare rm -rf'.",
                instanceId, appDir);
        }

        // `podman unshare` re-executes the calling command inside the current user's user
        // namespace. Run it via /usr/bin/podman with the user's home directory.
        var removed = await TryRemoveViaPodmanUnshareAsync(appDir, instanceId);
        // When the fallback also fails, only a warning is logged and no exception is thrown, so
        // callers carry on with a folder possibly left behind.
        if (removed)
            return;

        _logger.LogWarning(
            "Failed to fully remove directory structure for {InstanceId} at {Dir}. Manual cleanup as root may be required: rm -rf {Dir}",
            instanceId, appDir, appDir);
    }

    /// <summary>
    /// Run "podman unshare rm -rf {dir}" to delete files owned by container-internal UIDs that the
    /// host kernel cannot map back to host root. Returns true when the directory no longer exists.
    /// </summary>
    private async Task<bool> TryRemoveViaPodmanUnshareAsync(string appDir, string instanceId)
    {
        try
        {
            // The home folder comes from HOME, then the user profile folder, then a fixed path,
            // and is passed to the helper that runs podman.
            var home = System.Environment.GetEnvironmentVariable("HOME")
                ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)
                ?? "/opt/melnevex";
            var output = await SystemdUserCommands.RunCaptureAsync(
                _logger, "/usr/bin/podman", ["unshare", "rm", "-rf", appDir], home);

            // Success is judged by whether the folder still exists, not by the command's output.
            if (Directory.Exists(appDir))
            {
                _logger.LogWarning(
                    "podman unshare rm -rf did not remove {Dir} for {InstanceId}. Output: {Output}",
                    appDir, instanceId, output);
                return false;
            }

            _logger.LogInformation(
                "Removed directory structure for {InstanceId} via podman unshare (subuid-owned files)",
                instanceId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "podman unshare rm -rf failed for {InstanceId} at {Dir}",
                instanceId, appDir);
            // Any exception from the helper is reported as false, so the caller logs its
            // manual-cleanup warning.
            return false;
        }
    }

    /// <summary>
    /// Get storage usage info for the current storage root.
    /// </summary>
    public async Task<StorageUsageInfo> GetStorageUsageAsync()
    {
        // Usage always reflects the current storage root, so after SetDataDiskAsync it reports the
        // new disk.
        var rootDir = await _configService.GetDefaultStorageRoot();

        var info = new StorageUsageInfo
        {
            StorageRoot = rootDir,
            TotalApps = 0,
            TotalSizeBytes = 0
        };

        var appsDir = Path.Combine(rootDir, "apps");
        if (Directory.Exists(appsDir))
        {
            // Every folder under "<root>/apps" counts as one app, whether or not it holds files.
            var appDirs = Directory.GetDirectories(appsDir);
            foreach (var dir in appDirs)
            {
                info.TotalApps++;
                // A folder that cannot be read adds 0 bytes but still counts toward TotalApps.
                var size = GetDirectorySize(dir);
                info.TotalSizeBytes += size;
                info.AppUsages.Add(new AppStorageUsage
                {
                    AppId = Path.GetFileName(dir),
                    SizeBytes = size
                });
            }
        }

        return info;
    }

    /// <summary>
    /// Get total size of a directory in bytes.
    /// </summary>
    private long GetDirectorySize(string path)
    {
        try
        {
            // Sums file lengths across all subfolders. Any error during the walk makes the whole
            // folder report 0 rather than a partial total.
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Set a new data disk mount point and make it the storage root.
    /// </summary>
    public async Task<SetDataDiskResult> SetDataDiskAsync(string mountPoint)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(mountPoint))
            {
                // A blank or whitespace mount point falls back to "/data".
                mountPoint = "/data";
            }

            // Create directory structure on the new disk
            await BashExecutor.RunAsync($"mkdir -p {ShellQuote(mountPoint)}/config {ShellQuote(mountPoint)}/apps {ShellQuote(mountPoint)}/certs {ShellQuote(mountPoint)}/logs 2>&1");
            // Like the mkdir before it, the quoted mount point is joined with the unquoted suffix
            // by the shell, so '/data'/apps becomes /data/apps. chown -R then gives the whole tree
            // to melnevex:melnevex.
            await BashExecutor.RunAsync($"chown -R melnevex:melnevex {ShellQuote(mountPoint)} 2>&1");

            // Update the storage root setting
            _configService.UpdateStorageRoot(mountPoint);

            // The storage root setting has been switched by this point. Success is false only when
            // an exception reaches the catch below.
            _logger.LogInformation("Data disk set to {MountPoint}", mountPoint);

            return new SetDataDiskResult
            {
                Success = true,
                MountPoint = mountPoint
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set data disk to {MountPoint}", mountPoint);
            // MountPoint holds the value actually tried, including the "/data" default, and Error
            // holds the exception message.
            return new SetDataDiskResult
            {
                Success = false,
                MountPoint = mountPoint,
                Error = ex.Message
            };
        }
    }
}

/// <summary>
/// Represents a detected drive/disk partition on the host system.
/// </summary>
public class StorageDriveInfo
{
    public string Device { get; set; } = "";
    public string MountPoint { get; set; } = "";
    public string FileSystemType { get; set; } = "";
    public long TotalSizeBytes { get; set; }
    public long AvailableBytes { get; set; }
    public long UsedBytes { get; set; }
    /// <summary>
    /// A total of zero gives 0 rather than dividing by zero; 60 GB used of 100 GB gives 60.
    /// </summary>
    public double UsedPercentage => TotalSizeBytes > 0
        ? (double)UsedBytes / TotalSizeBytes * 100
        : 0;
    /// <summary>
    /// Uses binary gigabytes: 53687091200 bytes divided by 1024³ gives "50.0 GB".
    /// </summary>
    public string TotalSizeGb => $"{TotalSizeBytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
    public string AvailableGb => $"{AvailableBytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
    public bool IsReady { get; set; }
    public bool IsLinuxNative { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>
/// Result of setting the data disk.
/// </summary>
public record SetDataDiskResult
{
    public bool Success { get; init; }
    public string MountPoint { get; init; } = "";
    /// <summary>
    /// Null on success and set only by the catch path in SetDataDiskAsync.
    /// </summary>
    public string? Error { get; init; }
}

/// <summary>
/// Aggregate storage usage information.
/// </summary>
public class StorageUsageInfo
{
    public string StorageRoot { get; set; } = "";
    public int TotalApps { get; set; }
    public long TotalSizeBytes { get; set; }
    /// <summary>
    /// Always shown in GB; 536870912 bytes shows "0.5 GB", and zero shows "0 GB".
    /// </summary>
    public string TotalSizeDisplay => TotalSizeBytes > 0
        ? $"{TotalSizeBytes / (1024.0 * 1024.0 * 1024.0):F1} GB"
        : "0 GB";
    /// <summary>
    /// One entry per folder under "&lt;root&gt;/apps", in the order the folders were listed.
    /// </summary>
    public List<AppStorageUsage> AppUsages { get; set; } = new();
}

/// <summary>
/// Storage usage for a single app instance.
/// </summary>
public class AppStorageUsage
{
    public string AppId { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// Switches to GB only above 1 GiB, so exactly 1073741824 bytes shows "1024.0 MB", while
    /// 5242880 bytes shows "5.0 MB".
    /// </summary>
    public string SizeDisplay => SizeBytes > 0
        ? SizeBytes > 1024 * 1024 * 1024
            ? $"{SizeBytes / (1024.0 * 1024.0 * 1024.0):F1} GB"
            : $"{SizeBytes / (1024.0 * 1024.0):F1} MB"
        : "0 MB";
}
