/*
 * Contracts for the platform's backing services and the app lifecycle around them. A registry of
 * infrastructure definitions tests, starts, stops, resets and restarts the shared Postgres, Redis,
 * MinIO and NATS services. Separate admin services manage each of those backends, and further
 * contracts cover per-app provisioning, connection validation, secret storage, install
 * orchestration, instance paths, health snapshots and SSO client registration. Per-app work is
 * keyed either by an instance id or by an app slug, and many calls take an optional onLog callback
 * that receives progress text.
 */
using MelneVex.Platform.Services.Models;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Created is the zero value, so an uninitialised action reads as Created rather than Failed.
/// </summary>
public enum MelnevexRoleReconcileAction
{
    Created,
    PasswordUpdated,
    Skipped,
    Failed
}

/// <summary>
/// Stores one secret record per instance, keyed by instance id. LoadAsync may yield null when
/// nothing is stored, and DeleteAsync reports its outcome as a bool.
/// </summary>
public interface IAppSecretCatalog
{
    Task SaveAsync(AppSecretRecord record, CancellationToken ct = default);
    Task<AppSecretRecord?> LoadAsync(string instanceId, CancellationToken ct = default);
    Task<bool> DeleteAsync(string instanceId, CancellationToken ct = default);
    Task<List<AppSecretRecord>> ListAsync(CancellationToken ct = default);
}

/// <summary>
/// Reads and writes the key/value pairs of the env file at EnvPath. Get returns null for a missing
/// key, and SetMany applies several updates in one call instead of one Set call per key.
/// </summary>
public interface IEnvFileService
{
    string EnvPath { get; }
    string? Get(string key);
    IReadOnlyDictionary<string, string> ReadAll();
    void Set(string key, string value);
    void SetMany(IReadOnlyDictionary<string, string> updates);
}

/// <summary>
/// Gives the host address that containers can use to reach the host, as a plain string.
/// </summary>
public interface IHostAddressResolver
{
    string GetContainerReachableHostAddress();
}

/// <summary>
/// Hands out one host port per call, so callers that need several ports call Allocate repeatedly.
/// </summary>
public interface IHostPortAllocator
{
    int Allocate();
}

/// <summary>
/// Looks up stored image registry credentials; FindForReference takes a full image reference and
/// returns null when no stored credential applies.
/// </summary>
public interface IImageRegistryCredentialStore
{
    IReadOnlyList<ImageRegistryCredential> List();
    ImageRegistryCredential? FindForReference(string imageRef);
}

/// <summary>
/// Provides one probe for each backend kind, each taking the definition to test. Unlike the
/// registry's TestConnectionAsync, onLog is required here.
/// </summary>
public interface IInfraConnectionTester
{
    Task<InfraValidationResult> TestPostgresAsync(InfraDefinition def, Action<string> onLog, CancellationToken ct);
    Task<InfraValidationResult> TestRedisAsync(InfraDefinition def, Action<string> onLog, CancellationToken ct);
    Task<InfraValidationResult> TestMinioAsync(InfraDefinition def, Action<string> onLog, CancellationToken ct);
    Task<InfraValidationResult> TestNatsAsync(InfraDefinition def, Action<string> onLog, CancellationToken ct);
}

/// <summary>
/// Keeps one InfraDefinition per service type string and drives the lifecycle of that service.
/// IsDefined answers synchronously, while reading, saving and removing definitions are
/// asynchronous.
/// </summary>
public interface IInfraRegistryService
{
    Task<InfraDefinition?> GetDefinitionAsync(string type);
    Task SaveDefinitionAsync(string type, InfraDefinition definition);
    Task<Dictionary<string, InfraDefinition>> GetAllDefinitionsAsync();
    bool IsDefined(string type);
    Task RemoveDefinitionAsync(string type);
    /// <summary>
    /// Returns a string result rather than a success flag, as ApplyRedisUsersAsync below does.
    /// </summary>
    Task<string> ApplyNatsUsersAsync(CancellationToken ct = default);

