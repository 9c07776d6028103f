/*
 * Maps authorized HTTP routes that deploy or remove apps together with their SSO clients, and
 * routes that manage SSO client records directly. The deploy routes check input, pass the work to
 * SsoAwareDeploymentService and turn a failed result into a 502 problem. Registration first checks
 * SsoSecretStore for an existing record. It then builds redirect URIs from the subdomain and base
 * domain, registers through SsoRegistrationService and saves the returned credentials. The read
 * routes leave out the secret, except the dedicated secret route, and delete removes the provider
 * client before the stored record.
 */
using MelneVex.Platform.Services.Models;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace MelneVex.Platform.Services.Endpoints;

public static class SsoRegistrationEndpoints
{
    public static IEndpointRouteBuilder MapSsoRegistrationEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/api/apps/deploy-with-sso", async (
            [FromBody] SsoDeployRequest req,
            SsoAwareDeploymentService deployer,
            CancellationToken ct) =>
        {
            // Both checks run before the deployer is called, so a missing field yields 400 and
            // never reaches deployment.
            if (string.IsNullOrWhiteSpace(req.AppId) || string.IsNullOrWhiteSpace(req.Subdomain))
                return Results.BadRequest(new { error = "appId and subdomain are required" });
            if (string.IsNullOrWhiteSpace(req.ComposeTemplate))
                return Results.BadRequest(new { error = "composeTemplate is required" });
            var result = await deployer.DeployWithSsoAsync(req, ct: ct);
            // A failed result maps to 502 with result.Error as the detail; on success the whole
            // result object is returned.
            return result.Success ? Results.Ok(result) : Results.Problem(result.Error, statusCode: 502, title: "Deploy with SSO failed");
        }).RequireAuthorization();

        endpoints.MapDelete("/api/apps/{appId}/with-sso", async (
            string appId,
            SsoAwareDeploymentService deployer,
            CancellationToken ct) =>
        {
            var result = await deployer.UndeployWithSsoAsync(appId, ct: ct);
            return result.Success ? Results.Ok(result) : Results.Problem(result.Error, statusCode: 502, title: "Undeploy with SSO failed");
        }).RequireAuthorization();

        // Every route added to this group inherits the authorization requirement.
        var group = endpoints.MapGroup("/api/sso/clients").RequireAuthorization();

        group.MapPost("/", async (
            [FromBody] SsoClientRegistrationRequest req,
            SsoRegistrationService sso,
            SsoSecretStore store,
            SystemConfigService config,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.AppId))
                return Results.BadRequest(new { error = "appId is required" });
            if (string.IsNullOrWhiteSpace(req.Subdomain))
                return Results.BadRequest(new { error = "subdomain is required" });

            // Each app may have one SSO client: an existing stored record yields 409 with its
            // client id, and no registration is attempted.
            var existing = await store.LoadAsync(req.AppId, ct);
            if (existing is not null)
                return Results.Conflict(new { error = "App already has an SSO client", appId = req.AppId, clientId = existing.ClientId });

            var baseDomain = !string.IsNullOrWhiteSpace(req.BaseDomain)
                ? req.BaseDomain
                : await config.GetBaseLanDomain();
            var subdomain = req.Subdomain.Trim().ToLowerInvariant();
            var authority = sso.Authority;
            var redirectUri = $"https://{subdomain}.{baseDomain}/signin-oidc";
            var postLogoutUri = $"https://{subdomain}.{baseDomain}/signout-callback-oidc";
            // Requested scopes are joined with spaces, so ["openid","profile"] becomes "openid
            // profile"; a null or empty list falls back to the configured defaults.
            var scopes = req.Scopes is { Count: > 0 }
                ? string.Join(" ", req.Scopes)
                : sso.Options.DefaultScopes;
            var authMethod = !string.IsNullOrWhiteSpace(req.ClientAuthMethod)
                ? req.ClientAuthMethod
                : "client_secret_basic";
            var metadata = new Dictionary<string, object>
            {
                ["melnevex_app_id"] = req.AppId,
                ["melnevex_installed_at"] = DateTime.UtcNow.ToString("O")
            };
            // Caller metadata is applied after the two built-in keys, so a caller key with the
            // same name overwrites melnevex_app_id or melnevex_installed_at.
            if (req.Metadata is not null)
                foreach (var (k, v) in req.Metadata)
                    metadata[k] = v;
            // Grant types default to authorization_code only when the request sends null; an empty
            // list is passed through as is.
            var dcrReq = new DcrRegistrationRequest
            {
                ClientName = req.AppId,
                RedirectUris = [redirectUri],
                PostLogoutRedirectUris = [postLogoutUri],
                GrantTypes = req.GrantTypes ?? ["authorization_code"],
                ResponseTypes = ["code"],
                Scope = scopes,
                TokenEndpointAuthMethod = authMethod,
                Metadata = metadata
            };
            DcrRegistrationResponse dcrResp;
            // Any exception from registration becomes a 502 carrying its message, and nothing is
            // stored.
            try
            {
                dcrResp = await sso.RegisterClientAsync(dcrReq, ct);
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: 502, title: "SSO registration failed");
            }
            // A null secret from the provider is stored as an empty string.
            var record = new StoredSsoClient
            {
                AppId = req.AppId,
                ClientId = dcrResp.ClientId,
                ClientSecret = dcrResp.ClientSecret ?? "",
                Authority = authority,
                RedirectUri = redirectUri,
                PostLogoutRedirectUri = postLogoutUri,
                Scopes = scopes,
                CreatedAt = DateTime.UtcNow
            };
            // The record is saved only after registration succeeds; besides the secret route, the
            // 201 body is the one response that carries the client secret.
            await store.SaveAsync(record, ct);
            return Results.Created($"/api/sso/clients/{req.AppId}", new SsoClientRegistrationResponse
            {
                AppId = record.AppId,
                ClientId = record.ClientId,
                ClientSecret = record.ClientSecret,
                Authority = record.Authority,
                RedirectUri = record.RedirectUri,
                PostLogoutRedirectUri = record.PostLogoutRedirectUri,
                Scopes = record.Scopes,
                CreatedAt = record.CreatedAt
            });
        });

        group.MapGet("/", async (SsoSecretStore store, CancellationToken ct) =>
        {
            var list = await store.ListAsync(ct);
            // The listing leaves out ClientSecret and PostLogoutRedirectUri.
            return Results.Ok(list.Select(c => new
            {
                c.AppId,
                c.ClientId,
                c.Authority,
                c.RedirectUri,
                c.Scopes,
                c.CreatedAt,
                c.LastVerifiedAt
            }));
        });

        group.MapGet("/{appId}", async (string appId, SsoSecretStore store, CancellationToken ct) =>
        {
            var rec = await store.LoadAsync(appId, ct);
            return rec is null ? Results.NotFound() : Results.Ok(new
            {
                rec.AppId,
                rec.ClientId,
                rec.Authority,
                rec.RedirectUri,
                rec.PostLogoutRedirectUri,
                rec.Scopes,
                rec.CreatedAt,
                rec.LastVerifiedAt
            });
        });

        // Returns the stored secret for one app; 404 if the app has no record.
        group.MapGet("/{appId}/secret", async (string appId, SsoSecretStore store, CancellationToken ct) =>
        {
            var rec = await store.LoadAsync(appId, ct);
            return rec is null ? Results.NotFound() : Results.Ok(new { rec.AppId, rec.ClientId, rec.ClientSecret });
        });

        group.MapDelete("/{appId}", async (string appId, SsoSecretStore store, SsoRegistrationService sso, CancellationToken ct) =>
        {
            var rec = await store.LoadAsync(appId, ct);
            if (rec is null) return Results.NotFound();
            // Provider-side deletion comes first; if it throws, the handler stops before the store
            // delete and the record remains.
            await sso.DeleteClientAsync(rec.ClientId, ct);
            var deleted = await store.DeleteAsync(appId, ct);
            // deleted carries the store's result, and 200 is returned whatever its value.
            return Results.Ok(new { appId, clientId = rec.ClientId, deleted });
        });

        return endpoints;
    }
}
