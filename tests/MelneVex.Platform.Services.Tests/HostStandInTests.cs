/*
 * Jobs whose code branches on what the host answers, run against the host stand-ins of stubs/bin
 * (put first on PATH for these tests, with their state in a fresh folder): the Tailscale status
 * read from `tailscale status --json` as this node goes up and down beside a peer, and platform
 * updates that the updater takes from the apply request to a terminal stage, completed for the
 * staged package and failed once the package no longer matches its SHA-256. PATH is the process's
 * own, so these run in a collection of their own, after the parallel ones.
 */
using System.Diagnostics;
using System.IO.Compression;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Platform.Services.Tests;

[CollectionDefinition(nameof(HostStandInTests), DisableParallelization = true)]
public class HostStandInCollection;

[Collection(nameof(HostStandInTests))]
public sealed class HostStandInTests : IDisposable
{
    private static readonly string StubBin = FindStubBin();
    private readonly string _path = Environment.GetEnvironmentVariable("PATH") ?? "";
    private readonly string _state = Directory.CreateTempSubdirectory("mvx-host-stand-ins-").FullName;

    public HostStandInTests()
    {
        Environment.SetEnvironmentVariable("PATH", StubBin + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("MELNEVEX_STUB_STATE", _state);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("MELNEVEX_STUB_STATE", null);
        Directory.Delete(_state, recursive: true);
    }

    [Fact]
    public async Task Tailscale_status_follows_up_and_down_and_lists_the_peers()
    {
        var tailscale = new TailscaleService(NullLogger<TailscaleService>.Instance);
        var loggedOut = await tailscale.GetStatusAsync();
        Assert.True(loggedOut.IsInstalled);
        Assert.False(loggedOut.IsConnected);

        Assert.True(await tailscale.ConnectAsync());
        await File.WriteAllTextAsync(Path.Combine(_state, "tailscale", "nodes", "nas2"), "100.101.1.2 false 1754000000\n");
        var up = await tailscale.GetStatusAsync();
        Assert.True(up.IsConnected);
        Assert.Equal(Environment.MachineName.Split('.')[0], up.DeviceName);
        Assert.StartsWith("100.", up.TailscaleIP);
        var peer = Assert.Single(up.Peers);
        Assert.Equal(("nas2", "100.101.1.2", false, 1754000000L), (peer.HostName, peer.TailscaleIP, peer.IsOnline, peer.LastSeen));

        Assert.True(await tailscale.DisconnectAsync());
        Assert.False((await tailscale.GetStatusAsync()).IsConnected);
    }

    [Fact]
    public async Task Update_completes_for_the_staged_package_and_fails_once_the_package_changed()
    {
        var data = Directory.CreateDirectory(Path.Combine(_state, "data")).FullName;
        var settings = new Dictionary<string, string?> { ["MelneVex:DataPath"] = data };
        var updates = new UpdateService(new ConfigurationBuilder().AddInMemoryCollection(settings).Build(), NullLogger<UpdateService>.Instance);
        using (var package = new MemoryStream())
        {
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
            using (var w = new StreamWriter(zip.CreateEntry("VERSION").Open()))
                await w.WriteAsync("99.1.0");
            package.Position = 0;
            Assert.Equal("staged", (await updates.StageFromFileAsync(package, "update.zip")).Stage);
        }

        Assert.Equal("requested", (await updates.ApplyStagedAsync()).Stage);
        Assert.Equal("An update is already running", (await updates.ApplyStagedAsync()).Message);
        await RunUpdaterAsync(data);
        var done = await updates.GetStatusAsync();
        Assert.Equal(("completed", false, 100), (done.Stage, done.IsUpdating, done.Progress));

        await File.AppendAllTextAsync(Path.Combine(data, "updates", "staged", "99.1.0", "package.zip"), "changed");
        Assert.Equal("requested", (await updates.ApplyStagedAsync()).Stage);
        await RunUpdaterAsync(data);
        Assert.Equal("failed", (await updates.GetStatusAsync()).Stage);
        var history = await updates.GetUpdateHistoryAsync();
        Assert.Equal(["failed", "success"], history.Select(h => h.Status));
        Assert.All(history, h => Assert.Equal("99.1.0", h.ToVersion));
    }

    private static async Task RunUpdaterAsync(string dataPath)
    {
        using var updater = Process.Start(Path.Combine(StubBin, "platform-updater"), dataPath);
        await updater.WaitForExitAsync();
        Assert.Equal(0, updater.ExitCode);
    }

    private static string FindStubBin()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "tailscale")))
                return Path.Combine(dir.FullName, "stubs", "bin");
        throw new DirectoryNotFoundException("stubs/bin not found above " + AppContext.BaseDirectory);
    }
}
