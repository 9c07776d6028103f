/*
 * Contract for reading the backup status and starting a backup.
 */
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

public interface IBackupService
{
    Task<BackupStatus> GetBackupStatusAsync();
    Task<CommandResult> TriggerBackupAsync();
}
