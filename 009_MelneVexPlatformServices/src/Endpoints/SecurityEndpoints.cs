/*
 * Registers the secret-management HTTP routes in three groups, all requiring authorization: vault
 * operations, audit-log queries, and injection of stored secrets into containers or compose
 * deployments. Each handler gets its services by dependency injection, checks its required inputs,
 * calls one service method and maps the outcome to Ok, BadRequest or NotFound. Handlers that touch
 * secret values take the caller's name and remote address from the two private helpers before the
 * service call. They write a SecretAuditEntry only after that call returns, and they await the
 * audit write before responding.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MelneVex.Platform.Services.Endpoints;

/// <summary>
/// Endpoints for the centralized secrets management feature.
/// Provides vault access, audit logging, and secret injection
/// into containers and Docker Compose apps.
/// </summary>
public static class SecurityEndpoints
{
    /// <summary>
    /// Returns the same builder it receives, so startup code can chain further mappings. The groups
    /// share no state beyond the injected services.
    /// </summary>
    public static IEndpointRouteBuilder MapSecurityEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // ── Vault ──────────────────────────────────────────────────────────────

        var vault = endpoints.MapGroup("/api/security/vault")
            .WithTags("Security")
            .RequireAuthorization();

        // Takes no route values and writes no audit entry. Routing ranks the literal "status"
        // segment above the {appId} parameter, so GET /api/security/vault/status reaches this
        // handler, not the listing below for an app named "status".
        vault.MapGet("/status", async (ISecretsVaultService vaultService) =>
        {
            var status = await vaultService.GetVaultStatusAsync();
            return Results.Ok(status);
        });

        // Lists an app's secrets without auditing. Only the route's appId is passed to the
        // service.
        vault.MapGet("/{appId}", async (ISecretsVaultService vaultService, string appId) =>
        {
            var secrets = await vaultService.ListSecretsAsync(appId);
            return Results.Ok(secrets);
        });

        // The caller identity goes to the service as well as into the audit record. Found and
        // not-found reads are both audited under Action "read".
        vault.MapGet("/{appId}/{key}", async (
            ISecretsVaultService vaultService, ISecretsAuditService auditService,
            string appId, string key, HttpContext ctx) =>
        {
            var accessedBy = GetAccessedBy(ctx);
            var sourceIp = GetSourceIp(ctx);

            var entry = await vaultService.GetSecretAsync(appId, key, accessedBy);
            // A null entry means the key is absent for this app. The failed read is audited with
            // Success false before the 404 is returned.
            if (entry is null)
            {
                await auditService.LogAccessAsync(new SecretAuditEntry
                {
                    Action = "read", AppId = appId, Key = key,
                    AccessedBy = accessedBy, SourceIp = sourceIp,
                    Success = false, ErrorMessage = "Secret not found"
                });
                return Results.NotFound(new { error = "Secret not found" });
            }

            await auditService.LogAccessAsync(new SecretAuditEntry
            {
                Action = "read", AppId = appId, Key = key,
                AccessedBy = accessedBy, SourceIp = sourceIp, Success = true
            });
            return Results.Ok(entry);
        });

        // AppId and Key come from the JSON body rather than the route, unlike the rotate and
        // delete handlers.
        vault.MapPost("/", async (
            ISecretsVaultService vaultService, ISecretsAuditService auditService,
            [FromBody] SecretStoreRequestDto request,
            HttpContext ctx) =>
        {
            // Whitespace-only values count as missing, so a Value of "  " is rejected with 400
            // before any service call or audit write.
            if (string.IsNullOrWhiteSpace(request.AppId) || string.IsNullOrWhiteSpace(request.Key) || string.IsNullOrWhiteSpace(request.Value))
                return Results.BadRequest(new { error = "AppId, Key, and Value are required" });

            var accessedBy = GetAccessedBy(ctx);
            var sourceIp = GetSourceIp(ctx);

            // Copies the DTO into the service's request type. A body with no Type becomes Type
            // "generic", and Description passes through unchanged, null included.
            var storeRequest = new SecretStoreRequest
            {
                AppId = request.AppId,
                Key = request.Key,
                Value = request.Value,
                Description = request.Description,
                Type = request.Type ?? "generic"
            };

            var entry = await vaultService.StoreSecretAsync(storeRequest, accessedBy);
            // The record is written only after StoreSecretAsync returns. An exception from the
            // store therefore leaves no audit entry.
            await auditService.LogAccessAsync(new SecretAuditEntry
            {
                Action = "write", AppId = request.AppId, Key = request.Key,
                AccessedBy = accessedBy, SourceIp = sourceIp, Success = true
            });

            return Results.Ok(entry);
        });

        // The key comes from the route and only the new value comes from the body. The rotated
        // entry returned by the service is sent back as is.
        vault.MapPut("/{appId}/{key}/rotate", async (
            ISecretsVaultService vaultService, ISecretsAuditService auditService,
            string appId, string key, [FromBody] SecretRotateRequest request,
            HttpContext ctx) =>
        {
            // Rejects an empty or whitespace NewValue before the caller is resolved, so this case
            // leaves no audit record.
            if (string.IsNullOrWhiteSpace(request.NewValue))
                return Results.BadRequest(new { error = "NewValue is required" });

            var accessedBy = GetAccessedBy(ctx);
            var sourceIp = GetSourceIp(ctx);

            var entry = await vaultService.RotateSecretAsync(appId, key, request.NewValue, accessedBy);
            await auditService.LogAccessAsync(new SecretAuditEntry
            {
                Action = "rotate", AppId = appId, Key = key,
                AccessedBy = accessedBy, SourceIp = sourceIp, Success = true
            });

            return Results.Ok(entry);
        });

        vault.MapDelete("/{appId}/{key}", async (
            ISecretsVaultService vaultService, ISecretsAuditService auditService,
            string appId, string key, HttpContext ctx) =>
        {
            var accessedBy = GetAccessedBy(ctx);
            var sourceIp = GetSourceIp(ctx);

            // False from the service is treated as "not found", and the failure is audited before
            // the 404, as in the read handler.
            var deleted = await vaultService.DeleteSecretAsync(appId, key, accessedBy);
            if (!deleted)
            {
                await auditService.LogAccessAsync(new SecretAuditEntry
                {
                    Action = "delete", AppId = appId, Key = key,
                    AccessedBy = accessedBy, SourceIp = sourceIp,
                    Success = false, ErrorMessage = "Secret not found"
                });
                return Results.NotFound(new { error = "Secret not found" });
            }

            await auditService.LogAccessAsync(new SecretAuditEntry
            {
                Action = "delete", AppId = appId, Key = key,
                AccessedBy = accessedBy, SourceIp = sourceIp, Success = true
            });
            return Results.Ok(new { message = "Secret deleted" });
        });

        // Export is vault-wide, so the audit entry uses "*" for both AppId and Key. The password
        // is handed to ExportVaultAsync and is not part of the audit record.
        vault.MapPost("/export", async (
            ISecretsVaultService vaultService, ISecretsAuditService auditService,
            [FromBody] SecretExportRequest request,
            HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(request.Password))
                return Results.BadRequest(new { error = "Password is required" });

            var accessedBy = GetAccessedBy(ctx);
            var sourceIp = GetSourceIp(ctx);

            var export = await vaultService.ExportVaultAsync(request.Password);
            await auditService.LogAccessAsync(new SecretAuditEntry
            {
                Action = "export", AppId = "*", Key = "*",
                AccessedBy = accessedBy, SourceIp = sourceIp, Success = true
            });

            return Results.Ok(export);
        });

        // Both Data and Password must be present. A null Data and a blank Password both produce
        // the same 400.
        vault.MapPost("/import", async (
            ISecretsVaultService vaultService, ISecretsAuditService auditService,
            [FromBody] SecretImportRequest request,
            HttpContext ctx) =>
        {
            if (request.Data is null || string.IsNullOrWhiteSpace(request.Password))
                return Results.BadRequest(new { error = "Data and Password are required" });

            var accessedBy = GetAccessedBy(ctx);
            var sourceIp = GetSourceIp(ctx);

            // The service's result.Success sets both the audit record's Success flag and whether
            // the response is 200 or 400.
            var result = await vaultService.ImportVaultAsync(request.Data, request.Password);
            await auditService.LogAccessAsync(new SecretAuditEntry
            {
                Action = "import", AppId = "*", Key = "*",
                AccessedBy = accessedBy, SourceIp = sourceIp, Success = result.Success
            });

            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });

        // ── Audit ──────────────────────────────────────────────────────────────

        var audit = endpoints.MapGroup("/api/security/audit")
            .WithTags("Security")
            .RequireAuthorization();

        // Every filter is an optional query-string parameter. GET
        // /api/security/audit?appId=web&limit=20 builds AppId "web", Limit 20, Offset 0, and
        // leaves Action, AccessedBy, From and To null.
        audit.MapGet("/", async (
            ISecretsAuditService auditService,
            string? appId, string? action, string? accessedBy,
            DateTime? from, DateTime? to, int? limit, int? offset) =>
        {
            var query = new AuditQuery
            {
                AppId = appId,
                Action = action,
                AccessedBy = accessedBy,
                From = from,
                To = to,
                Limit = limit ?? 100,
                Offset = offset ?? 0
            };

            var entries = await auditService.QueryAuditLogAsync(query);
            return Results.Ok(entries);
        });

        // Passes the optional window bounds straight through. Either bound may be null.
        audit.MapGet("/stats", async (
            ISecretsAuditService auditService,
            DateTime? from, DateTime? to) =>
        {
            var stats = await auditService.GetAuditStatsAsync(from, to);
            return Results.Ok(stats);
        });

        // Pruning needs an explicit cutoff. A request without "before" gets 400 and nothing is
        // removed.
        audit.MapDelete("/", async (
            ISecretsAuditService auditService,
            DateTime? before) =>
        {
            if (before is null)
                return Results.BadRequest(new { error = "before query parameter (ISO date) is required" });

            await auditService.PruneAsync(before.Value);
            // Echoes the cutoff that was applied, so the caller can confirm which date was used.
            return Results.Ok(new { message = "Audit entries pruned", before });
        });

        // ── Auto-Injection ─────────────────────────────────────────────────────

        var injection = endpoints.MapGroup("/api/security/injection")
            .WithTags("Security")
            .RequireAuthorization();

        // The container name comes from the body and the app from the route. The audit entry
        // records Action "read" with Key "*", since every secret of the app may be read during
        // injection.
        injection.MapPost("/{appId}/inject", async (
            ISecretInjectionService injectionService, ISecretsAuditService auditService,
            string appId, [FromBody] SecretInjectRequest request, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(request.ContainerName))
                return Results.BadRequest(new { error = "ContainerName is required" });

            var accessedBy = GetAccessedBy(ctx);
            var sourceIp = GetSourceIp(ctx);

            // The result's Success flag drives both the audit record and the 200-or-400 choice.
            var result = await injectionService.InjectSecretsAsync(appId, request.ContainerName);
            await auditService.LogAccessAsync(new SecretAuditEntry
            {
                Action = "read", AppId = appId, Key = "*",
                AccessedBy = accessedBy, SourceIp = sourceIp, Success = result.Success
            });

            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });

        // Same flow as container injection, but it targets a compose file path. The path is
        // checked only for being non-blank before it is handed to the service.
        injection.MapPost("/{appId}/inject-compose", async (
            ISecretInjectionService injectionService, ISecretsAuditService auditService,
            string appId, [FromBody] SecretInjectComposeRequest request, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(request.ComposePath))
                return Results.BadRequest(new { error = "ComposePath is required" });

            var accessedBy = GetAccessedBy(ctx);
            var sourceIp = GetSourceIp(ctx);

            var result = await injectionService.InjectSecretsForComposeAsync(appId, request.ComposePath);
            await auditService.LogAccessAsync(new SecretAuditEntry
            {
                Action = "read", AppId = appId, Key = "*",
                AccessedBy = accessedBy, SourceIp = sourceIp, Success = result.Success
            });

            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });

        // Reports success whenever CleanupSecretsAsync completes without throwing. No audit entry
        // is written here.
        injection.MapDelete("/{appId}", async (
            ISecretInjectionService injectionService,
            string appId, HttpContext ctx) =>
        {
            await injectionService.CleanupSecretsAsync(appId);
            return Results.Ok(new { message = "Secrets cleaned up" });
        });

        // Returns whatever the injection service reports for the app. There is no filtering and no
        // audit.
        injection.MapGet("/{appId}", async (
            ISecretInjectionService injectionService,
            string appId) =>
        {
            var secrets = await injectionService.GetInjectedSecretsAsync(appId);
            return Results.Ok(secrets);
        });

        return endpoints;
    }

    /// <summary>
    /// Prefers the "name" claim, then "preferred_username", and otherwise falls back to "api". A
    /// token carrying only preferred_username "ops" yields "ops". With no claims at all, the result
    /// is "api".
    /// </summary>
    private static string GetAccessedBy(HttpContext ctx)
    {
        var user = ctx.User;
        return user.FindFirst("name")?.Value ?? user.FindFirst("preferred_username")?.Value ?? "api";
    }

    /// <summary>
    /// This is the immediate peer address of the connection. When RemoteIpAddress is null, the
    /// audit log gets "unknown" instead of a null value.
    /// </summary>
    private static string GetSourceIp(HttpContext ctx)
    {
        return ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }
}
