/*
 * The web layer's copies of the platform's system, security, DNS, storage and app-deployment
 * results and requests, as DirectAgentClient fills and reads them field by field. Update and
 * certificate results are the platform's own types (UpdateCheckResult, CaInfo, ...).
 */
namespace BradeTro.Web.Services.Agent;

public class AppDiscoveryInfo
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>
/// Memory is created with the object, so it is not null unless it is set to null. CpuTemp is a
/// double and Uptime a long.
/// </summary>
public class SystemStats
{
    public long Uptime { get; set; }
    public double CpuTemp { get; set; }
    public string Hostname { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public MemoryInfo Memory { get; set; } = new();
}

/// <summary>
/// Values are in megabytes. Nothing here forces UsedMB plus AvailableMB to equal TotalMB.
/// </summary>
public class MemoryInfo
{
    public long TotalMB { get; set; }
    public long AvailableMB { get; set; }
    public long UsedMB { get; set; }
}

public class NetworkActionRequest
{
    /// <summary>"dns_add" or "dns_remove", matched case-insensitively.</summary>
    public string? Type { get; set; }
    public string? Hostname { get; set; }
    public string? IpAddress { get; set; }
}

/// <summary>
/// Every string field starts as an empty string, so ErrorMessage, Username and AuthType are never
/// null unless set to null.
/// </summary>
public class ApiAuditEntry
{
    public DateTime Timestamp { get; set; }
    public string Method { get; set; } = "";
    public string Path { get; set; } = "";
    public int StatusCode { get; set; }
    public int ResponseTimeMs { get; set; }
    public string ClientIp { get; set; } = "";
    public string UserAgent { get; set; } = "";
    public string Username { get; set; } = "";
    public string AuthType { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
}




/// <summary>
/// Granted and Expired are separate flags, so a permission can be recorded as both granted and
/// expired.
/// </summary>
public class PhysicalPermissionStatus
{
    public string OperationId { get; set; } = "";
    public bool Granted { get; set; }
    public bool Expired { get; set; }
    public string Description { get; set; } = "";
}

public class SecurityLevelResult
{
    public string ClientIp { get; set; } = "";
    public string Level { get; set; } = "";
    public string AuthLevel { get; set; } = "";
}

/// <summary>
/// Holds three session timeouts in minutes, one each for home, local and remote clients. The two
/// subnet lists start empty, and the remote-only rules are two separate flags.
/// </summary>
public class AdaptiveSecurityConfigResult
{
    public bool Enabled { get; set; }
    public List<string> HomeSubnets { get; set; } = new();
    public List<string> LocalSubnets { get; set; } = new();
    public int HomeSessionTimeoutMinutes { get; set; }
    public int LocalSessionTimeoutMinutes { get; set; }
    public int RemoteSessionTimeoutMinutes { get; set; }
    public bool RemoteRequires2FA { get; set; }
    public bool RemoteRestrictedOperations { get; set; }
}



/// <summary>
/// Source is the only nullable field. IsManaged is a plain flag that starts false.
/// </summary>
public class DnsResponderRecord
{
    public string Hostname { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public bool IsManaged { get; set; }
    public string? Source { get; set; }
}

/// <summary>
/// Carries raw byte counts alongside UsedPercentage and preformatted GB strings. This type computes
/// none of them from the others, so all of them must be filled when a drive is built.
/// </summary>
public class StorageDriveInfoDto
{
    public string Device { get; set; } = "";
    public string MountPoint { get; set; } = "";
    public string FileSystemType { get; set; } = "";
    public long TotalSizeBytes { get; set; }
    public long AvailableBytes { get; set; }
    public long UsedBytes { get; set; }
    public bool IsReady { get; set; }
    public bool IsLinuxNative { get; set; }
    public string Label { get; set; } = "";
    public double UsedPercentage { get; set; }
    public string TotalSizeGb { get; set; } = "";
    public string AvailableGb { get; set; } = "";
}

/// <summary>
/// The total and the per-app entries sit side by side. Nothing here makes TotalSizeBytes the sum of
/// the AppUsages sizes, or TotalApps the length of that list.
/// </summary>
public class StorageUsageInfoDto
{
    public string StorageRoot { get; set; } = "";
    public int TotalApps { get; set; }
    public long TotalSizeBytes { get; set; }
    public List<AppStorageUsageDto> AppUsages { get; set; } = new();
    public string TotalSizeDisplay { get; set; } = "";
}

public class AppStorageUsageDto
{
    public string AppId { get; set; } = "";
    public long SizeBytes { get; set; }
    public string SizeDisplay { get; set; } = "";
}

public class SystemConfigDto
{
    public string DefaultStorageRoot { get; set; } = "";
    public string BaseLanDomain { get; set; } = "";
    public string ServerIp { get; set; } = "";
}

/// <summary>
/// Subdomain is the only nullable field. Variables starts as an empty dictionary, so a request
/// without variables still has one.
/// </summary>
public class AppDeployRequestDto
{
    public string AppId { get; set; } = "";
    public string ComposeTemplate { get; set; } = "";
    public string AuthType { get; set; } = "";
    public Dictionary<string, string> Variables { get; set; } = new();
    public string? Subdomain { get; set; }
}

/// <summary>
/// Error is nullable and goes with Success. Port, Domain and the two directories have non-null
/// defaults even on a failed result.
/// </summary>
public class DeploymentResultDto
{
    public bool Success { get; set; }
    public string AppId { get; set; } = "";
    public int Port { get; set; }
    public string Domain { get; set; } = "";
    public string DataDir { get; set; } = "";
    public string ComposeDir { get; set; } = "";
    public string? Error { get; set; }
}

/// <summary>
/// Keeps the same AppId, Domain, Port, ComposeDir and DataDir fields as DeploymentResultDto,
/// without Success or Error.
/// </summary>
public class DeployedAppDto
{
    public string AppId { get; set; } = "";
    public string Domain { get; set; } = "";
    public int Port { get; set; }
    public string ComposeDir { get; set; } = "";
    public string DataDir { get; set; } = "";
}

/// <summary>
/// Errors and Warnings are separate lists, both starting empty. Valid is a flag kept apart from
/// them, not computed from Errors.
/// </summary>
public class ValidationResultDto
{
    public bool Valid { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Ports and Routing are nullable, so a manifest can carry neither.
/// </summary>
public class AppManifestDto
{
    public string SchemaVersion { get; set; } = "";
    public string AppId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Category { get; set; } = "";
    public AppPortsDto? Ports { get; set; }
    public AppRoutingDto? Routing { get; set; }
}

public class AppPortsDto
{
    public int Internal { get; set; }
    public string Protocol { get; set; } = "";
}

public class AppRoutingDto
{
    public string Subdomain { get; set; } = "";
    public string BasePath { get; set; } = "";
}

/// <summary>
/// Fields and Sso are both nullable, so a schema can have no field list and no SSO section.
/// </summary>
public class AppConfigSchemaDto
{
    public string SchemaVersion { get; set; } = "";
    public string AppId { get; set; } = "";
    public List<ConfigSchemaFieldDto>? Fields { get; set; }
    public SsoConfigDto? Sso { get; set; }
}

/// <summary>
/// MinLength, DefaultValue, InjectFrom and Options are all nullable. Options stays null rather than
/// empty when no choices are given.
/// </summary>
public class ConfigSchemaFieldDto
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Required { get; set; }
    public string? DefaultValue { get; set; }
    public int? MinLength { get; set; }
    public string? InjectFrom { get; set; }
    public List<string>? Options { get; set; }
}

public class SsoConfigDto
{
    public bool Enabled { get; set; }
    /// <summary>
    /// AutoRegister starts true, the only property in these files that does, so an SSO section that
    /// leaves it out keeps it true.
    /// </summary>
    public bool AutoRegister { get; set; } = true;
    public string ClientName { get; set; } = "";
    public string RedirectUriPattern { get; set; } = "";
    public string PostLogoutUriPattern { get; set; } = "";
    public List<string> Scopes { get; set; } = new();
    public string ClientAuthMethod { get; set; } = "";
}