    // Regeneriert die gemanagte redis-users.acl (alle Redis-Tenants aus
    // der AppCredentialCatalog) und aktualisiert das `--aclfile` in der laufenden
    // MelneVex-Redis-Compose-Definition.
    //
    // ⚠️ Redis liest die ACL-Datei NUR beim Start (`--aclfile`). Datei-/Compose-
    // Änderung allein reicht also NICHT: wirksam wird sie erst mit einem Redis-
    // Restart — der Aufrufer (Credential-Reset-Job = ApplyRedisUsersJob) ist dafür
    // verantwortlich und startet Redis durch, wenn redisChanged. Hier nur publiziert.
    /// <summary>
    /// Schreibt die redis-users.acl neu und ändert die laufende Redis-Compose-Def NUR
    /// wenn noetig. Der Aufrufer (Credential-Reset-Job) MUSS
    /// anschliessend Redis restarten — sonst greift die ACL-Aenderung nicht.
    /// </summary>
    Task<string> ApplyRedisUsersAsync(CancellationToken ct = default);

    /// <summary>
    /// Test, start, stop and reset take the definition explicitly alongside the service type rather
    /// than only the type.
    /// </summary>
    Task<InfraValidationResult> TestConnectionAsync(string serviceType, InfraDefinition definition, Action<string>? onLog = null, CancellationToken ct = default);
    Task<InfraValidationResult> EnsureRunningAsync(string serviceType, InfraDefinition definition, Action<string>? onLog = null, CancellationToken ct = default);
    Task<InfraValidationResult> StopAsync(string serviceType, InfraDefinition definition, Action<string>? onLog = null, CancellationToken ct = default);
    /// <summary>
    /// force follows the cancellation token and defaults to false, so callers pass it by name to
    /// force a reset.
    /// </summary>
    Task<InfraValidationResult> ResetAsync(string serviceType, InfraDefinition definition, Action<string>? onLog = null, CancellationToken ct = default, bool force = false);
    Task<IReadOnlyList<string>> DiscoverLocalHostServicesAsync(CancellationToken ct = default);
    /// <summary>
    /// options carries the port-watch settings for this reconcile pass, and the result is returned
    /// as an int.
    /// </summary>
    Task<int> ReconcileHostPortForwardsAsync(MelneVex.Platform.Services.Container.PortWatchOptions options, CancellationToken ct = default);

    // Graceful scoped service restart (no SSH escape hatch for operators).
    Task<(bool ok, string message)> RestartServiceAsync(string serviceType, CancellationToken ct = default);
}

/// <summary>
/// Controls the infrastructure stack as a whole: status, start with optional options, stop, one
/// combined health check, and the registry mirror setting.
/// </summary>
public interface IInfrastructureStackService
{
    Task<InfrastructureStackStatus> GetStackStatusAsync();
    Task<InfrastructureStackStartResult> StartStackAsync(InfrastructureStackOptions? options = null);
    Task StopStackAsync();

    // Spec 2026-05-08-infra-health-invariants: stack-level summary for the header badge
    // in Sektion 1. Aggregates port-forward health + service-container health in one probe.
    Task<InfrastructureStackHealth> HealthCheckAsync();

    /// <summary>
    /// Reading the mirror is synchronous; setting it is asynchronous.
    /// </summary>
    string GetRegistryMirror();
    Task SetRegistryMirrorAsync(string registry);
}

/// <summary>
/// Installs an app from a request. The subdomain check takes an instance id to exclude, so an
/// existing instance can be checked against its own subdomain; null excludes none.
/// </summary>
public interface IInstallAppOrchestrator
{
    Task<InstallResult> InstallAsync(InstallRequest request, Action<string>? onLog = null, CancellationToken ct = default);
    Task<bool> CheckSubdomainAvailableAsync(string subdomain, string baseDomain, string? excludeInstanceId, CancellationToken ct = default);
}

/// <summary>
/// The two listings differ only in whether orphaned records are included.
/// </summary>
public interface IInstalledAppsService
{
    Task<IReadOnlyList<InstalledAppRecord>> ListAsync(CancellationToken ct = default);
    Task<IReadOnlyList<InstalledAppRecord>> ListAllIncludingOrphansAsync(CancellationToken ct = default);
}

/// <summary>
/// A synchronous store holding the latest health snapshot per instance. Upsert adds or replaces an
/// entry, TryGet follows the Try pattern with a nullable out value, and List returns every entry.
/// </summary>
public interface IInstanceHealthStore
{
    void Upsert(string instanceId, InstanceHealthSnapshot snapshot);
    bool TryGet(string instanceId, out InstanceHealthSnapshot snapshot);
    IReadOnlyList<InstanceHealthEntry> List();
}

