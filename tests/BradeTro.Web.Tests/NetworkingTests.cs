/*
 * The Networking page (bUnit, over the started console's services and the Docker Engine stand-in):
 * a change of the base LAN domain made on the page moves an installed app's proxy route and its
 * OIDC client's redirect URI to the new domain, keeps the client's secret, and shows the
 * migration's result.
 */
using System.Text.Json;
using Bunit;
using BradeTro.Web.Components.Pages.Network;
using MelneVex.Licensing.Models;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using OpenIddict.Abstractions;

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
        await services.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>().CreateAsync(new OpenIddictApplicationDescriptor
        {
            ClientId = "notes-1-client", ClientSecret = "notes-secret", ClientType = OpenIddictConstants.ClientTypes.Confidential,
            RedirectUris = { new Uri("https://notes-1.mylan.test/signin-oidc") },
            Properties = { ["melnevex_app_id"] = JsonSerializer.SerializeToElement("notes-1") },
        });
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

        // The app's OIDC client moves too, and its secret still signs it in.
        using var after = _factory.Services.CreateScope();
        var oidc = after.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();
        var client = await oidc.FindByClientIdAsync("notes-1-client");
        Assert.Equal("https://notes-1.home.test/signin-oidc", Assert.Single(await oidc.GetRedirectUrisAsync(client!)));
        Assert.True(await oidc.ValidateClientSecretAsync(client!, "notes-secret"));
    }
}
