/*
 * Deploys and undeploys single sign-on app instances by coordinating the OIDC registration
 * service, a per-instance client store, the secrets vault, secret injection, MediatR role commands
 * and the inner app deployer. A deploy first looks for a stored client for the instance; if there
 * is none, it registers one, saves the record and creates the declared roles. On both paths
 * FinalizeDeployAsync then vaults and injects the secret, merges SSO values into the deploy inputs
 * and calls the deployer. Failures after registration undo the client, the record and the deployed
 * resources unless the caller asked to keep them. Undeploy is serialized per instance through the
 * operation service.
 */
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Platform.Domain.Entities;
using MediatR;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Models;
using MelneVex.Platform.Services.Services.InstanceOperations;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Deploys an app, registering an OIDC client first when SSO is enabled.
///
/// Flow:
/// 1. Reuse the instance's stored SSO client, or register a new one via DCR
///    and store it.
/// 2. Auto-create the app's declared roles scoped to the new client.
/// 3. Store the client secret in the vault, inject it, and hand the deploy
///    off to IAppDeployer with the SSO variables bound.
/// </summary>
public class SsoAwareDeploymentService : ISsoAppDeployer
{
    private readonly ILogger<SsoAwareDeploymentService> _logger;
    private readonly SsoRegistrationService _sso;
    private readonly SsoSecretStore _store;
    private readonly IInstanceOperationService _operations;
    private readonly IAppDeployer _deploy;
    private readonly ISecretsVaultService _vault;
    private readonly ISecretInjectionService _injection;
    private readonly IAppSecretCatalog _secretCatalog;
    private readonly ILanDomainProvider _lanDomainProvider;
    /// <summary>
    /// Used only to dispatch CreateRoleCommand for declared roles.
    /// </summary>
    private readonly ISender _sender;

    public SsoAwareDeploymentService(
        ILogger<SsoAwareDeploymentService> logger,
        SsoRegistrationService sso,
        SsoSecretStore store,
        IAppDeployer deploy,
        ISecretsVaultService vault,
        ISecretInjectionService injection,
        IAppSecretCatalog secretCatalog,
        ILanDomainProvider lanDomainProvider,
        ISender sender,
        IInstanceOperationService operations)
    {
        _logger = logger;
        _sso = sso;
        _store = store;
        _deploy = deploy;
        _vault = vault;
        _injection = injection;
        _secretCatalog = secretCatalog;
        _lanDomainProvider = lanDomainProvider;
        _sender = sender;
        _operations = operations;
    }

