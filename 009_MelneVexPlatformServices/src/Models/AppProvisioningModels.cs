/*
 * Request and result shapes of app provisioning (AppProvisioningService and the
 * /api/stack/provision endpoints) and of the per-app PostgreSQL database that PostgresService
 * creates and lists.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>What to provision for an app: its identity, optional compose to deploy and the
/// service credentials to store.</summary>
public class AppProvisioningRequest
{
    public string AppId { get; set; } = "";
    public string AppSlug { get; set; } = "";
    public string? ComposeTemplate { get; set; }
    public string? Subdomain { get; set; }
    public string AuthType { get; set; } = "oidc";
    public Dictionary<string, string>? ExtraVariables { get; set; }
    public List<ServiceCredential>? ServiceCredentials { get; set; }
}

/// <summary>Outcome of provisioning: the API key made for the app, where it was deployed and the
/// environment handed to it.</summary>
public class AppProvisioningResult
{
    public bool Success { get; set; }
    public string AppId { get; set; } = "";
    public string AppSlug { get; set; } = "";
    public int? ApiKeyId { get; set; }
    public string? ApiKeyPrefix { get; set; }
    public int Port { get; set; }
    public string Domain { get; set; } = "";
    public string DataDir { get; set; } = "";
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();
    public string? Error { get; set; }
}

/// <summary>One provisioned app as listed by the provisioning service.</summary>
public class AppProvisioningInfo
{
    public string AppId { get; set; } = "";
    public string AppSlug { get; set; } = "";
    public string Domain { get; set; } = "";
    public int Port { get; set; }
    public DateTime ProvisionedAt { get; set; }
}

/// <summary>An app's own PostgreSQL database with the role that owns it.</summary>
public class AppDatabaseInfo
{
    public string AppName { get; set; } = "";
    public string AppSlug { get; set; } = "";
    public string? Slot { get; set; }
    public string DatabaseName { get; set; } = "";
    public string RoleName { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConnectionString { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<string> GrantedPrivileges { get; set; } = new();
}
