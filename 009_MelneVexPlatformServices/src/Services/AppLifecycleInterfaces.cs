/*
 * Contracts for the lifecycle of app instances: deploy, recreate, update, change domain and
 * undeploy by instance id, plus provisioning of per-app resources by app slug. Undeploy's data
 * handling defaults to Delete, so callers that want to keep the data or back it up must ask for
 * it.
 */
namespace MelneVex.Platform.Services.Services;

public enum UndeployDataHandling
{
    Keep,
    Delete,
    BackupThenDelete
}

public interface IAppDeployer
{
    /// <summary>
    /// When onLog is supplied, it receives progress lines from the deployment.
    /// </summary>
    Task<DeploymentResult> DeployAppAsync(AppDeployRequest request, Action<string>? onLog = null);
    /// <summary>Spec F — restartet bestehende Container mit frischen Docker-Secrets
    /// (Compose Up --force-recreate). Wird vom Credential-Reset-Pfad aufgerufen.</summary>
    Task<DeploymentResult> RecreateAppAsync(string instanceId, Action<string>? onLog = null, CancellationToken ct = default);
    Task<DeploymentResult> UpdateAppAsync(string instanceId);
    /// <summary>
    /// knownContainerId lets a caller pass a container id it already holds; leaving dataHandling
    /// out deletes the instance's data.
    /// </summary>
    Task<DeploymentResult> UndeployAppAsync(string instanceId, string? knownContainerId = null, UndeployDataHandling dataHandling = UndeployDataHandling.Delete);
    Task<List<DeployedAppInfo>> GetDeployedAppsAsync();
    Task<DeploymentResult> UpdateAppDomainAsync(string instanceId, string newSubdomain);
}

public interface IAppProvisioningService
{
    Task<AppProvisioningResult> ProvisionAppAsync(AppProvisioningRequest request, Action<string>? onLog = null);
    Task<AppProvisioningInfo?> GetProvisioningInfoAsync(string appSlug);
    Task DeprovisionAppAsync(string appSlug);
    Task<List<AppProvisioningInfo>> ListProvisionedAppsAsync();
}
