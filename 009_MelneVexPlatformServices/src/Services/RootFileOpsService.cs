/*
 * Empties or archives host folders by running short-lived Alpine containers through
 * RunOneShotAsync with the folder bind-mounted. The removal or archiving happens inside the
 * container rather than under this process's own file permissions. Both methods first check that
 * the folder exists on the host, leave the container lifecycle to the Docker runtime service, and
 * turn a failed run into a logged warning plus a false or null result.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Root-assisted file operations on host paths that the platform user
/// can't read or delete because Docker containers may have
/// modified them with different UIDs.
///
/// Instead of managing temporary containers directly (start/stop/rm),
/// this service uses DockerRuntimeService.RunOneShotAsync which handles
/// the full lifecycle.
/// </summary>
public sealed class RootFileOpsService
{
    /// <summary>
    /// One image is used for both operations, and both need its sh, rm and tar.
    /// </summary>
    public const string OneShotImage = "alpine:3.20";

    private readonly IDockerRuntimeService _docker;
    private readonly ILogger _logger;

    public RootFileOpsService(IDockerRuntimeService docker, ILogger logger)
    {
        _docker = docker;
        _logger = logger;
    }

    /// <summary>
    /// Deletes all contents of a host directory using a one-shot Alpine container.
    /// Returns false if the operation failed.
    /// </summary>
    public async Task<bool> DeleteDirectoryContentsRootAssistedAsync(
        string hostDir, Action<string>? onLog = null, CancellationToken ct = default)
    {
        // A missing folder counts as success, since there is nothing to delete.
        if (!Directory.Exists(hostDir))
            return true;

        var result = await _docker.RunOneShotAsync(
            OneShotImage,
            System.Array.Empty<string>(),
            new[] { $"{hostDir}:/d" },
            new[] { "sh", "-c", "rm -rf /d/* /d/.[!.]*" },
            onLog,
            ct);

        if (!result.Success)
            _logger.LogWarning("[RootFileOps] delete contents of {Dir} failed (exit {Code}): {Output}",
                hostDir, result.ExitCode, result.Output);

        return result.Success;
    }

    /// <summary>
    /// Creates a compressed tar.gz backup of a host directory, accessible
    /// despite ownership conflicts from Docker containers.
    /// Returns the path to the backup file, or null on failure.
    /// </summary>
    public async Task<string?> BackupDirectoryRootAssistedAsync(
        string hostDir, string backupDir, string instanceId,
        Action<string>? onLog = null, CancellationToken ct = default)
    {
        // A missing source folder gives null, the same as a failed archive.
        if (!Directory.Exists(hostDir))
            return null;

        Directory.CreateDirectory(backupDir);
        // The name is the instance id, a UTC timestamp and .tar.gz; for example, instance "web"
        // gives "web-" followed by yyyyMMdd-HHmmss.
        var tarName = $"{instanceId}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.tar.gz";

        // The source is mounted read-only. The archive name is passed as $1, with "sh" filling $0,
        // so it is never spliced into the script text.
        var result = await _docker.RunOneShotAsync(
            OneShotImage,
            System.Array.Empty<string>(),
            new[] { $"{hostDir}:/d:ro", $"{backupDir}:/b" },
            new[] { "sh", "-c", "tar czf \"/b/$1\" -C /d .", "sh", tarName },
            onLog,
            ct);

        if (!result.Success)
        {
            _logger.LogWarning("[RootFileOps] backup of {HostDir} failed (exit {Code}): {Output}",
                hostDir, result.ExitCode, result.Output);
            return null;
        }

        var resultPath = Path.Combine(backupDir, tarName);
        // A successful exit alone doesn't decide the result: the path is returned only if the
        // archive actually exists on the host.
        return File.Exists(resultPath) ? resultPath : null;
    }
}
