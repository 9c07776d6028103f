/*
 * Registers the HTTP routes for running the server stack under a single /api/infrastructure group.
 * Each handler gets its service from dependency injection and passes route values, query values or
 * the bound request body to one service call. It then turns the outcome into a response. Handlers
 * keep no state of their own. Failures reported in a result object become non-200 codes (503, 207
 * or 500). Handlers that call a method without a result answer 200 once the call returns, and any
 * exception escapes to the pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.Endpoints;

/// <summary>
/// Infrastructure management endpoints for PostgreSQL, Redis, and Docker stack
/// </summary>
public static class InfrastructureEndpoints
{
    /// <summary>
    /// This extension method returns the same builder so that further mappings can be chained after
    /// it.
    /// </summary>
    public static IEndpointRouteBuilder MapInfrastructureEndpoints(
        this IEndpointRouteBuilder endpoints)
    {
        // Infrastructure Stack Management
        var stackGroup = endpoints.MapGroup("/api/infrastructure")
            .WithTags("Infrastructure");

        stackGroup.MapGet("/stack/status", async (IInfrastructureStackService stackService) =>
        {
            var status = await stackService.GetStackStatusAsync();
            return Results.Ok(status);
        });

        stackGroup.MapGet("/stack/health", async (IInfrastructureStackService stackService) =>
        {
            var health = await stackService.HealthCheckAsync();
            // An unhealthy stack gets 503 with the same body, so a caller that checks only the
            // status code still sees the failure.
            return health.Healthy
                ? Results.Ok(health)
                : Results.Json(health, statusCode: 503);
        });

        stackGroup.MapPost("/stack/start", async (
            IInfrastructureStackService stackService,
            InfrastructureStackOptions options) =>
        {
            var result = await stackService.StartStackAsync(options);
            // A failed start answers 207 Multi-Status rather than an error code, and the result
            // body carries the details.
            return result.Success
                ? Results.Ok(result)
                : Results.Json(result, statusCode: 207);
        });

        stackGroup.MapPost("/stack/stop", async (IInfrastructureStackService stackService) =>
        {
            // No outcome is checked here: the success message is sent whenever the call completes
            // without throwing.
            await stackService.StopStackAsync();
            return Results.Ok(new { message = "Stack stopped" });
        });

        // PostgreSQL Management
        stackGroup.MapGet("/postgres/status", async (IPostgresService pg) =>
        {
            var instances = await pg.GetInstancesAsync();
            return Results.Ok(instances);
        });

        stackGroup.MapGet("/postgres/{instanceId}/databases", async (
            IPostgresService pg,
            string instanceId) =>
        {
            var databases = await pg.GetDatabasesAsync(instanceId);
            return Results.Ok(databases);
        });

        stackGroup.MapGet("/postgres/{instanceId}/app-databases", async (
            IPostgresService pg,
            string instanceId) =>
        {
            var databases = await pg.ListAppDatabasesAsync(instanceId);
            return Results.Ok(databases);
        });

        stackGroup.MapPost("/postgres/{instanceId}/databases", async (
            IPostgresService pg,
            string instanceId,
            CreateDatabaseRequest req) =>
        {
            await pg.CreateDatabaseAsync(instanceId, req.DatabaseName, req.Owner);
            return Results.Ok(new { message = "Database created" });
        });

        stackGroup.MapPost("/postgres/{instanceId}/app-databases", async (
            IPostgresService pg,
            string instanceId,
            ProvisionAppDbRequest req) =>
        {
            // Unlike the plain create route, this one takes an app name and slug instead of a
            // database name and owner, and it returns the created database object.
            var database = await pg.CreateAppDatabaseAsync(instanceId, req.AppName, req.AppSlug);
            return Results.Ok(database);
        });

        stackGroup.MapDelete("/postgres/{instanceId}/databases/{dbName}", async (
            IPostgresService pg,
            string instanceId,
            string dbName,
            [Microsoft.AspNetCore.Mvc.FromQuery] string? roleName) =>
        {
            // A non-empty roleName query value selects the app-database drop, which also receives
            // the role. An absent or empty value falls back to dropping the database alone.
            if (!string.IsNullOrEmpty(roleName))
                await pg.DropAppDatabaseAsync(instanceId, dbName, roleName);
            else
                await pg.DropDatabaseAsync(instanceId, dbName);
            return Results.Ok(new { message = "Database dropped" });
        });

        // Redis Management
        stackGroup.MapGet("/redis/status", async (IRedisService redis) =>
        {
            var instances = await redis.GetInstancesAsync();
            return Results.Ok(instances);
        });

        stackGroup.MapGet("/redis/{instanceId}/info", async (
            IRedisService redis,
            string instanceId) =>
        {
            var info = await redis.GetServerInfoAsync(instanceId);
            return Results.Ok(info);
        });

        // App Provisioning
        stackGroup.MapPost("/provision", async (
            IAppProvisioningService provisioning,
            AppProvisioningRequest request) =>
        {
            // The second argument is always null here. A failed provisioning returns 500 with the
            // full result body.
            var result = await provisioning.ProvisionAppAsync(request, null);
            return result.Success
                ? Results.Ok(result)
                : Results.Json(result, statusCode: 500);
        });

        stackGroup.MapDelete("/provision/{appSlug}", async (
            IAppProvisioningService provisioning,
            string appSlug) =>
        {
            // The slug comes only from the route, and success is reported whenever the call
            // returns.
            await provisioning.DeprovisionAppAsync(appSlug);
            return Results.Ok(new { message = "App deprovisioned" });
        });

        stackGroup.MapGet("/provisioned-apps", async (
            IAppProvisioningService provisioning) =>
        {
            var apps = await provisioning.ListProvisionedAppsAsync();
            return Results.Ok(apps);
        });

        // Registry Mirror Configuration
        stackGroup.MapGet("/registry", (
            IInfrastructureStackService stackService) =>
        {
            // This is a synchronous read, so the handler is not async; the value is returned under
            // a Registry property.
            var registry = stackService.GetRegistryMirror();
            return Results.Ok(new { Registry = registry });
        });

        stackGroup.MapPut("/registry", async (
            IInfrastructureStackService stackService,
            RegistryUpdateRequest request) =>
        {
            await stackService.SetRegistryMirrorAsync(request.Registry);
            // The response echoes the value that was sent and tells the caller that services must
            // be restarted before the new mirror is used.
            return Results.Ok(new { Message = "Registry mirror updated. Restart services to use the new registry.", Registry = request.Registry });
        });

        return endpoints;
    }
}

/// <summary>
/// These are the JSON request bodies for the plain create route and the app-database provision
/// route.
/// </summary>
public record CreateDatabaseRequest(string DatabaseName, string Owner);
public record ProvisionAppDbRequest(string AppName, string AppSlug);
