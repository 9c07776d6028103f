/*
 * Reports the latest restic snapshot and starts a restic backup, both by running shell commands
 * through the injected executor. The status path parses the JSON array printed by the snapshots
 * command into a BackupStatus. A failed command, blank output or a parse error all produce the
 * same empty status instead of throwing.
 */
using System.Text.Json;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Application.Services;

public class BackupService : IBackupService
{
    private readonly ISystemExecutor _executor;

    public BackupService(ISystemExecutor executor)
    {
        _executor = executor;
    }

    public async Task<BackupStatus> GetBackupStatusAsync()
    {
        var result = await _executor.ExecuteAsync("restic snapshots --latest 1 --json", false);
        
        // The empty status has no time, is not recent, has no id and has a count of zero.
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return new BackupStatus(null, false, null, 0);
        }

        try
        {
            var output = result.StandardOutput.Trim();
            // Output that is not a JSON array is not deserialized and falls through to the empty
            // status.
            if (output.StartsWith("["))
            {
                var snapshots = JsonSerializer.Deserialize<List<SnapshotJson>>(output, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (snapshots != null && snapshots.Count > 0)
                {
                    var latest = snapshots.First();
                    // A missing or unparseable Time leaves lastRun null, which also forces
                    // isRecent to false.
                    DateTime? lastRun = DateTime.TryParse(latest.Time, out var dt) ? dt : null;
                    // For example, a snapshot 23.5 hours old counts as recent, and one 24.1 hours
                    // old does not.
                    bool isRecent = lastRun.HasValue && (DateTime.UtcNow - lastRun.Value).TotalHours <= 24;
                    return new BackupStatus(lastRun, isRecent, latest.Id, snapshots.Count);
                }
            }
        }
        catch
        {
            // Parsing failed, restic might not be configured
        }

        return new BackupStatus(null, false, null, 0);
    }

    public async Task<CommandResult> TriggerBackupAsync()
    {
        return await _executor.ExecuteAsync("restic backup /data", false);
    }

    /// <summary>
    /// Maps only the two fields that are read, and the case-insensitive options let lowercase JSON
    /// keys bind to them.
    /// </summary>
    private class SnapshotJson
    {
        public string? Time { get; set; }
        public string? Id { get; set; }
    }
}
