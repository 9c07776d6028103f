/*
 * Serves the shared container network. Two reads list its members through SharedNetworkService,
 * and two writes create the network or join a container to it. Status and discovery make the same
 * listing call and differ only in shape: discovery adds a count and a per-container URL. The
 * network name in responses is a literal, not read from the service.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MelneVex.Platform.Services.Endpoints;

/// <summary>
/// Shared Docker network management endpoints.
/// </summary>
public static class NetworkEndpoints
{
    public static IEndpointRouteBuilder MapNetworkEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/network/shared/status", async (SharedNetworkService network) =>
        {
            var members = await network.ListSharedNetworkContainersAsync();
            return Results.Ok(new { networkName = "melnevex_private_lan", containers = members });
        });

        app.MapPost("/api/network/shared/ensure", async (SharedNetworkService network) =>
        {
            var ok = await network.EnsureSharedNetworkAsync();
            // A false result becomes Results.Problem, a 500 problem-details response carrying only
            // this message.
            return ok ? Results.Ok(new { success = true }) : Results.Problem("Failed to create network");
        });

        app.MapPost("/api/network/shared/attach/{containerName}", async (string containerName, SharedNetworkService network) =>
        {
            var ok = await network.AttachContainerToSharedNetworkAsync(containerName);
            return ok ? Results.Ok(new { success = true }) : Results.Problem("Failed to attach");
        });

        // Discovery endpoint — returns all peer containers in shared network
        app.MapGet("/api/network/discovery", async (SharedNetworkService network) =>
        {
            var members = await network.ListSharedNetworkContainersAsync();
            var peers = members.Select(c => new
            {
                name = c.Name,
                ip = c.IpAddress,
                reachable = $"http://{c.Name}"
            }).ToList();

            return Results.Ok(new { network = "melnevex_private_lan", serviceCount = peers.Count, services = peers });
        });

        return app;
    }
}
