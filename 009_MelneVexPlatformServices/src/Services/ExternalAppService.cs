/*
 * Stores external apps and takes them through platform setup in stages. CreateAsync validates and
 * inserts the row; ProvisionInfraAsync provisions the shared infra slice and caches its connection
 * values encrypted; RegisterSsoAsync registers an OIDC client; RegisterRouteAsync adds the proxy
 * route and starts certificate issuance in the background. Each stage reloads the row by id,
 * updates its status, flags and last error, and saves. Assembly in ExternalAppDeployService reads
 * the cached infra values and client id, so these stages must run before it for their values to
 * appear. DeleteAsync removes the route, certificate, OIDC client and infra slice before deleting
 * the row, and GetRoutesForRestore feeds the startup route restore.
 */
using System.Text.RegularExpressions;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Certificates;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public sealed class ExternalAppService
{
    /// <summary>
    /// Accepts crm or my-app-2 and rejects 2crm, My-App or underscores; a trailing hyphen is
    /// allowed. The slug becomes the project name, bundle folder, route id and infra names.
    /// </summary>
    private static readonly Regex SlugRegex = new(@"^[a-z][a-z0-9-]*$", RegexOptions.Compiled);

    private readonly MelneVex.Platform.Infrastructure.Persistence.MelneVexDbContext _db;
    /// <summary>
    /// Provisions and deprovisions the shared slice; every call here passes the slug for all three
    /// name arguments.
    /// </summary>
    private readonly IPerAppInfraProvisioningService _infra;
    /// <summary>
    /// Registers and deletes OIDC clients and supplies the authority URL.
    /// </summary>
    private readonly ISsoRegistrationService _sso;
    /// <summary>
    /// Adds and removes live proxy routes; the row's RouteRegistered flag records which routes were
    /// added.
    /// </summary>
    private readonly IProxyRouteService _proxy;
    // Scope-created ⇒ usable from a fire-and-forget background task after the
    // request (and its DI scope) has ended; used for the on-demand certificate
    // issuance kicked off when the proxy route lands.
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<ExternalAppService> _logger;

    public ExternalAppService(
        MelneVex.Platform.Infrastructure.Persistence.MelneVexDbContext db,
        IPerAppInfraProvisioningService infra,
        ISsoRegistrationService sso,
        IProxyRouteService proxy,
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Logging.ILogger<ExternalAppService> logger)
    {
        _db = db;
        _infra = infra;
        _sso = sso;
        _proxy = proxy;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<ExternalApp> CreateAsync(ExternalAppCreateModel model, CancellationToken ct = default)
    {
        // Rejects a null, blank or malformed slug with ArgumentException before any database
        // access.
        ValidateSlug(model.Slug);

        // A slug that is already taken throws instead of producing a second row.
        var slugInUse = await _db.ExternalApps.AnyAsync(a => a.Slug == model.Slug, ct);
        if (slugInUse)
        {
            throw new InvalidOperationException($"Slug '{model.Slug}' is already in use.");
        }

        // A blank subdomain falls back to the slug, so null or spaces give crm for slug crm, and "
        // shop " gives shop.
        var subdomain = string.IsNullOrWhiteSpace(model.Subdomain) ? model.Slug : model.Subdomain.Trim();

        // New rows start Draft with no infra, OIDC client or route; the later stages set
        // those.
        var app = new ExternalApp
        {
            Slug = model.Slug,
            Name = model.Name,
            Description = model.Description,
            ComposeContent = model.ComposeContent,
            Subdomain = subdomain,
            BaseDomain = model.BaseDomain,
            ListenPort = model.ListenPort,
            InfraPostgres = model.InfraPostgres,
            InfraRedis = model.InfraRedis,
            InfraMinio = model.InfraMinio,
            InfraNats = model.InfraNats,
            Status = ExternalAppStatus.Draft,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };

        _db.ExternalApps.Add(app);
        // Saving assigns app.Id, which both the log line and the returned entity carry.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("[ExternalApps] Created external app '{Slug}' (id={Id})", app.Slug, app.Id);
        return app;
    }

    /// <summary>
    /// Returns null for an unknown id, unlike the mutating methods, which throw.
    /// </summary>
    public Task<ExternalApp?> GetAsync(int id, CancellationToken ct = default) =>
        _db.ExternalApps.FirstOrDefaultAsync(a => a.Id == id, ct);

    public Task<List<ExternalApp>> ListAsync(CancellationToken ct = default) =>
        _db.ExternalApps.OrderBy(a => a.Name).ToListAsync(ct);

    public async Task<ExternalApp> UpdateAsync(int id, ExternalAppUpdateModel model, CancellationToken ct = default)
    {
        var app = await GetOrThrowAsync(id, ct);

        app.Name = model.Name;
        app.Description = model.Description;
        app.ComposeContent = model.ComposeContent;
        // Uses the same fallback as CreateAsync; Slug is never changed after creation.
        app.Subdomain = string.IsNullOrWhiteSpace(model.Subdomain) ? app.Slug : model.Subdomain.Trim();
        app.BaseDomain = model.BaseDomain;
        app.ListenPort = model.ListenPort;
        app.InfraPostgres = model.InfraPostgres;
        app.InfraRedis = model.InfraRedis;
        app.InfraMinio = model.InfraMinio;
        app.InfraNats = model.InfraNats;
        app.UpdatedAt = DateTime.UtcNow;
        // Only the row is saved; an existing route, OIDC client, infra slice and written bundle
        // are left as they were.
        await _db.SaveChangesAsync(ct);
        return app;
    }

    /// <summary>
    /// Full removal: drop the YARP route, remove the per-domain managed certificate,
    /// delete the OIDC client when present, deprovision the infra slice, then remove
    /// the database row. A failure deleting the OIDC client aborts deletion; a failure
    /// removing the certificate is logged and tolerated.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var app = await GetOrThrowAsync(id, ct);
        // Rebuilt from the current Subdomain and BaseDomain, the same host form RegisterRouteAsync
        // used for the certificate.
        var host = app.Subdomain + "." + app.BaseDomain;

        if (app.RouteRegistered)
        {
            // The live route is removed first, so traffic stops before the backing resources are
            // torn down.
            _proxy.RemoveAppRoute(app.Slug);
            app.RouteRegistered = false;
            _logger.LogInformation("[ExternalApps] Removed YARP route for '{Slug}'", app.Slug);
        }

        try
        {
            // A fresh scope provides the certificate manager, as in RegisterRouteAsync.
            using var scope = _scopeFactory.CreateScope();
            var certificateManager = scope.ServiceProvider.GetRequiredService<PerDomainCertificateManager>();
            var removed = await certificateManager.RemoveAsync(host, ct);
            if (removed)
            {
                _logger.LogInformation("[ExternalApps] Removed managed certificate for {Host}", host);
            }
        }
        catch (Exception ex)
        {
            // Certificate cleanup is best-effort: any exception is logged and deletion continues.
            _logger.LogWarning(ex, "[ExternalApps] Could not remove the certificate for {Host}", host);
        }

        if (!string.IsNullOrEmpty(app.OidcClientId))
        {
            // A failed client deletion throws, so the infra slice and the row stay in place and
            // the delete can be run again.
            var deleted = await _sso.DeleteClientAsync(app.OidcClientId, ct);
            if (!deleted)
            {
                throw new InvalidOperationException(
                    $"Failed to delete the OIDC client '{app.OidcClientId}' for external app '{app.Slug}'.");
            }
            _logger.LogInformation("[ExternalApps] Deleted OIDC client '{Client}' for '{Slug}'", app.OidcClientId, app.Slug);
        }

        if (app.InfraProvisioned)
        {
            // The spec comes from the current infra flags, and the slug-based names match those
            // used at provisioning.
            var deprovisionSpec = BuildSpec(app);
            await _infra.DeprovisionAsync(app.Slug, app.Slug, app.Slug, deprovisionSpec, ct);
            app.InfraProvisioned = false;
            _logger.LogInformation("[ExternalApps] Deprovisioned infra slice for '{Slug}'", app.Slug);
        }

        // The row is removed only after every earlier step has completed or been tolerated.
        _db.ExternalApps.Remove(app);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("[ExternalApps] Deleted external app '{Slug}' (id={Id})", app.Slug, app.Id);
    }

    /// <summary>
    /// Provisions the shared Postgres / Redis / MinIO / NATS slice the app
    /// asks for, then caches the contract-shaped connection info encrypted for the
    /// Assemble step.
    /// </summary>
    public async Task ProvisionInfraAsync(int id, CancellationToken ct = default)
    {
        var app = await GetOrThrowAsync(id, ct);

        // At least one of the four infra flags must be set; otherwise this throws before calling
        // the provisioner.
        if (!app.InfraPostgres && !app.InfraRedis && !app.InfraMinio && !app.InfraNats)
        {
            throw new InvalidOperationException(
                $"External app '{app.Slug}' did not request any shared infra (Postgres/Redis/MinIO/NATS).");
        }

        var spec = BuildSpec(app);
        var result = await _infra.ProvisionAsync(app.Slug, app.Slug, app.Slug, spec, ct);
        if (result is null)
        {
            throw new InvalidOperationException($"Infra provisioning returned nothing for '{app.Slug}'.");
        }
        // Any result other than a SuccessRecord counts as a failure.
        if (result is not ProvisionResult.SuccessRecord success)
        {
            // Takes the error of the first outcome that was attempted but not created; if Postgres
            // was created and Redis failed, Redis's error is used. With no such outcome, a generic
            // message is used.
            var firstError = result.Outcomes.Values
                .FirstOrDefault(o => o.Attempted && !o.Created)?.Error ?? "infra provisioning failed";
            // The Error status and LastError are saved before the throw, so they survive the
            // exception.
            app.Status = ExternalAppStatus.Error;
            app.LastError = firstError;
            // A failure record names only the failed resource, so the ones created before it are
            // unknown; the flag makes DeleteAsync deprovision them.
            app.InfraProvisioned = true;
            await _db.SaveChangesAsync(ct);
            throw new InvalidOperationException($"Infra provisioning failed for '{app.Slug}': {firstError}");
        }

        // Converts the provisioning info to the contract variable names, which AssembleAsync
        // injects as they are.
        var envVars = PlatformEnvProvider.ToContractEnvVars(success.Info);
        // Re-provisioning overwrites the cache; GetInfraInfoAsync decrypts the same dictionary
        // shape.
        app.EncryptedInfraInfo = EncryptionHelper.EncryptObject(envVars);
        app.InfraProvisioned = true;
        // Sets Ready even when an earlier attempt had left the row at Error.
        app.Status = ExternalAppStatus.Ready;
        app.LastError = null;
        app.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("[ExternalApps] Provisioned infra for '{Slug}' ({Count} vars)", app.Slug, envVars.Count);
    }

    /// <summary>Returns the cached contract-shaped infra info for the Assemble step, or <c>null</c> when not provisioned.</summary>
    public async Task<Dictionary<string, string>?> GetInfraInfoAsync(int id, CancellationToken ct = default)
    {
        var app = await GetOrThrowAsync(id, ct);
        // A null or empty cache means not provisioned and yields null, which assembly treats as no
        // infra keys.
        return string.IsNullOrEmpty(app.EncryptedInfraInfo)
            ? null
            : EncryptionHelper.DecryptObject<Dictionary<string, string>>(app.EncryptedInfraInfo);
    }

    /// <summary>
    /// Registers a confidential OIDC client against the app's
    /// <c>https://{Subdomain}.{BaseDomain}/signin-oidc</c> redirect URI, stores the
    /// secret encrypted, and returns the client_id + secret for the one-time UI reveal.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the app already has an OIDC client registered.</exception>
    public async Task<ExternalAppSsoRegistration> RegisterSsoAsync(int id, CancellationToken ct = default)
    {
        var app = await GetOrThrowAsync(id, ct);

        // Allows one client per app; DeleteAsync is the only method here that deletes a client.
        if (!string.IsNullOrEmpty(app.OidcClientId))
        {
            throw new InvalidOperationException(
                $"External app '{app.Slug}' already has an OIDC client ('{app.OidcClientId}').");
        }

        // Metadata key marking the client as belonging to this external app.
        const string MelneVexOwnedMetadataKey = "melnevex_external_app_id";

        // Built the same way AssembleAsync builds its OIDC values, so the two agree while
        // Subdomain and BaseDomain stay unchanged.
        var host = app.Subdomain + "." + app.BaseDomain;
        var redirectUri = "https://" + host + "/signin-oidc";
        var postLogoutRedirectUri = "https://" + host + "/signout-callback-oidc";
        var request = new DcrRegistrationRequest
        {
            ClientName = app.Name,
            RedirectUris = [redirectUri],
            PostLogoutRedirectUris = [postLogoutRedirectUri],
            Scope = "openid profile email roles",
            GrantTypes = ["authorization_code"],
            ResponseTypes = ["code"],
            TokenEndpointAuthMethod = "client_secret_basic",
            Metadata = new Dictionary<string, object>
            {
                [MelneVexOwnedMetadataKey] = app.Slug,
            },
        };

        // Nothing on the row is assigned before this call, so a throwing registration leaves the
        // row unchanged.
        var response = await _sso.RegisterClientAsync(request, ct);

        app.OidcClientId = response.ClientId;
        // A null secret is stored, and returned, as an empty string.
        app.EncryptedOidcClientSecret = EncryptionHelper.EncryptObject(response.ClientSecret ?? "");
        app.Status = ExternalAppStatus.Ready;
        app.LastError = null;
        app.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("[ExternalApps] Registered OIDC client '{Client}' for '{Slug}'",
            response.ClientId, app.Slug);

        // The plain secret leaves the service only in this return value; the row keeps it
        // encrypted.
        return new ExternalAppSsoRegistration(
            response.ClientId, response.ClientSecret ?? "", _sso.Authority, redirectUri, postLogoutRedirectUri);
    }

    /// <summary>
    /// Registers the per-app YARP route mapping
    /// <c>{Subdomain}.{BaseDomain}</c> to <c>127.0.0.1:{ListenPort}</c> and
    /// persists the flag so restore-on-startup re-applies it. Also kicks off a
    /// background issuance attempt for the per-domain managed certificate;
    /// failures are logged, never thrown.
    /// </summary>
    public async Task RegisterRouteAsync(int id, CancellationToken ct = default)
    {
        var app = await GetOrThrowAsync(id, ct);

        var host = app.Subdomain + "." + app.BaseDomain;
        var destination = $"http://127.0.0.1:{app.ListenPort}";

        // Added to the live proxy before the flag is saved; GetRoutesForRestore re-adds flagged
        // routes later.
        _proxy.AddAppRoute(app.Slug, host, destination);
        app.RouteRegistered = true;
        // Only Draft moves to Ready; Error and Ready rows keep their status,
        // though LastError is cleared.
        if (app.Status == ExternalAppStatus.Draft)
        {
            app.Status = ExternalAppStatus.Ready;
        }
        app.LastError = null;
        app.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("[ExternalApps] Registered YARP route '{Host}' → '{Dest}' for '{Slug}'",
            host, destination, app.Slug);

        // Copied to locals so the background task never reads the tracked entity after the request
        // ends.
        var certHost = host;
        var slug = app.Slug;
        var scopeFactory = _scopeFactory;
        // Not awaited: the method returns once the route is saved, and certificate errors never
        // reach the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                // Uses its own scope because the request scope and its DbContext may already be
                // disposed when this runs.
                using var certScope = scopeFactory.CreateScope();
                var certificateManager = certScope.ServiceProvider.GetRequiredService<PerDomainCertificateManager>();
                // CancellationToken.None keeps issuance running after request cancellation; the
                // owner tag for slug crm is external:crm.
                var result = await certificateManager.EnsureAsync(
                    certHost, "external:" + slug, [certHost], CancellationToken.None);
                if (result.Success)
                {
                    _logger.LogInformation("[ExternalApps] Certificate ensured for {Host}", certHost);
                }
                else
                {
                    _logger.LogWarning(
                        "[ExternalApps] Certificate not ready for {Host}: {Message} (the daily reconcile retries)",
                        certHost, result.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ExternalApps] Certificate issuance failed for {Host}", certHost);
            }
        });
    }

    /// <summary>Returns all rows currently flagged RouteRegistered for the YARP restore-on-startup pass.</summary>
    public async Task<List<ExternalAppRouteRestore>> GetRoutesForRestore(CancellationToken ct = default)
    {
        // The projection runs in the query and builds the same host and destination strings as
        // RegisterRouteAsync.
        var rows = await _db.ExternalApps
            .Where(a => a.RouteRegistered)
            .Select(a => new ExternalAppRouteRestore(
                a.Slug,
                a.Subdomain + "." + a.BaseDomain,
                "http://127.0.0.1:" + a.ListenPort))
            .ToListAsync(ct);
        return rows;
    }

    /// <summary>Returns the SSO authority URL.</summary>
    public string GetAuthority() => _sso.Authority;

    /// <summary>
    /// Always uses shared mode; only the four requested services vary per app.
    /// </summary>
    private static InfrastructureSpec BuildSpec(ExternalApp app) => new()
    {
        Postgres = app.InfraPostgres,
        Redis = app.InfraRedis,
        Minio = app.InfraMinio,
        Nats = app.InfraNats,
        Mode = "shared",
    };

    private static void ValidateSlug(string slug)
    {
        // The whitespace check runs first, so a null slug never reaches IsMatch.
        if (string.IsNullOrWhiteSpace(slug) || !SlugRegex.IsMatch(slug))
        {
            throw new ArgumentException(
                "Slug must match ^[a-z][a-z0-9-]*$ (lowercase letters, digits, hyphens; must start with a letter).",
                nameof(slug));
        }
    }

    private async Task<ExternalApp> GetOrThrowAsync(int id, CancellationToken ct)
    {
        // FindAsync returns an entity this context already tracks before it queries the database.
        var app = await _db.ExternalApps.FindAsync(new object[] { id }, ct);
        if (app is null)
        {
            throw new KeyNotFoundException($"External app with id {id} not found.");
        }
        return app;
    }
}
