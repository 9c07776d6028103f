/*
 * Contracts for backing up and restoring one app instance with restic. A collector gathers the
 * instance's data into a per-run staging directory. A hook executor runs the instance's hook, with
 * the pre flag choosing which one, and returns a success flag with the captured output. The restic
 * client initializes a repository, backs up a path with tags, applies retention for a tag, and
 * lists or restores snapshots. The locator finds the instance's own containers and any shared
 * infrastructure container of a given kind. Restore works from a snapshot directory already on
 * disk and reports progress as text.
 */
namespace MelneVex.Platform.Services.Services;

public interface IAppBackupSliceCollector
{
    // stagingDir: per-run scratch dir on a bind-visible volume
    Task<AppBackupCollectionResult> CollectAsync(string instanceId, string stagingDir, CancellationToken ct);
}

public interface IAppBackupRestoreService
{
    Task<List<string>> RestoreAsync(string instanceId, string snapshotDir, IProgress<string> progress, CancellationToken ct);
}

public interface IAppBackupResticClient
{
    Task EnsureInitializedAsync(ResticRepoSpec spec, CancellationToken ct);
    Task<ResticBackupResult> BackupAsync(ResticRepoSpec spec, string path, IReadOnlyList<string> tags, IProgress<(double Percent, string CurrentFile)>? progress, CancellationToken ct);
    Task ApplyRetentionAsync(ResticRepoSpec spec, string tag, AppBackupRetention policy, CancellationToken ct);
    Task<List<ResticSnapshotInfo>> GetSnapshotsAsync(ResticRepoSpec spec, string tag, CancellationToken ct);
    Task RestoreAsync(ResticRepoSpec spec, string snapshotId, string targetDir, CancellationToken ct);
}