/// <summary>
/// Resolves each directory of an instance from its id: root, data, compose, config, and the host
/// path for its secrets.
/// </summary>
public interface IInstancePathResolver
{
    Task<string> GetInstanceRootAsync(string instanceId);
    Task<string> GetDataDirAsync(string instanceId);
    Task<string> GetComposeDirAsync(string instanceId);
    Task<string> GetConfigDirAsync(string instanceId);
    Task<string> GetSecretsHostPathAsync(string instanceId);
}

/// <summary>
/// Reads persisted instance state; GetAsync may return null for an id that has no state.
/// </summary>
public interface IInstanceStateRepository
{
    Task<MelneVex.Platform.Services.Domain.InstanceState?> GetAsync(string instanceId, CancellationToken ct = default);
    Task<IReadOnlyList<MelneVex.Platform.Services.Domain.InstanceState>> ListAsync(CancellationToken ct = default);
}

/// <summary>
/// MinIO administration for per-app access. Attaching refers to the policy and the service account
/// by name, so both must already exist; in order, create the account, apply the policy, then attach
/// it. Removal takes the policy name and the bucket as well as the account.
/// </summary>
public interface IMinIoAdminService
{
    Task<MinIoAdminResult> CreateServiceAccountAsync(string svcUser, string svcSecret, CancellationToken ct);
    Task<MinIoAdminResult> ApplyPolicyAsync(string policyName, string policyJson, CancellationToken ct);
    Task<MinIoAdminResult> AttachPolicyAsync(string policyName, string svcUser, CancellationToken ct);
    Task<MinIoAdminResult> RemoveServiceAccountAsync(string svcUser, string policyName, string bucket, CancellationToken ct);
    Task<MinIoAdminResult> MakeBucketAsync(string bucket, CancellationToken ct);
}

/// <summary>
/// Checks that an app's backend connections work and returns one result per connection.
/// ValidateAsync starts from a provisioning result, and ValidateStoredAsync from the stored secret
/// record.
/// </summary>
public interface IPerAppConnectionValidator
{
    Task<IReadOnlyList<ConnectionValidationResult>> ValidateAsync(MelneVex.Platform.Services.Domain.ProvisionResult provision, CancellationToken ct = default);

    /// <summary>Login-less zweite Erfolgsdefinition neben dem
    /// bestehenden login-basierten Check: probiert die zur Laufzeit gespeicherten Secrets
    /// (AppSecretRecord) direkt gegen Postgres/Redis/MinIO/NATS, OHNE anzunehmen ein
    /// bereits-laufender Container habe ein Passwort-Tupel irgendwo persistiert.</summary>
    Task<IReadOnlyList<ConnectionValidationResult>> ValidateStoredAsync(MelneVex.Platform.Services.Models.AppSecretRecord record, CancellationToken ct = default);
}

/// <summary>
/// Provisions and removes the backing resources declared in an app's InfrastructureSpec, keyed by
/// app id, instance id and slug.
/// </summary>
public interface IPerAppInfraProvisioningService
{
    // Computes the per-app connection block (kind:"Generic" service objects + artifacts)
    // matching what ProvisionAsync returns, deterministically and without re-provisioning
    // remote backends. Used by GenerateAppBackendCapabilities to repair an instance that was
    // provisioned before this method returned Infrastructure on its success branch.
    MelneVex.Platform.Services.AppStore.InfraConnectionInfo ComputeConnectionInfo(
        string appId, string instanceId, string appSlug, InfrastructureSpec spec);
    /// <summary>
    /// Takes the same identifiers and spec as ComputeConnectionInfo, which is what lets the
    /// computed connection block line up with the provisioned one.
    /// </summary>
    Task<MelneVex.Platform.Services.Domain.ProvisionResult> ProvisionAsync(
        string appId, string instanceId, string appSlug, InfrastructureSpec spec, CancellationToken ct = default);
    Task DeprovisionAsync(
        string appId, string instanceId, string appSlug, InfrastructureSpec spec, CancellationToken ct = default);