    /// <summary>
    /// Missing input or a registration error returns a failed result instead of throwing. An
    /// exception from FinalizeDeployAsync for a newly registered client is rethrown after an
    /// attempt to delete that client and its record.
    /// </summary>
    public virtual async Task<DeploymentResult> DeployWithSsoAsync(SsoDeployRequest req, Action<string>? onLog = null, CancellationToken ct = default)
    {
        // The subdomain builds the redirect URIs, and both values feed the inner deploy request.
        if (string.IsNullOrWhiteSpace(req.AppId) || string.IsNullOrWhiteSpace(req.Subdomain))
        {
            return new DeploymentResult { Success = false, Error = "appId and subdomain are required" };
        }

        // A null, empty or whitespace-only InstanceId falls back to AppId, which then becomes the
        // key for the store, vault and injection calls.
        var instanceId = !string.IsNullOrWhiteSpace(req.InstanceId) ? req.InstanceId! : req.AppId;
        onLog?.Invoke($"[sso] starting SSO deploy for {req.AppId} (instance={instanceId}, subdomain={req.Subdomain})");

        // 1. If an SSO client for this instance already exists in the STORE, reuse it.
        //    Keyed on instanceId (not appId) so each app instance of the same
        //    recipe gets its own independent client.
        var existing = await _store.LoadAsync(instanceId, ct);
        // The reuse path skips registration and role creation, and exceptions from
        // FinalizeDeployAsync propagate here without deleting the existing client.
        if (existing is not null)
        {
            onLog?.Invoke($"[sso] reusing existing OIDC client {existing.ClientId} for {instanceId}");
            _logger.LogInformation("[SsoAware] Instance {InstanceId} (app={AppId}) already has an SSO client {ClientId}; reusing",
                instanceId, req.AppId, existing.ClientId);

            return await FinalizeDeployAsync(req, instanceId, existing, onLog, ct);
        }

        // 2. Register a new client
        var baseDomain = !string.IsNullOrWhiteSpace(req.BaseDomain) ? req.BaseDomain! : _lanDomainProvider.CurrentDomain;
        // Both URIs are the subdomain prefixed to the base domain over https, so they must match
        // the host the app is served on. The base domain comes from the request or, if blank, from
        // the provider's current LAN domain.
        var redirectUri = $"https://{req.Subdomain}.{baseDomain}/signin-oidc";
        var postLogoutUri = $"https://{req.Subdomain}.{baseDomain}/signout-callback-oidc";
        // A blank scope string falls back to the registration service's configured defaults. The
        // chosen value is both sent and stored, so a reused client later reports the same scopes.
        var scopes = !string.IsNullOrWhiteSpace(req.Scopes) ? req.Scopes! : _sso.Options.DefaultScopes;

        // The client is registered for the authorization-code flow, with client_secret_basic used
        // when the request leaves the auth method null. The metadata records the app id, the
        // instance id and the UTC install time in round-trip ISO 8601 format.
        var dcrRequest = new DcrRegistrationRequest
        {
            ClientName = req.AppId,
            RedirectUris = [redirectUri],
            PostLogoutRedirectUris = [postLogoutUri],
            GrantTypes = ["authorization_code"],
            ResponseTypes = ["code"],
            Scope = scopes,
            TokenEndpointAuthMethod = req.ClientAuthMethod ?? "client_secret_basic",
            Metadata = new Dictionary<string, object?>
            {
                ["melnevex_app_id"] = req.AppId,
                ["melnevex_instance_id"] = instanceId,
                ["melnevex_installed_at"] = DateTime.UtcNow.ToString("O")
            }
        };

        DcrRegistrationResponse dcr;
        // A registration error ends the deploy before anything is stored, so nothing needs rolling
        // back at that point.
        try
        {
            dcr = await _sso.RegisterClientAsync(dcrRequest, ct);
        }
        catch (Exception ex)
        {
            return new DeploymentResult { Success = false, Error = "SSO registration failed: " + ex.Message };
        }

        // A response without a secret is stored with an empty string instead of null.
        var stored = new StoredSsoClient
        {
            AppId = req.AppId,
            InstanceId = instanceId,
            ClientId = dcr.ClientId,
            ClientSecret = dcr.ClientSecret ?? "",
            Authority = _sso.Authority,
            RedirectUri = redirectUri,
            PostLogoutRedirectUri = postLogoutUri,
            Scopes = scopes,
            CreatedAt = DateTime.UtcNow
        };
        // Saving first means FinalizeDeployAsync works from the same record that a later redeploy
        // of this instance would load and reuse.
        await _store.SaveAsync(stored, ct);
        // Roles are created only on this new-registration path, never when an existing client is
        // reused.
        await ProvisionDeclaredRolesAsync(req, instanceId, dcr.ClientId, onLog, ct);

        // 4. Hand off to the normal deploy pipeline with the client pre-bound.
        try
        {
            return await FinalizeDeployAsync(req, instanceId, stored, onLog, ct);
        }
        catch (Exception ex)
        {
            // This catch sees only thrown exceptions; a deployer that returns a failed result is
            // rolled back inside FinalizeDeployAsync instead.
            _logger.LogError(ex, "[SsoAware] Deploy failed after SSO registration; rolling back client {ClientId}", dcr.ClientId);
            // Cleanup: delete the OIDC client so we don't leak it.
            try
            {
                // The client is deleted before its record, so if client deletion throws, the
                // record is skipped and still holds the client id.
                await _sso.DeleteClientAsync(dcr.ClientId, ct);
                await _store.DeleteAsync(instanceId, ct);
            }
            catch (Exception cleanupEx)
            {
                _logger.LogError(cleanupEx, "[SsoAware] Rollback failed; client {ClientId} may be orphaned", dcr.ClientId);
            }
            // The original exception is rethrown after the rollback attempt, even when the
            // rollback itself failed.
            throw;
        }
    }

