/*
 * Immutable record of nightly backup state: health, latest snapshot, snapshot count, size, last
 * error and schedule.
 */
namespace MelneVex.Platform.Services.Services;

public record BackupStatusRecord(
    DateTime? LastBackupTime,
    bool IsHealthy,
    string LatestSnapshotId,
    int SnapshotCount,
    long? TotalSizeBytes,
    string? LastError,
    bool IsRunning,
    DateTime? NextBackupTime);
