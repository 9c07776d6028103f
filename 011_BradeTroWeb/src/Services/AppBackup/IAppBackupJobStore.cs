/*
 * Declares the store of per-instance app backup jobs (schedule, targets, verify state).
 */
namespace BradeTro.Web.Services.AppBackup;

public interface IAppBackupJobStore
{
    Task<AppBackupJob> CreateAsync(AppBackupJob j);
    Task<AppBackupJob> UpdateAsync(AppBackupJob j);
    Task DeleteAsync(Guid id);
    Task<AppBackupJob?> GetAsync(Guid id);
    Task<List<AppBackupJob>> ListAsync();
    Task<List<AppBackupJob>> ListEnabledAsync();
    Task<AppBackupJob?> GetByInstanceAsync(string instanceId);
}
