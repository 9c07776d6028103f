/*
 * The Networking page (bUnit, over the started console's services and the Docker Engine stand-in):
 * a change of the base LAN domain made on the page moves an installed app's proxy route to the new
 * domain and shows the migration's result.
 */
using Bunit;
using BradeTro.Web.Components.Pages.Network;
using MelneVex.Licensing.Models;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace BradeTro.Web.Tests;

public sealed class NetworkingTests : IClassFixture<EngineConsoleFactory>
{
    private readonly EngineConsoleFactory _factory;

    public NetworkingTests(EngineConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task A_domain_change_on_the_page_moves_an_installed_apps_route_to_the_new_domain()
    {
        await _factory.DeployAsync("notes-1");

        using var services = _factory.Services.CreateScope();
        await using var context = ConsoleFactory.PageContext(services.ServiceProvider);
        var host = context.Render(builder =>
        {
            builder.OpenComponent<MudPopoverProvider>(0);
            builder.CloseComponent();
            builder.OpenComponent<Networking>(1);
            builder.CloseComponent();
        });
        host.WaitForAssertion(() => Assert.Contains("mylan.test", host.Find("strong").TextContent));
        host.Find("input").Change("home.test");
        host.FindAll("button").Single(b => b.TextContent.Trim() == "Change domain").Click();

        host.WaitForAssertion(() => Assert.Contains("1 app(s) migrated, 0 failed, of 1", host.Markup), TimeSpan.FromSeconds(30));
        var route = _factory.Services.GetRequiredService<IProxyRouteService>().GetRoutes().Single(r => r.RouteId == "route-notes-1");
        Assert.Equal("notes-1.home.test", route.Host);
    }
}
