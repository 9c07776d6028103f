/*
 * Backup health summary; the last backup time and latest snapshot id may be null.
 */
namespace MelneVex.Platform.Domain.Interfaces;

public record BackupStatus(
    DateTime? LastBackupTime,
    bool IsHealthy,
    string? LatestSnapshotId,
    int SnapshotCount);