    /// <summary>
    /// Idempotently re-CREATEs ONE declared infrastructure resource (per-app DB / NATS account / bucket /
    /// Redis tenant) from the CURRENT declaration — independent of (possibly-gone) runtime secrets. A no-op + informative
    /// message when the service/resource isn't declared or already exists. Returns (changed, message).
    /// instanceId optional — only NATS uses it (accounts/{app}-{instanceId8}.conf filename); pass "" / null
    /// for other services.
    /// </summary>
    Task<(bool changed, string message)> ReProvisionAsync(string appSlug, string serviceType, string? instanceId = null, CancellationToken ct = default);
}

/// <summary>
/// Administration of registered Postgres instances, addressed by instance id. It covers databases,
/// users and grants, tables and ad-hoc queries, pg_dump/pg_restore backups, and per-app databases
/// with their roles.
/// </summary>
public interface IPostgresService
{
    Task<List<PostgresInstance>> GetInstancesAsync();
    Task<PostgresInstance> AddInstanceAsync(string name, string host, int port, string adminUser, string adminPassword);
    Task RemoveInstanceAsync(string instanceId);
    Task<bool> TestConnectionAsync(string instanceId);

    // Inspects whether the configured admin role can actually CREATE DATABASE.
    // Cheap probe (one round-trip).
    Task<bool> CanCreateDatabasesAsync(string instanceId, CancellationToken cancellationToken = default);

    // Same CanCreateDatabasesAsync probe PLUS whether the probe connected as the
    // melnevexRoleName override rather than the `melnevex` default (host overrides win). Lets the
    // validator + InfraSetupPage Node banner name the role correctly instead of always saying "melnevex".
    Task<PostgresConnectionProbe?> ProbeConnectionAsync(string instanceId, CancellationToken cancellationToken = default);

    // Database management
    Task<List<PostgresDatabase>> GetDatabasesAsync(string instanceId);
    /// <summary>
    /// Postgres requires the owner role to exist, so create that user first, for example with
    /// CreateUserAsync.
    /// </summary>
    Task CreateDatabaseAsync(string instanceId, string databaseName, string owner);
    Task DropDatabaseAsync(string instanceId, string databaseName);
    Task<PostgresDatabaseSize> GetDatabaseSizeAsync(string instanceId, string databaseName);

    // User management
    Task<List<PostgresUser>> GetUsersAsync(string instanceId);
    Task CreateUserAsync(string instanceId, string username, string password, string[] roles);
    Task DropUserAsync(string instanceId, string username);
    Task UpdateUserPasswordAsync(string instanceId, string username, string newPassword);
    /// <summary>
    /// The privilege is a string passed per call, and RevokeDatabaseAccessAsync takes the same
    /// user, database and privilege triple.
    /// </summary>
    Task GrantDatabaseAccessAsync(string instanceId, string username, string databaseName, string privilege);
    Task RevokeDatabaseAccessAsync(string instanceId, string username, string databaseName, string privilege);

    // Table & Query
    Task<List<PostgresTable>> GetTablesAsync(string instanceId, string databaseName);
    Task<PostgresTableSchema> GetTableSchemaAsync(string instanceId, string databaseName, string tableName);
    /// <summary>
    /// At most maxRows rows come back, 100 when the argument is left out.
    /// </summary>
    Task<PostgresQueryResult> QueryAsync(string instanceId, string databaseName, string sql, int maxRows = 100);

    // Backup & Restore (pg_dump/pg_restore)
    Task<string> BackupDatabaseAsync(string instanceId, string databaseName);
    Task RestoreDatabaseAsync(string instanceId, string databaseName, string backupFilePath);
    Task<List<PostgresBackup>> GetBackupsAsync(string instanceId, string databaseName);

    // === SPEC R — Per-App PostgreSQL Provisioning ===
    Task<AppDatabaseInfo> CreateAppDatabaseAsync(string instanceId, string appName, string appSlug);
    Task<List<AppDatabaseInfo>> ListAppDatabasesAsync(string instanceId);
    /// <summary>
    /// Both names are needed because a Postgres database and a role are separate objects, each
    /// dropped on its own.
    /// </summary>
    Task DropAppDatabaseAsync(string instanceId, string databaseName, string roleName);

