/*
 * Small enums shared across the service contracts: run states, health and outcome codes, incident
 * kinds, migration steps, auth and security levels, storage kinds and webhook event kinds.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Unknown is the zero value, so an unset run state reads as Unknown rather than Stopped.
/// </summary>
public enum ExternalAppRunState
{
    Unknown,
    Stopped,
    Running
}

public enum HardwareButton
{
    /// <summary>
    /// Members carry explicit, non-contiguous values, so casting K1 to int gives 4, not 0; keep
    /// these values when reordering or adding members.
    /// </summary>
    K1 = 4,
    K2 = 17,
    K3 = 27,
    K4 = 22
}

public enum ImageSourceState
{
    Unknown,
    Success,
    Failed
}

public enum IncidentKind
{
    CrashLoop,
    Unhealthy,
    StuckStarting,
    Down
}

public enum InfraOperation
{
    Reconfigure,
    Reset,
    Restart
}

/// <summary>
/// Internal, so the enum is visible only inside this assembly.
/// </summary>
internal enum MigrationStep
{
    TlsCert,
    DnsRecord,
    YarpRoute,
    CatalogEntry,
    DbRow,
    OidcClient,
    ComposeFile
}

public enum MinioHealthStatus
{
    NotRunning,
    AllInterfaces,
    LoopbackOnly,
    UnreachableFromNetwork,
    Starting,
    ContainerNotFound,
    NotListening
}

public enum MinioReconfigureOutcome
{
    Success,
    Failed,
    NotFound
}

public enum RecoveryCriticality
{
    Critical,
    High,
    Medium
}

public enum RedisRequirepassReconcileAction
{
    Set,
    AlreadyMatched,
    Skipped,
    Failed
}

/// <summary>
/// NotProvisioned is the zero value, so a default or missing status reads as not provisioned rather
/// than Unknown.
/// </summary>
public enum SharedInfraStatus
{
    NotProvisioned,
    Unknown,
    Healthy,
    Unhealthy
}

public enum StorageKind
{
    Bind,
    Named
}

public enum WebhookEventKind
{
    Error,
    Warning,
    BackupFailure,
    ContainerDown,
    SecurityEvent,
    Test
}
