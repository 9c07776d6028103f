/*
 * The container jobs of the console against the Docker Engine stand-in (stubs/DockerEngine), which
 * the factory starts on a socket of its own and names in Docker:SocketPath: image prune keeps
 * tagged images, a failed pull is reported as failed, container stats come back for a running
 * container, a compose install without container_name becomes ready, an uninstall after an update
 * removes the new container, a legacy package (compose.yaml.template) installs through the
 * install job, and a contract package installed with a chosen image binds the port of its route.
 */
using System.Net;
using System.Net.Http.Json;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BradeTro.Web.Tests;

public class EngineConsoleFactory : ConsoleFactory
{
    private readonly string _socket = Path.Combine(Path.GetTempPath(), $"engine-{Guid.NewGuid():N}.sock");
    private WebApplication? _engine;

    protected override IHost CreateHost(IHostBuilder builder)
    {
        _engine = DockerEngine.EngineHost.Build(_socket);
        _engine.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("Docker__SocketPath", "unix://" + _socket);
        return base.CreateHost(builder);
    }

    public IDockerRuntimeService Docker => Services.GetRequiredService<IDockerRuntimeService>();

    /// <summary>Installs a one-service contract package of the app through the console's install
    /// endpoint, so that its .env is rendered beside the compose file (the backup reads it); its
    /// image is pulled first, since no registry is reached.</summary>
    public async Task DeployAsync(string instanceId, string appId = "wiki")
    {
        var package = Path.Combine(Root, "packages", instanceId);
        Directory.CreateDirectory(package);
        await File.WriteAllTextAsync(Path.Combine(package, "compose.yaml"), "services:\n  web:\n    image: wiki/web:2.0\n");
        Assert.True(await Docker.PullImageAsync("wiki/web:2.0"));
        using var admin = await AdminAsync();
        var response = await admin.PostAsJsonAsync("/api/apps/store/deploy", new
        {
            InstanceId = instanceId,
            AppId = appId,
            Subdomain = instanceId,
            ComposeTemplate = "compose.yaml",
            ContractPath = Path.Combine(package, "compose.contract.json"),
            EnvValues = new Dictionary<string, string> { ["WIKI_TITLE"] = "Team wiki" },
        });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Environment.SetEnvironmentVariable("Docker__SocketPath", null);
        _engine?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

public sealed class ContainerHostTests : IClassFixture<EngineConsoleFactory>
{
    private readonly EngineConsoleFactory _factory;

    public ContainerHostTests(EngineConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task Image_prune_removes_the_untagged_image_and_keeps_tagged_ones()
    {
        var docker = _factory.Docker;
        Assert.True(await docker.PullImageAsync("prune/keep:1"));
        Assert.True(await docker.PullImageAsync("prune/old:1"));
        var old = (await docker.InspectImageAsync("prune/old:1"))!.Id;
        // Tagging the kept image with the old one's name leaves the old image untagged.
        Assert.True(await docker.TagImageAsync("prune/keep:1", "prune/old", "1"));

        var pruned = await docker.PruneUnusedImagesAsync();

        Assert.Equal(old, Assert.Single(pruned).ImageId);
        Assert.Contains(await docker.ListImagesAsync(), i => i.RepoTags.Contains("prune/keep:1"));
    }

    [Fact]
    public async Task A_failed_pull_is_reported_as_failed()
    {
        // On the renderer's dispatcher, as the images page pulls.
        var result = await Dispatcher.CreateDefault().InvokeAsync(() => _factory.Docker.EnsureLatestImageAsync("nosuch/Thing:1"));
        Assert.Equal(EnsureLatestImageOutcome.PullFailed, result.Outcome);
    }

    [Fact]
    public async Task Container_stats_come_back_for_a_running_container()
    {
        var docker = _factory.Docker;
        Assert.True(await docker.PullImageAsync("stats/app:1"));
        var created = await docker.CreateContainerAsync(new DockerContainerSpec { Name = "stats-app", Image = "stats/app:1" });
        await docker.StartContainerAsync(created.ContainerId);

        using var scope = _factory.Services.CreateScope();
        var stats = await scope.ServiceProvider.GetRequiredService<IContainerService>().GetContainerStatsAsync();

        Assert.NotEqual("0.0 MiB", Assert.Single(stats, s => s.ContainerId == created.ContainerId).MemoryLimit);
    }

    [Fact]
    public async Task A_compose_install_without_container_name_becomes_ready()
    {
        using var admin = await _factory.AdminAsync();
        var response = await Deploy(admin, "ready-1");

        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        var web = await _factory.Docker.InspectContainerAsync("melnevex-ready-1-web");
        Assert.Equal("running", web!.State);
    }

    [Fact]
    public async Task Uninstall_after_an_update_removes_the_new_container()
    {
        using var admin = await _factory.AdminAsync();
        Assert.Equal(HttpStatusCode.OK, (await Deploy(admin, "update-1")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/apps/store/update?appId=update-1", null)).StatusCode);
        var updated = (await _factory.Docker.InspectContainerAsync("melnevex-update-1-web"))!.Id;

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/apps/store/undeploy?appId=update-1", null)).StatusCode);

        Assert.DoesNotContain(await _factory.Docker.ListContainersAsync(), c => c.Id == updated);
    }

    [Fact]
    public async Task A_legacy_package_installs_through_the_install_job()
    {
        await InstallAsync("legacy", ("compose.yaml.template", "services:\n  web:\n    image: notes/web:1.0\n    ports:\n      - \"{{HOST_PORT}}:80\"\n"));
    }

    [Fact]
    public async Task A_contract_package_installed_with_a_chosen_image_binds_the_port_its_route_names()
    {
        await InstallAsync("picked",
            ("compose.contract.json", """{"appId":"picked","env":{"required":[],"secrets":[]}}"""),
            ("compose.yaml", "services:\n  web:\n    image: notes/web:0.9\n    ports:\n      - \"8080:80\"\n"));

        var route = _factory.Services.GetRequiredService<IProxyRouteService>().GetRoutes().Single(r => r.RouteId == "route-picked-1");
        var container = Assert.Single(await _factory.Docker.ListContainersAsync(new Dictionary<string, string> { ["melnevex.instance-id"] = "picked-1" }));
        var inspect = await _factory.Docker.InspectContainerAsync(container.Id);
        Assert.Equal("notes/web:1.0", inspect!.Image);
        Assert.Equal($"{new Uri(route.Destination).Port}:80/tcp", Assert.Single(inspect.PortMappings));
    }

    /// <summary>Saves a package of the app with the given compose files and runs the install job for
    /// instance &lt;appId&gt;-1 with the image notes/web:1.0 chosen, which the operator pulled first.</summary>
    private async Task InstallAsync(string appId, params (string Name, string Content)[] compose)
    {
        Assert.True(await _factory.Docker.PullImageAsync("notes/web:1.0"));
        await _factory.Services.GetRequiredService<AppPackageStore>().SavePackageFromStreamAsync(appId + ".zip", new MemoryStream(ConsoleFactory.Zip(compose.Prepend(
            ("manifest.json", $$$"""{"appId":"{{{appId}}}","name":"{{{appId}}}","version":"1.0.0","ports":{"internal":80,"protocol":"http"}}""")).Prepend(
            ("config-schema.json", $$"""{"appId":"{{appId}}","fields":[]}""")).ToArray())));
        var jobs = _factory.Services.GetRequiredService<InstallJobService>();

        var id = await jobs.EnqueueAsync(appId, "1.0.0", "notes/web:1.0", appId + "-1", "mylan.test", appId + "-1", reinstall: false, new Dictionary<string, string>());
        var job = await jobs.GetFromDbAsync(id);
        for (var i = 0; i < 120 && job!.FinishedAt is null; i++)
        {
            await Task.Delay(500);
            job = await jobs.GetFromDbAsync(id);
        }

        Assert.True(job!.Status == "Completed", job.ErrorMessage + "\n" + job.OutputText);
    }

    /// <summary>Installs a one-service compose whose image the operator pulled first (the preflight
    /// wants it in the local store, since no registry can be reached).</summary>
    private async Task<HttpResponseMessage> Deploy(HttpClient admin, string instanceId)
    {
        Assert.True(await _factory.Docker.PullImageAsync("notes/web:1.0"));
        return await admin.PostAsJsonAsync("/api/apps/store/deploy", new
        {
            InstanceId = instanceId,
            AppId = "notes",
            Subdomain = instanceId,
            ComposeTemplate = "services:\n  web:\n    image: notes/web:1.0\n",
        });
    }
}
