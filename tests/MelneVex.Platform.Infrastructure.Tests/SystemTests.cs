/*
 * The executor, file handler, health and network services against this machine: real commands,
 * real files in a temporary folder, and the figures in /proc.
 */
using System.Diagnostics;
using System.Reflection;
using MelneVex.Platform.Application.Services;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Infrastructure.FileSystem;
using MelneVex.Platform.Infrastructure.System;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Infrastructure.Tests;

public class SystemTests
{
    [Fact]
    public async Task Executor_RunsACommandAndCapturesAllItsOutput()
    {
        var executor = new SystemExecutor();
        Assert.Equal("hello", (await executor.ExecuteAsync("echo hello")).StandardOutput);

        var result = await executor.ExecuteAsync("seq 1 3000");
        Assert.True(result.IsSuccess);
        var lines = result.StandardOutput.Split(Environment.NewLine);
        Assert.Equal(3000, lines.Length);
        Assert.Equal("3000", lines[^1]);
    }

    [Fact]
    public async Task Executor_PassesDoubleQuotesToBash()
    {
        Assert.Equal("a  b", (await new SystemExecutor().ExecuteAsync("echo \"a  b\"")).StandardOutput);
    }

    [Fact]
    public async Task Executor_ReportsFailureAndTimeout()
    {
        var executor = new SystemExecutor();
        var failed = await executor.ExecuteAsync("echo oops >&2; exit 3");
        Assert.Equal((3, false, "oops"), (failed.ExitCode, failed.IsSuccess, failed.StandardError));

        // The 30-second limit is shortened so the timeout path runs quickly.
        typeof(SystemExecutor).GetField("_defaultTimeout", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(executor, TimeSpan.FromSeconds(1));
        var watch = Stopwatch.StartNew();
        var timedOut = await executor.ExecuteAsync("sleep 10");
        Assert.Equal((-1, "Command timed out"), (timedOut.ExitCode, timedOut.StandardError));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8));
    }

    [Fact]
    public async Task FileHandler_WritesReadsAndKeepsOneBackup()
    {
        var folder = PlatformTestHost.NewFolder();
        var path = Path.Combine(folder, "conf", "app.json");
        var files = new FileHandler();

        Assert.False(await files.BackupFileAsync(path));
        Assert.Null(await files.ReadBackupAsync(path));
        await Assert.ThrowsAsync<FileNotFoundException>(() => files.ReadFileAsync(path));

        await files.WriteFileAsync(path, "v1");
        Assert.True(await files.BackupFileAsync(path));
        await files.WriteFileAsync(path, "v2");

        Assert.Equal("v2", await files.ReadFileAsync(path));
        Assert.Equal("v1", await files.ReadBackupAsync(path));
        Assert.True(await files.FileExistsAsync(path + ".bak"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task HealthService_ReadsThisMachinesFigures()
    {
        await using var host = await PlatformTestHost.CreateSqliteAsync();
        using var scope = host.Services.CreateScope();
        var health = scope.ServiceProvider.GetRequiredService<IHealthService>();

        await health.GetSystemMetricsAsync();
        await Task.Delay(200);
        var metrics = await health.GetSystemMetricsAsync();

        var memTotalKb = long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal(memTotalKb / 1024, metrics.TotalMemoryMb);
        Assert.Equal(metrics.TotalMemoryMb - metrics.AvailableMemoryMb, metrics.UsedMemoryMb);
        Assert.InRange(metrics.CpuUsagePercent, 0, 100);
        Assert.Contains(metrics.Disks, d => d.MountPoint == "/");

        var interfaces = File.ReadLines("/proc/net/dev").Skip(2).Select(l => l.Split(':')[0].Trim())
            .Where(n => n != "lo" && !n.StartsWith("veth") && !n.StartsWith("br-") && !n.StartsWith("docker") && !n.StartsWith("tailscale"));
        Assert.Equal(interfaces.OrderBy(n => n), metrics.NetworkInterfaces.Select(i => i.Name).OrderBy(n => n));

        var smart = await health.GetSmartStatusAsync("/dev/sda; reboot");
        Assert.Equal(("Unknown", false), (smart.HealthStatus, smart.IsHealthy));
    }

    [Fact]
    public async Task NetworkService_ReadsHostnameAddressAndResolvers()
    {
        await using var host = await PlatformTestHost.CreateSqliteAsync();
        using var scope = host.Services.CreateScope();
        var network = scope.ServiceProvider.GetRequiredService<INetworkService>();

        var config = await network.GetNetworkConfigAsync();

        Assert.Equal(File.ReadAllText("/etc/hostname").Trim(), config.Hostname);
        var nameservers = File.ReadLines("/etc/resolv.conf").Where(l => l.Contains("nameserver"))
            .Select(l => l.Trim().Split(' ').Last());
        Assert.Equal(string.Join(", ", nameservers), config.DnsServers);
        var firstAddress = (await new SystemExecutor().ExecuteAsync("hostname -I")).StandardOutput.Trim().Split(' ')[0];
        Assert.Equal(firstAddress, config.IpAddress);

        var refused = await network.SetHostnameAsync("bad name;reboot");
        Assert.Equal((1, "Invalid hostname"), (refused.ExitCode, refused.StandardError));
    }

    [Fact]
    public async Task BackupService_ReportsTheLatestResticSnapshot()
    {
        var folder = PlatformTestHost.NewFolder();
        var executor = new SystemExecutor();
        var backup = new BackupService(executor);
        Environment.SetEnvironmentVariable("RESTIC_REPOSITORY", Path.Combine(folder, "repo"));
        Environment.SetEnvironmentVariable("RESTIC_PASSWORD", "test-only");
        try
        {
            Assert.Equal(new BackupStatus(null, false, null, 0), await backup.GetBackupStatusAsync());

            Directory.CreateDirectory(Path.Combine(folder, "data"));
            await File.WriteAllTextAsync(Path.Combine(folder, "data", "a.txt"), "a");
            Assert.True((await executor.ExecuteAsync("restic init")).IsSuccess);
            Assert.True((await executor.ExecuteAsync($"restic backup {Path.Combine(folder, "data")}")).IsSuccess);
            var snapshotId = (await executor.ExecuteAsync("restic snapshots --json")).StandardOutput;

            var status = await backup.GetBackupStatusAsync();
            Assert.True(status.IsHealthy);
            Assert.Equal(1, status.SnapshotCount);
            Assert.Contains(status.LatestSnapshotId!, snapshotId);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RESTIC_REPOSITORY", null);
            Environment.SetEnvironmentVariable("RESTIC_PASSWORD", null);
            Directory.Delete(folder, true);
        }
    }
}
