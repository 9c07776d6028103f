/*
 * Declares the agent operations that the admin console's pages and dialogs call. DirectAgentClient
 * implements it by calling the platform services in the same process.
 */
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.Agent;

/// <summary>
/// The web layer's view of the platform agent; results are the web layer's DTO types.
/// </summary>
public interface IAgentClient
{
    Task<SystemStats> GetSystemStatsAsync();
    Task<List<DiskHealthSummary>> GetDiskHealthAsync();
    Task<List<ApiAuditEntry>> GetApiAuditLogsAsync(int count = 100);
    Task<bool> ClearApiAuditLogsAsync(int olderThanDays = 30);

    Task<List<StorageDriveInfoDto>> GetStorageDisksAsync();
    Task<StorageUsageInfoDto> GetStorageUsageAsync();
    Task<SystemConfigDto?> GetSystemConfigAsync();
    Task<bool> UpdateStorageRootAsync(string storageRoot);
    Task<bool> UpdateServerIpAsync(string serverIp);
    Task<bool> ResetSystemConfigAsync();
    Task<LanDomainMigrationResult> MigrateLanDomainAsync(
        string newDomain,
        IProgress<(string Phase, int Completed, int Total, string? CurrentAppId)>? progress = null,
        CancellationToken cancellationToken = default,
        string? actualCurrentDomain = null);

    Task<List<DeployedAppDto>> GetDeployedAppsAsync();

    Task<PostgresInstanceDto> AddPostgresInstanceAsync(string name, string host, int port, string adminUser, string adminPassword);
    Task CreatePostgresDatabaseAsync(string instanceId, string databaseName, string owner);
    Task CreatePostgresUserAsync(string instanceId, string username, string password, string[] roles);
    Task<RedisInstanceDto> AddRedisInstanceAsync(string name, string host, int port, string password, int database);

    Task SetupBackupAsync(BackupSetupDto config);
    Task<List<BackupSnapshotDto>> GetBackupSnapshotsAsync();
    Task<RestoreResultDto> ExecuteRestoreJobAsync(RestoreJobRequestDto request);
}
