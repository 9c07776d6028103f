/*
 * The install orchestration (DirectRunOrchestrator with the program's network manager, volume
 * initializer and Docker app runtime) driving the container-engine seam: the order of its steps,
 * dependencies before dependants, and the rollback of what it started when a service fails.
 * Also the port allocator the deployer takes host ports from.
 */
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Services.Endpoints.Tests;

/// <summary>
/// Drives the install orchestrator, resolved from a provider built over a temp data folder and a
/// recording engine double, then checks the ordered list of engine calls the recorder kept. Each
/// test gets its own provider, recorder and folder. The tests cover install step order, removal of
/// the already created db container when web fails or the install is cancelled, tmpfs list parsing,
/// and port reuse.
/// </summary>
public class OrchestrationTests : IDisposable
{
    /// <summary>
    /// web depends on db, so a dependency-first order must create db before web.
    /// </summary>
    private const string Compose = """
        services:
          web:
            image: ghcr.io/example/notes:1.2.0
            depends_on: [db]
          db:
            image: postgres:16
            healthcheck:
              test: ["CMD-SHELL", "pg_isready"]
        """;

    private readonly TempData _data = new();
    private readonly (MelneVex.Platform.Services.Container.IDockerRuntimeService Docker, RecordingDocker Recorder) _engine = RecordingDocker.Create();
    private readonly ServiceProvider _sp;

    public OrchestrationTests() => _sp = Services.Build(_data, _engine.Docker);

    public void Dispose()
    {
        // The provider is disposed first, before the folder it was built over is deleted.
        _sp.Dispose();
        _data.Dispose();
    }

    private ComposeToSpecsResult Specs() => ComposeToServiceSpecs.Convert(new ComposeToSpecsInput
    {
        RenderedCompose = Compose, InstanceId = "notes-1", AppId = "notes", PerAppNetwork = "melnevex-notes-1",
    });

    [Fact]
    public async Task Install_CleansUp_CreatesNetwork_ThenStartsDependenciesBeforeTheMainService()
    {
        var result = await _sp.GetRequiredService<IAppOrchestrator>().InstallAsync("notes-1", Specs());
        Assert.True(result.Success, result.Error);

        var calls = _engine.Recorder.Calls;
        // Gives the index of the first recorded call with that prefix, or -1 when there is none.
        int First(string prefix) => calls.FindIndex(c => c.StartsWith(prefix));
        var createDb = calls.FindIndex(c => c.StartsWith("CreateContainerAsync") && c.Contains("db"));
        var createWeb = calls.FindIndex(c => c.StartsWith("CreateContainerAsync") && c.Contains("web"));
        // Listing containers must come before anything else, including creating the network.
        Assert.Equal("ListContainersAsync", calls[0]);
        Assert.True(First("CreateNetworkAsync") > 0 && First("CreateNetworkAsync") < createDb);
        Assert.True(createDb >= 0 && createDb < createWeb, string.Join(" | ", calls));
        // The first start falls between the two creates, so db is started before web is even
        // created.
        Assert.True(First("StartContainerAsync") > createDb && First("StartContainerAsync") < createWeb);
    }

    [Fact]
    public async Task Install_RollsBackStartedContainers_WhenAServiceCannotBeCreated()
    {
        // Makes creation of web fail, by which point db already exists.
        _engine.Recorder.FailCreate = "web";
        var result = await _sp.GetRequiredService<IAppOrchestrator>().InstallAsync("notes-1", Specs());

        Assert.False(result.Success);
        Assert.Contains("web", result.FailedService);
        // Only db was created, so exactly one id comes back, and its removal must be in the
        // recorded calls.
        var db = Assert.Single(result.CreatedContainerIds);
        Assert.Contains(_engine.Recorder.Calls, c => c == $"RemoveContainerAsync:{db}");
    }

    [Fact]
    public async Task Install_RollsBackStartedContainers_WhenCancelled()
    {
        using var cts = new CancellationTokenSource();
        // Cancels once the orchestrator logs that it runs web, so the token trips after db exists.
        var result = await _sp.GetRequiredService<IAppOrchestrator>().InstallAsync("notes-1", Specs(),
            line => { if (line.StartsWith("[orchestrator] run web")) cts.Cancel(); }, cts.Token);

        Assert.False(result.Success);
        var db = Assert.Single(result.CreatedContainerIds);
        Assert.Contains(_engine.Recorder.Calls, c => c == $"RemoveContainerAsync:{db}");
    }

    [Fact]
    public void Convert_ReadsAServiceThatListsSeveralTmpfsMounts()
    {
        var specs = ComposeToServiceSpecs.Convert(new ComposeToSpecsInput
        {
            RenderedCompose = "services:\n  web:\n    image: nginx:1.27\n    tmpfs: [/tmp, /run]\n",
            InstanceId = "notes-1", AppId = "notes", PerAppNetwork = "melnevex-notes-1",
        });
        Assert.Equal("web", Assert.Single(specs.TopologicalOrder));
    }

    [Fact]
    public async Task PortAllocator_HandsOutTheLowestFreePort_AndReusesReleasedOnes()
    {
        var ports = _sp.GetRequiredService<PortAllocator>();
        var first = await ports.GetNextAvailablePortAsync();
        await ports.RegisterAppPortAsync("a", first);
        var second = await ports.GetNextAvailablePortAsync();
        // With first registered, the next free port is the one just above it.
        Assert.Equal(first + 1, second);
        await ports.RegisterAppPortAsync("b", second);

        await ports.UnregisterAppPortAsync("a");
        // Unregistering a frees its port, which is again the lowest free one.
        Assert.Equal(first, await ports.GetNextAvailablePortAsync());
    }
}
