/*
 * Provisions an app in three ordered steps: it issues a platform API key named after the sanitized
 * slug, deploys the compose template with that key and URL passed as variables, then saves the
 * app's service credentials. Failures in the key and credential steps are logged and passed to the
 * optional onLog callback without stopping the run, while a failed deploy ends the run early with
 * Error set. Deprovisioning undeploys the app and then finds the key again by the same
 * "app:<slug>" name to revoke it, so both paths must sanitize the slug the same way. Listing and
 * lookups read directly from the deployer's list of deployed apps.
 */
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public class AppProvisioningService : IAppProvisioningService
{
    private readonly ILogger<AppProvisioningService> _logger;
    private readonly IAppDeployer _deploymentService;
    private readonly AppCredentialStore _credentialStore;
    private readonly IConfiguration _config;
    private readonly IServiceScopeFactory _scopeFactory;

    public AppProvisioningService(
        ILogger<AppProvisioningService> logger,
        IAppDeployer deploymentService,
        AppCredentialStore credentialStore,
        IConfiguration config,
        IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _deploymentService = deploymentService;
        _credentialStore = credentialStore;
        _config = config;
        _scopeFactory = scopeFactory;
    }

    public async Task<AppProvisioningResult> ProvisionAppAsync(
        AppProvisioningRequest request,
        Action<string>? onLog = null)
    {
        // Every later name and lookup uses this sanitized slug, which is what lets
        // DeprovisionAppAsync rebuild the same "app:<slug>" key name.
        var appSlug = SanitizeSlug(request.AppSlug);

        _logger.LogInformation("Provisioning app {AppId} (slug: {Slug})", request.AppId, appSlug);

        var result = new AppProvisioningResult
        {
            AppId = request.AppId,
            AppSlug = appSlug
        };

        // The deploy step has no try of its own, so this outer catch turns exceptions from the
        // deployer into result.Error.
        try
        {
            // Step 1: Create a platform-level API key for this app
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var apiKeyService = scope.ServiceProvider.GetRequiredService<ApiKeyService>();

                var apiKeyResult = await apiKeyService.CreateAsync(
                    name: $"app:{appSlug}",
                    scopes: "service:melnevex",
                    createdBy: "AppProvisioningService",
                    lifetime: TimeSpan.FromDays(365)
                );

                result.ApiKeyId = apiKeyResult.Key.Id;
                result.ApiKeyPrefix = apiKeyResult.Key.KeyPrefix;
                // The plain-text secret from the create result goes into the variables that step 2
                // hands to the deployer. MELNEVEX_API_URL falls back to a localhost address when
                // App:PublicBaseUrl is unset.
                result.EnvironmentVariables["MELNEVEX_API_KEY"] = apiKeyResult.PlainTextSecret;
                result.EnvironmentVariables["MELNEVEX_API_URL"] = _config["App:PublicBaseUrl"] ?? "http://localhost:5000";
                result.EnvironmentVariables["MELNEVEX_SCOPES"] = "service:melnevex";

                onLog?.Invoke($"[Provision] API key created (prefix: {apiKeyResult.Key.KeyPrefix})");
            }
            catch (Exception ex)
            {
                // A key failure does not stop provisioning; the app is still deployed, only
                // without MELNEVEX_API_KEY.
                _logger.LogError(ex, "Failed to provision service API key for {AppId}", request.AppId);
                onLog?.Invoke($"[Provision] Warning: API key creation failed: {ex.Message}");
            }

            // Step 2: Deploy the app via the deployment service
            if (!string.IsNullOrEmpty(request.ComposeTemplate))
            {
                // Variables is set to the result's own dictionary, so the deploy request carries
                // the values gathered in step 1.
                var deployRequest = new AppDeployRequest
                {
                    AppId = request.AppId,
                    ComposeTemplate = request.ComposeTemplate,
                    Subdomain = request.Subdomain,
                    AuthType = request.AuthType,
                    Variables = result.EnvironmentVariables
                };

                // Extra variables are applied last, so one named like a step 1 variable, such as
                // MELNEVEX_API_URL, wins in the deploy request.
                if (request.ExtraVariables is not null)
                {
                    foreach (var (k, v) in request.ExtraVariables)
                        deployRequest.Variables[k] = v;
                }

                var deployResult = await _deploymentService.DeployAppAsync(deployRequest, onLog);

                // A failed deploy returns before Success is set and before any credentials are
                // saved.
                if (!deployResult.Success)
                {
                    result.Error = $"Deployment failed: {deployResult.Error}";
                    return result;
                }

                result.Port = deployResult.Port;
                result.Domain = deployResult.Domain;
                result.DataDir = deployResult.DataDir;
                // These two are added after DeployAppAsync has returned, so the deployer never saw
                // them and they serve only the caller.
                result.EnvironmentVariables["APP_DOMAIN"] = deployResult.Domain;
                result.EnvironmentVariables["APP_PORT"] = deployResult.Port.ToString();
            }

            // With no ComposeTemplate the deploy is skipped, yet the run still succeeds with Port,
            // Domain and DataDir unset. Because Success is set here, a later credential save
            // failure leaves it true.
            result.Success = true;

            // Step 3: Store the app's service credentials
            if (request.ServiceCredentials?.Count > 0)
            {
                try
                {
                    await _credentialStore.SaveAsync(new AppCredentials
                    {
                        AppId = request.AppId,
                        Domain = result.Domain,
                        Services = request.ServiceCredentials
                    });
                    onLog?.Invoke($"[Provision] Saved {request.ServiceCredentials.Count} service credentials");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to save credentials for {AppId}", request.AppId);
                    onLog?.Invoke($"[Provision] Warning: credential save failed: {ex.Message}");
                }
            }

            _logger.LogInformation("App {AppId} provisioned successfully at {Domain}",
                request.AppId, result.Domain);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to provision app {AppId}", request.AppId);
            result.Error = ex.Message;
        }

        return result;
    }

    public async Task<AppProvisioningInfo?> GetProvisioningInfoAsync(string appSlug)
    {
        var slug = SanitizeSlug(appSlug);

        var deployed = await _deploymentService.GetDeployedAppsAsync();
        var app = deployed.FirstOrDefault(a => a.AppId == slug);

        // A record is returned even when no deployed app matches, with Domain empty and Port 0, so
        // this method never returns null. ProvisionedAt is the time of this call.
        return new AppProvisioningInfo
        {
            AppId = slug,
            AppSlug = slug,
            Domain = app?.Domain ?? "",
            Port = app?.Port ?? 0,
            ProvisionedAt = DateTime.UtcNow
        };
    }

    public async Task DeprovisionAppAsync(string appSlug)
    {
        var slug = SanitizeSlug(appSlug);

        // Undeploy runs outside the try below, so if it throws the key stays unrevoked and the
        // exception reaches the caller.
        _logger.LogInformation("Deprovisioning app {Slug}", slug);

        // Remove the deployed container and data
        await _deploymentService.UndeployAppAsync(slug, dataHandling: UndeployDataHandling.Delete);

        // Delete the associated API key by name (created as "app:<slug>")
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var apiKeyService = scope.ServiceProvider.GetRequiredService<ApiKeyService>();
            var keys = await apiKeyService.ListAsync(includeRevoked: false);
            var expectedName = $"app:{slug}";
            // Only the first unrevoked key with this name is revoked. Because both paths use
            // SanitizeSlug, "My App" here finds the key created as "app:myapp".
            var appKey = keys.FirstOrDefault(k => k.Name == expectedName);
            if (appKey is not null)
            {
                await apiKeyService.RevokeAsync(appKey.Id, "App deprovisioned");
                _logger.LogInformation("Revoked service API key for {Slug} (id={Id})", slug, appKey.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to revoke API key for {Slug}", slug);
        }

        _logger.LogInformation("App {Slug} deprovisioned", slug);
    }

    public async Task<List<AppProvisioningInfo>> ListProvisionedAppsAsync()
    {
        var deployed = await _deploymentService.GetDeployedAppsAsync();

        return deployed.Select(app => new AppProvisioningInfo
        {
            AppId = app.AppId,
            AppSlug = app.AppId,
            Domain = app.Domain,
            Port = app.Port,
            ProvisionedAt = DateTime.UtcNow
        }).ToList();
    }

    private static string SanitizeSlug(string? input)
    {
        // Example: "My App!" lowercases to "my app!" and keeps only letters, digits, '_' and '-',
        // giving "myapp"; "--Foo_Bar--" gives "foo_bar". Only null or empty input becomes "app",
        // while "!!!" reduces to an empty string. The 50-character cut comes after trimming, so
        // the result can end in '_' or '-'.
        if (string.IsNullOrEmpty(input)) return "app";
        var sanitized = new string(input.ToLowerInvariant()
            .Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-')
            .ToArray())
            .Trim('_', '-');
        // Hard-limit to 50 chars
        return sanitized.Length > 50 ? sanitized[..50] : sanitized;
    }
}