    /// <summary>
    /// Auto-create each declared role as a role scoped to the just-registered
    /// OIDC client. Failures are logged and do not stop the deploy.
    /// </summary>
    private async Task ProvisionDeclaredRolesAsync(
        SsoDeployRequest req,
        string instanceId,
        string clientId,
        Action<string>? onLog,
        CancellationToken ct)
    {
        // The pattern covers both a null and an empty role list.
        if (req.DeclaredRoles is not { Count: > 0 })
        {
            _logger.LogDebug("[SsoAware] No declared roles for {AppId} (instance {InstanceId})", req.AppId, instanceId);
            return;
        }

        foreach (var role in req.DeclaredRoles)
        {
            // A null name is treated as empty and names are trimmed. Blank entries are skipped,
            // and a name with surrounding spaces creates its role under the trimmed name.
            var roleName = (role.Name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(roleName))
                continue;

            try
            {
                // Each role is sent as its own command carrying the client id as its scope, so an
                // exception affects only that role and the loop continues.
                await _sender.Send(new CreateRoleCommand(roleName, clientId, role.Description), ct);
                onLog?.Invoke($"[sso] auto-created role '{roleName}' for {req.AppId} (scoped to client {clientId})");
                _logger.LogInformation(
                    "[SsoAware] Auto-created role '{Role}' for instance {InstanceId} scoped to client {ClientId}",
                    roleName, instanceId, clientId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "[SsoAware] Role auto-provision for '{Role}' on instance {InstanceId} failed: {ExType}: {ExMessage}",
                    roleName, instanceId, ex.GetType().Name, ex.Message);
                onLog?.Invoke($"[sso] warning: auto-creating role '{roleName}' failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Shared by the reuse and new-registration paths. It always vaults and injects the secret
    /// before deploying, and when the deployer returns failure it performs the rollback itself
    /// unless KeepOnFailure is set.
    /// </summary>
    private async Task<DeploymentResult> FinalizeDeployAsync(SsoDeployRequest req, string instanceId, StoredSsoClient stored, Action<string>? onLog, CancellationToken ct)
    {
        // Vault the OIDC client secret and inject it into the instance.
        onLog?.Invoke("[sso] storing client secret in vault and injecting as tmpfs");
        // The secret is vaulted under the instance id with a fixed key, so each instance of the
        // same app has its own entry.
        await _vault.StoreSecretAsync(new SecretStoreRequest
        {
            AppId = instanceId,
            Key = "sso-client-secret",
            Value = stored.ClientSecret,
            Description = $"OIDC client secret for {instanceId} (app={req.AppId})",
            Type = "sso"
        }, accessedBy: "sso-deploy", ct);

        // An injection failure is only logged as a warning; the deployer's own result decides
        // success.
        var injectionResult = await _injection.InjectSecretsAsync(instanceId, instanceId, ct);
        if (!injectionResult.Success)
        {
            onLog?.Invoke($"[sso] warning: secret injection reported issues: {string.Join(", ", injectionResult.Errors)}");
            _logger.LogWarning("[SsoAware] Secret injection had issues: {Errors}",
                string.Join(", ", injectionResult.Errors));
        }

        // Contract-based apps receive the SSO values as env values; all other
        // apps receive them as template variables.
        System.Collections.Generic.IDictionary<string, string> ssoVariables;
        // IsContractBased guarantees EnvValues is non-null, which justifies the null-forgiving
        // copy. Contract env keys compare case-insensitively, while template variables keep the
        // default case-sensitive comparer.
        if (req.IsContractBased)
        {
            ssoVariables = new Dictionary<string, string>(req.EnvValues!, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // Both branches copy the input, so the SSO entries added next do not change the
            // caller's request dictionaries.
            ssoVariables = req.Variables is not null
                ? new Dictionary<string, string>(req.Variables)
                : new Dictionary<string, string>();
        }
        // SSO entries are written with the indexer, so they replace any same-named values the
        // request supplied.
        BuildSsoVariables(ssoVariables, stored, req.Audience, req.AppId, req.TrustedCaPath, req.IsContractBased);

        // Fields common to both app styles are set here; the style-specific inputs are set below.
        var deployReq = new AppDeployRequest
        {
            AppId = req.AppId,
            InstanceId = instanceId,
            ComposeTemplate = req.ComposeTemplate,
            Subdomain = req.Subdomain,
            AuthType = req.AuthType,
            Image = req.Image,
            KeepOnFailure = req.KeepOnFailure,
            InfraNeeds = req.InfraNeeds
        };

        // Contract apps get env values and no template variables. Both casts below succeed because
        // both branches above built a Dictionary.
        if (req.IsContractBased)
        {
            deployReq.Variables = null;
            deployReq.ContractPath = req.ContractPath;
            deployReq.EnvValues = (IReadOnlyDictionary<string, string>)ssoVariables;
            deployReq.EnvSecrets = req.EnvSecrets;
        }
        else
        {
            deployReq.Variables = (Dictionary<string, string>)ssoVariables;
        }

        onLog?.Invoke("[sso] handing off to AppDeploymentService (inner deploy)");
        // The cancellation token is not passed to the inner deploy.
        var result = await _deploy.DeployAppAsync(deployReq, onLog);

        if (result.Success)
        {
            // Only a successful result carries the client id back to the caller.
            result.SsoClientId = stored.ClientId;
        }
        else
        {
            // With KeepOnFailure, the container, client, record and secrets all stay for
            // inspection and nothing is rolled back.
            if (req.KeepOnFailure)
            {
                onLog?.Invoke($"[sso] keep-on-failure: leaving resources for {req.InstanceId ?? req.AppId} in place (inspect, then clean up on the job page)");
                return result;
            }

            // Roll back the side effects. The SSO client and secrets were
            // registered before the handoff and would otherwise be orphaned.
            // A data-keeping install (upgrade) keeps its data and SSO identity.
            var upgradeKeep = req.KeepData && !req.KeepOnFailure;
            // When KeepData is set (an upgrade), the rollback undeploy preserves data and the
            // client and record are kept. Otherwise everything is removed, including the client.
            onLog?.Invoke($"[sso] install failed ({result.Error}); rolling back side effects for {req.InstanceId ?? req.AppId}" +
                (upgradeKeep ? " (keeping data + SSO identity — upgrade)" : ""));
            try
            {
                // Rollback problems, whether reported or thrown, are only logged and do not change
                // the returned deploy result.
                var undoneResult = await _deploy.UndeployAppAsync(req.InstanceId ?? req.AppId, null,
                    upgradeKeep ? UndeployDataHandling.Keep : UndeployDataHandling.Delete);
                if (!undoneResult.Success)
                    onLog?.Invoke($"[sso] rollback incomplete: {undoneResult.Error}");
            }
            catch (Exception rollbackEx)
            {
                _logger.LogError(rollbackEx, "[SsoAware] Rollback of failed install for {InstanceId} reported failure; resources may leak", req.InstanceId ?? req.AppId);
            }

            // Client and record deletions are tried separately, so a failed client deletion still
            // lets the record be removed.
            if (!upgradeKeep)
            {
                try
                {
                    await _sso.DeleteClientAsync(stored.ClientId, ct);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "[SsoAware] Failed to delete SSO client {ClientId} during failed-install rollback", stored.ClientId);
                }
                try
                {
                    await _store.DeleteAsync(instanceId, ct);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "[SsoAware] Failed to delete SSO store record for {InstanceId} during failed-install rollback", instanceId);
                }
            }
            else
            {
                _logger.LogInformation("[SsoAware] Upgrade rollback for {InstanceId}: SSO client {ClientId} + record preserved (data kept)",
                    instanceId, stored.ClientId);
            }
        }

        // The deployer's result is returned as is, plus the client id on success, even when the
        // rollback partly failed.
        return result;
    }

    /// <summary>Undeploy an SSO-aware app. Deletes the OIDC client unless preserveSso is set, and cleans up associated secrets unless keepData is set.</summary>
    public async Task<DeploymentResult> UndeployWithSsoAsync(string instanceId, string? knownContainerId = null, CancellationToken ct = default, bool preserveSso = false, bool keepData = false)
    {
        // A blank id fails before any operation is begun, so there is nothing to complete.
        if (string.IsNullOrWhiteSpace(instanceId))
            return new DeploymentResult { Success = false, Error = "instanceId is required" };

        // Serialize against the other lifecycle ops for this instance. A
        // joined submission inherits the RUNNING operation's identity-outcome
        // intent, not its own.
        var (operation, isOwner) = await _operations.BeginOrJoinAsync(
            instanceId, InstanceOperationType.Uninstall, preserveSso, keepData, startedBy: "sso-undeploy", ct: ct);
        // Example: a joined call passing preserveSso true, on an operation begun with false, still
        // deletes the client.
        var effectivePreserveSso = isOwner ? preserveSso : operation.PreserveSsoIdentity;

        // Complete on EVERY exit. An exception thrown before the undeploy
        // ran leaves the outcome false.
        DeploymentResult? outcome = null;
        try
        {
            // The callback records the undeploy result as soon as it exists, so the finally block
            // can read it even though the value is returned from inside the try.
            return await UndeployCoreAsync(
                instanceId, knownContainerId, ct, effectivePreserveSso, keepData, operation, isOwner, r => outcome = r);
        }
        finally
        {
            // Completion uses the captured undeploy result, so warnings or errors in the later
            // cleanup steps do not change the reported outcome.
            if (isOwner)
                await _operations.CompleteAsync(operation, outcome?.Success == true, ct);
        }
    }

    private async Task<DeploymentResult> UndeployCoreAsync(
        string instanceId, string? knownContainerId, CancellationToken ct,
        bool preserveSso, bool keepData, InstanceOperation operation, bool isOwner,
        Action<DeploymentResult> capture)
    {
        // keepData chooses whether the undeploy preserves data, and it also gates the vault, tmpfs
        // and catalog cleanup below.
        var dataHandling = keepData ? UndeployDataHandling.Keep : UndeployDataHandling.Delete;
        // The record is loaded before the undeploy so its client id is still known after the
        // container is gone.
        var stored = await _store.LoadAsync(instanceId, ct);

        var result = await _deploy.UndeployAppAsync(instanceId, knownContainerId, dataHandling);
        capture(result);

        if (!result.Success)
        {
            // A live container may still use the OIDC client, so the client
            // and its record survive for the retry.
            _logger.LogError(
                "[SsoAware] undeploy aborted for {InstanceId}: {Error}; SSO client preserved until the container is gone",
                instanceId, result.Error);
            return result;
        }

        // A client deletion failure is logged and ignored, so the rest of the cleanup still runs.
        if (stored is not null && !preserveSso)
        {
            try
            {
                await _sso.DeleteClientAsync(stored.ClientId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[SsoAware] Failed to delete SSO client for {InstanceId}; continuing with undeploy", instanceId);
            }
        }
        else if (stored is not null)
        {
            _logger.LogInformation("[SsoAware] Reinstall: preserving OIDC client {ClientId} for {InstanceId}",
                stored.ClientId, instanceId);
        }

        // Clean up vault secrets and injected (tmpfs) secrets. Preserved on
        // a data-keeping undeploy so a later reinstall can rehydrate them.
        if (!keepData)
        {
            try
            {
                // Every secret listed for the instance is deleted, not only the SSO secret. An
                // exception on one stops the loop, and the remaining secrets stay.
                var secrets = await _vault.ListSecretsAsync(instanceId, ct);
                foreach (var s in secrets)
                {
                    await _vault.DeleteSecretAsync(instanceId, s.Key, accessedBy: "sso-undeploy", ct);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[SsoAware] Failed to clean vault secrets for {InstanceId}", instanceId);
            }

            try
            {
                await _injection.CleanupSecretsAsync(instanceId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[SsoAware] Failed to cleanup tmpfs secrets for {InstanceId}", instanceId);
            }
        }

        // The SSO store record goes together with the deleted client.
        if (stored is not null && !preserveSso)
        {
            // This delete has no catch around it, so an exception here propagates and skips the
            // catalog cleanup.
            await _store.DeleteAsync(instanceId, ct);
        }

        if (!keepData)
        {
            try
            {
                // The catalog entry is removed last and, like the vault cleanup, is skipped on a
                // data-keeping undeploy.
                await _secretCatalog.DeleteAsync(instanceId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[SsoAware] Failed to delete app secret catalog entry for {InstanceId}", instanceId);
            }
        }

        return result;
    }

    /// <summary>
    /// Writes SSO values into the given dictionary under one of two key schemes. Example: a
    /// template app with appId wiki and no audience override gets ssoAudience wiki-api, while a
    /// contract app gets only the client id and secret, plus the CA path when one is given.
    /// </summary>
    internal static void BuildSsoVariables(
        IDictionary<string, string> values, StoredSsoClient stored,
        string? audienceOverride, string appId,
        string? trustedCaPath = null, bool isContractBased = false)
    {
        if (isContractBased)
        {
            values["MELNEVEX_OIDC_CLIENT_ID"] = stored.ClientId;
            values["MELNEVEX_OIDC_CLIENT_SECRET"] = stored.ClientSecret;
        }
        else
        {
            values["ssoClientSecret"] = stored.ClientSecret;
            values["ssoAuthority"] = stored.Authority;
            values["ssoClientId"] = stored.ClientId;
            values["ssoAudience"] = !string.IsNullOrWhiteSpace(audienceOverride)
                ? audienceOverride!
                : $"{appId}-api";
            values["ssoRedirectUri"] = stored.RedirectUri;
            values["ssoPostLogoutUri"] = stored.PostLogoutRedirectUri;
            values["ssoScopes"] = stored.Scopes;
        }

        // A null or empty path adds no CA entry, but a whitespace-only path is still written.
        if (!string.IsNullOrEmpty(trustedCaPath))
        {
            if (isContractBased)
                values["MELNEVEX_TRUSTED_CA_PATH"] = trustedCaPath!;
            else
                values["trustedCaPath"] = trustedCaPath!;
        }
    }
}

/// <summary>
/// Input to DeployWithSsoAsync; IsContractBased decides which app style it describes.
/// </summary>
public class SsoDeployRequest
{
    public string AppId { get; set; } = "";
    /// <summary>Instance this deploy creates — the SSO store + secret-scope
    /// key. Defaults to AppId.</summary>
    public string? InstanceId { get; set; }
    public string Subdomain { get; set; } = "";
    public string? BaseDomain { get; set; }
    public string ComposeTemplate { get; set; } = "";
    public string? Scopes { get; set; }
    public string? ClientAuthMethod { get; set; }
    public string? AuthType { get; set; }
    public string? TrustedCaPath { get; set; }
    public string? Audience { get; set; }
    public Dictionary<string, string>? Variables { get; set; }
    public string? Image { get; set; }
    public string? ContractPath { get; set; }
    public IReadOnlyDictionary<string, string>? EnvValues { get; set; }
    public IReadOnlyList<string>? EnvSecrets { get; set; }
    public IReadOnlyList<MelneVex.Platform.Services.AppStore.ComposeContractRole>? DeclaredRoles { get; set; }
    /// <summary>Passed through unchanged to the deploy request; see
    /// AppDeployRequest.InfraNeeds.</summary>
    public IReadOnlyList<string>? InfraNeeds { get; set; }

    /// <summary>
    /// A contract path and env values are both required; a contract path alone still gives a
    /// template-based deploy.
    /// </summary>
    public bool IsContractBased =>
        !string.IsNullOrEmpty(ContractPath) && EnvValues != null;

    /// <summary>Keep a failed install's resources around for inspection instead of rolling back.</summary>
    public bool KeepOnFailure { get; set; }

    /// <summary>Keep the instance's data and SSO identity when a failed
    /// install is rolled back.</summary>
    public bool KeepData { get; set; }
}

/// <summary>
/// DefaultScopes is a space-separated list of OIDC scopes.
/// </summary>
public class SsoOptions
{
    public string DefaultScopes { get; set; } = "openid profile email roles department groups";
    public int TimeoutSeconds { get; set; } = 30;
}