    // Slot columns. Override emits a 4th element in EXT_PG; reader back-compats
    // to derive slot from db_name suffix when unset.
    Task<AppDatabaseInfo> CreateAppDatabaseAsync(string instanceId, string appName, string appSlug, string? slot);
    /// <summary>
    /// Drops by app slug and slot rather than by database and role names.
    /// </summary>
    Task DropAppDatabaseForSlotAsync(string instanceId, string appSlug, string? slot);

    /// <summary>Grants CREATEDB at runtime via ALTER ROLE (not via
    /// initdb). Idempotent on the Postgres side.</summary>
    Task GrantCreatedbAsync(string instanceId, string roleName, CancellationToken cancellationToken = default);

    /// <summary>Defensive counterpart to GrantCreatedbAsync for the
    /// uninstall path.</summary>
    Task RevokeCreatedbAsync(string instanceId, string roleName, CancellationToken cancellationToken = default);

    /// <summary>Read-only role introspection for the Slot 3
    /// PG-Role-Inspector UI panel. Returns null when the connection fails (instance unreachable, adminUser lacks
    /// CONNECT privilege, etc.) so the caller can degrade the UI gracefully.</summary>
    Task<PostgresRolePrivileges?> GetRolePrivilegesAsync(string instanceId, string roleName, CancellationToken cancellationToken = default);

    // Reset backup: sets the app role's connection-LOGIN password only (NOT
    // SUPERUSER/CREATEDB — those are granted once at initdb via infra/postgres/create-melnevex-role.sql
    // / k8s/infrastructure/postgres-bootstrap.yaml). Canonical path is Invoke-AppBackendReset.ps1.
    Task<MelnevexRoleReconcileResult> ReconcileMelnevexRoleAsync(CancellationToken cancellationToken = default);

    // Session/Lock management
    Task<List<PostgresConnection>> GetActiveConnectionsAsync(string instanceId, string? databaseName = null, CancellationToken cancellationToken = default);

    // Configuration
    void UpdateDefaultCredentials(string user, string password);
    /// <summary>
    /// Both are synchronous. RefreshDefaultInstance also replaces host and port, while
    /// UpdateDefaultCredentials changes only the user and password.
    /// </summary>
    void RefreshDefaultInstance(string host, int port, string user, string password);
}

/// <summary>
/// Runs an external program with an argument list and a working directory; timeout is optional and
/// defaults to null.
/// </summary>
public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, string workingDirectory, TimeSpan? timeout = null, CancellationToken ct = default);
}

public interface IRecoveryArtifactService
{
    Task<IReadOnlyList<RecoveryArtifact>> GetArtifactsAsync(CancellationToken ct = default);
}

/// <summary>
/// Administration of registered Redis instances: connection, server info and per-database stats,
/// cursor-based key scans and edits, raw commands, and reconciling the platform's requirepass.
/// </summary>
public interface IRedisService
{
    Task<List<RedisInstance>> GetInstancesAsync();
    /// <summary>
    /// password may be null for an instance without one; database selects the Redis logical
    /// database number.
    /// </summary>
    Task<RedisInstance> AddInstanceAsync(string name, string host, int port, string? password, int database);
    Task RemoveInstanceAsync(string instanceId);
    Task<bool> TestConnectionAsync(string instanceId);

    // Info & Monitoring
    Task<RedisServerInfo> GetServerInfoAsync(string instanceId);
    Task<List<RedisDatabaseStats>> GetDatabaseStatsAsync(string instanceId);

    // Key Management
    /// <summary>Cursor-paginated key listing. Pass cursor="0" on the first call and the returned <see cref="RedisKeyPage.NextCursor"/>
    /// on each subsequent call until it is "0". Memory use bounded regardless of key count.</summary>
    Task<RedisKeyPage> ScanKeysAsync(string instanceId, int database, string pattern, int cursor, int pageSize);
    /// <summary>
    /// Returns null for a key it cannot describe.
    /// </summary>
    Task<RedisKeyDetails?> GetKeyDetailsAsync(string instanceId, int database, string key);
    Task<bool> DeleteKeyAsync(string instanceId, int database, string key);
    Task<bool> SetTtlAsync(string instanceId, int database, string key, TimeSpan? ttl);

    // Value Editing
    Task<bool> SetValueAsync(string instanceId, int database, string key, string value, TimeSpan? ttl);

    // Console/Command Execution
    Task<RedisCommandResult> ExecuteCommandAsync(string instanceId, int database, string[] args);

