/*
 * The join the program relies on: AddMelneVexAgentServices registers what the agent endpoints
 * take, and MapMelneVexAgentEndpoints maps every endpoint group, so a request reaches a group
 * through the same two calls Program makes.
 */
using System.Net;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Endpoints.Tests;

public class JoinTests
{
    private static readonly Type[] ProgramProvided =
    {
        typeof(MelneVex.Licensing.Models.IProxyRouteService),
    };

    [Fact]
    public async Task AgentServicesAndEndpoints_MapEveryGroup_AndAnswer()
    {
        using var data = new TempData();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Configuration.AddConfiguration(data.Configuration());
        builder.Services.AddAuthorization();
        builder.Services.AddMelneVexAgentServices(builder.Configuration);
        // Registered by Program itself (part 011), which these routes also take.
        foreach (var type in ProgramProvided)
            builder.Services.AddSingleton(type, _ => throw new InvalidOperationException($"{type.Name} comes from Program"));
        // Hosted services are not started here; the join is about registrations and routes.
        builder.Services.RemoveAll<IHostedService>();

        await using var app = builder.Build();
        app.MapMelneVexAgentEndpoints(null);
        await app.StartAsync();
        var client = app.GetTestClient();

        var routes = app.Services.GetRequiredService<Microsoft.AspNetCore.Routing.EndpointDataSource>()
            .Endpoints.OfType<Microsoft.AspNetCore.Routing.RouteEndpoint>().Select(e => e.RoutePattern.RawText).ToList();
        foreach (var prefix in new[] { "/api/license", "/api/network", "/api/infrastructure", "/api/sso/clients", "/api/system/config", "/api/backup", "/api/setup", "/api/security" })
            Assert.Contains(routes, r => r!.StartsWith(prefix));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/infra/license/status")).StatusCode);
    }
}
