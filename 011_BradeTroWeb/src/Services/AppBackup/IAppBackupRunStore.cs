/*
 * Declares the store of app backup runs: starting a run, marking its outcome, and listing runs.
 */
namespace BradeTro.Web.Services.AppBackup;

public interface IAppBackupRunStore
{
    Task<AppBackupRun> StartAsync(Guid jobId, string instanceId, string trigger);
    Task MarkSuccessAsync(Guid runId, string? snapshotDir, long totalBytes, string stepsJson);
    Task MarkFailedAsync(Guid runId, string error, string stepsJson);
    Task<AppBackupRun?> GetAsync(Guid runId);
    Task<List<AppBackupRun>> ListForJobAsync(Guid jobId, int limit = 20);
    Task<List<AppBackupRun>> ListRecentAsync(int limit = 50);
    /// <summary>Fails runs still marked running after the given age; returns how many.</summary>
    Task<int> MarkStaleRunsFailedAsync(TimeSpan olderThan);
}