    /// <summary>Nur sofern gemanagtes Passwort fehlt (Skip bei bereits gesetztem config.json).
    /// Canonical: Invoke-AppBackendReset.ps1.</summary>
    Task<RedisRequirepassReconcileResult> ReconcileRequirepassAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Drives a restic repository: init, backup and restore with progress, snapshot listing, integrity
/// check, retention, file listing, and copying to another repository.
/// </summary>
public interface IResticService
{
    Task InitRepositoryAsync(BackupRepositoryConfig config, CancellationToken ct = default);
    Task BackupAsync(BackupRequest request, IProgress<BackupProgressInfo> progress, CancellationToken ct = default);
    Task RestoreAsync(RestoreRequest request, IProgress<BackupProgressInfo> progress, CancellationToken ct = default);
    Task<List<ResticSnapshot>> GetSnapshotsAsync(CancellationToken ct = default);
    Task CheckRepositoryAsync(CancellationToken ct = default);
    /// <summary>
    /// In restic, forget only removes snapshot records; data used only by those snapshots is freed
    /// by a later prune, so call PruneAsync after ForgetAsync to reclaim space.
    /// </summary>
    Task ForgetAsync(RetentionPolicy policy, CancellationToken ct = default);
    Task PruneAsync(CancellationToken ct = default);
    Task<List<string>> ListFilesAsync(string snapshotId, CancellationToken ct = default);
    /// <summary>
    /// pathPrefix limits the structured listing to entries under that path.
    /// </summary>
    Task<List<ResticFileInfo>> ListFilesStructuredAsync(string snapshotId, string pathPrefix, CancellationToken ct = default);
    /// <summary>
    /// The target repository comes with its own config, separate from the source repository's.
    /// </summary>
    Task CopyAsync(string targetRepo, BackupRepositoryConfig targetConfig, CancellationToken ct = default);
}

/// <summary>
/// Runs routing diagnostics for one subdomain and returns them as a report.
/// </summary>
public interface IRoutingDiagnosticService
{
    Task<SubdomainDiagnosticReport> DiagnoseSubdomainAsync(string subdomain, CancellationToken ct = default);
}

/// <summary>
/// Injects an app's secrets either into a named container or into the compose file at composePath.
/// CleanupSecretsAsync removes what was injected for that app id.
/// </summary>
public interface ISecretInjectionService
{
    Task<SecretInjectionResult> InjectSecretsAsync(string appId, string containerName, CancellationToken ct = default);
    Task<SecretInjectionResult> InjectSecretsForComposeAsync(string appId, string composePath, CancellationToken ct = default);
    Task CleanupSecretsAsync(string appId, CancellationToken ct = default);
    Task<List<InjectedSecretInfo>> GetInjectedSecretsAsync(string appId, CancellationToken ct = default);
}

/// <summary>
/// An audit log of secret access. Entries are appended, queried, summarised over an optional time
/// range, and pruned before a given time.
/// </summary>
public interface ISecretsAuditService
{
    Task LogAccessAsync(SecretAuditEntry entry, CancellationToken ct = default);
    Task<List<SecretAuditEntry>> QueryAuditLogAsync(AuditQuery query, CancellationToken ct = default);
    Task<AuditStats> GetAuditStatsAsync(DateTime? from = null, DateTime? to = null, CancellationToken ct = default);
    Task PruneAsync(DateTime before, CancellationToken ct = default);
}

/// <summary>
/// A vault of per-app secrets keyed by app id and key. Store, get, rotate and delete take
/// accessedBy to record who acted, but listing does not.
/// </summary>
public interface ISecretsVaultService
{
    Task<SecretEntry> StoreSecretAsync(SecretStoreRequest request, string accessedBy, CancellationToken ct = default);
    Task<SecretEntry?> GetSecretAsync(string appId, string key, string accessedBy, CancellationToken ct = default);
    Task<List<SecretEntry>> ListSecretsAsync(string appId, CancellationToken ct = default);
    Task<SecretEntry> RotateSecretAsync(string appId, string key, string newValue, string accessedBy, CancellationToken ct = default);
    Task<bool> DeleteSecretAsync(string appId, string key, string accessedBy, CancellationToken ct = default);
    /// <summary>
    /// Export and import each take a password, and importing an export needs the same password it
    /// was exported with.
    /// </summary>
    Task<SecretExport> ExportVaultAsync(string password, CancellationToken ct = default);
    Task<ImportResult> ImportVaultAsync(SecretExport data, string password, CancellationToken ct = default);
    Task<VaultStatus> GetVaultStatusAsync(CancellationToken ct = default);
}

/// <summary>Liefert eine Liste aller Shared-Infra-Services die vom Catalog-
/// Reconcile verwaltet werden, plus pro Service eine Anzeige welche Apps aktuell damit
/// verdrahtet sind. Wird vom AdminController fuer /api/admin/infra/shared-services
/// genutzt und vom CredentialResetDialog fuer die Bestaetigungs-Anzeige beim Reset.
///
/// Liest direkt aus ICredentialCatalogService (File-Cache) — kein DB-Hit, keine
/// REST-Calls. Identische State-Quelle wie der Catalog-Reconcile, sodass UI und
/// Backend-Job nie auseinanderlaufen.</summary>
public interface ISharedInfraCatalogService
{
    Task<IReadOnlyList<SharedInfraServiceInfo>> ListAsync(CancellationToken ct = default);
    Task<SharedInfraServiceInfo?> GetAsync(string serviceType, CancellationToken ct = default);

    // Zentrale Statusaggregation je Shared-Service (AppStore ∪ InfraRegistry
    // ∪ konfigurierte Container), gespeist vom laufenden InfraHealthBackgroundService.
    Task<IReadOnlyDictionary<string, SharedInfraStatus>> GetAllStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// Lists the per-app credentials tied to one shared service type.
    /// </summary>
    Task<IReadOnlyList<AppCredentialInfo>> ListAppCredentialsAsync(string serviceType, CancellationToken ct = default);

    // Safety-Check vor destruktiven Shared-Service-Operationen.
    // Operator soll vor "Reconfigure with new credentials" (rotiert alle dependent
    // Credentials sofort) oder "Reset" (Cluster-wide Datenverlust) sehen welche Apps
    // betroffen sind + ob Backups in den letzten 24h vorhanden sind.
    // File-only — keine DB-Calls, kein Docker-REST.
    Task<InfraOperationSafety> CheckOperationSafetyAsync(string serviceType, InfraOperation operation, CancellationToken ct = default);

    /// <summary>
    /// restartApps defaults to true and follows the token, so pass it by name to reconcile
    /// dependent apps without restarting them.
    /// </summary>
    Task<string> ReconcileDependentAppsAsync(string serviceType, Action<string>? onLog = null, CancellationToken ct = default, bool restartApps = true);
    /// <summary>
    /// Runs cleanup after a reset of the given service type; onLog is optional.
    /// </summary>
    Task PostResetCleanupAsync(string serviceType, Action<string>? onLog = null, CancellationToken ct = default);
}

/// <summary>
/// Deploys and undeploys with SSO registration. preserveSso and keepData default to false and
/// follow the token, so callers name them when passing.
/// </summary>
public interface ISsoAppDeployer
{
    Task<DeploymentResult> DeployWithSsoAsync(SsoDeployRequest req, Action<string>? onLog = null, CancellationToken ct = default);
    /// <summary>
    /// Undeploy with SSO cleanup, optionally preserving the DCR identity for subsequent
    /// reinstall (used by the upgrade orchestrator). `keepData` flows through to the
    /// underlying IAppDeployer.UndeployAppAsync(dataHandling: Keep).
    /// </summary>
    Task<DeploymentResult> UndeployWithSsoAsync(string instanceId, string? knownContainerId = null, CancellationToken ct = default, bool preserveSso = false, bool keepData = false);
}

public interface ISsoRegistrationService
{
    /// <summary>
    /// Authority is the identity provider's base address. Clients are registered and deleted
    /// through dynamic client registration, and a null response means no client was registered.
    /// </summary>
    string Authority { get; }
    Task<DcrRegistrationResponse?> RegisterClientAsync(DcrRegistrationRequest request, CancellationToken ct = default);
    Task<bool> DeleteClientAsync(string clientId, CancellationToken ct = default);
}

/// <summary>
/// Reports messages to the user at three severities: error, warning and info.
/// </summary>
public interface IUserNotifier
{
    void Error(string message);
    void Warning(string message);
    void Info(string message);
}
