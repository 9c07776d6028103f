/*
 * The audit log and compliance report through MelneVexDbContext as the program registers them, on
 * SQLite and, when MELNEVEX_TEST_PG is set, on PostgreSQL.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Infrastructure.Tests;

public class PersistenceTests
{
    [Fact]
    public async Task AuditLog_WritesEntriesAndReadsNewestFirst()
    {
        await using var host = await PlatformTestHost.CreateSqliteAsync();
        using (var scope = host.Services.CreateScope())
        {
            var audit = scope.ServiceProvider.GetRequiredService<IAuditLogService>();
            await audit.LogAsync("Create", "App", "crm", "created", "alice", "127.0.0.1");
            await Task.Delay(20);
            await audit.LogAsync("Delete", "App");
        }

        using (var scope = host.Services.CreateScope())
        {
            var recent = await scope.ServiceProvider.GetRequiredService<IAuditLogService>().GetRecentAsync(10);
            Assert.Equal(new[] { "Delete", "Create" }, recent.Select(e => e.Action));
            var created = recent[1];
            Assert.Equal(("App", "crm", "created", "alice", "127.0.0.1"),
                (created.ResourceType, created.ResourceId, created.Details, created.UserId, created.IpAddress));
            Assert.Equal(DateTimeKind.Utc, created.Timestamp.Kind);
            Assert.InRange(DateTime.UtcNow - created.Timestamp, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Single(await scope.ServiceProvider.GetRequiredService<IAuditLogService>().GetRecentAsync(1));
        }
    }

    [Fact]
    public async Task AuditLog_RetentionRemovesOnlyEntriesOlderThanTheCutoff()
    {
        await using var host = await PlatformTestHost.CreateSqliteAsync();
        using var scope = host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
        db.AuditLogEntries.AddRange(
            new AuditLogEntry { Action = "Old", ResourceType = "x", Timestamp = DateTime.UtcNow.AddDays(-40) },
            new AuditLogEntry { Action = "Mid", ResourceType = "x", Timestamp = DateTime.UtcNow.AddDays(-10) });
        await db.SaveChangesAsync();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditLogService>();
        await audit.LogAsync("New", "x");

        Assert.Equal(1, await audit.ClearOlderThanAsync(30));
        Assert.Equal(1, await audit.EnforceRetentionPolicyAsync(5));
        Assert.Equal(new[] { "New" }, (await audit.GetRecentAsync()).Select(e => e.Action));
    }

    [Fact]
    public async Task ComplianceReport_CountsTheEntriesInsideTheWindow()
    {
        await using var host = await PlatformTestHost.CreateSqliteAsync();
        using var scope = host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
        var now = DateTime.UtcNow;
        AuditLogEntry E(string action, string? user, string? details = null, int daysAgo = 0) =>
            new() { Action = action, ResourceType = "x", UserId = user, Details = details, Timestamp = now.AddDays(-daysAgo).AddMinutes(-1) };
        db.AuditLogEntries.AddRange(
            E("Login", "alice", "Login FAILED: bad password"), E("login", "bob", "ok"),
            E("View", "bob"), E("Read", null), E("Create", "bob"), E("Update", "carol"), E("Delete", "carol"),
            E("Delete", "dave", daysAgo: 30));
        await db.SaveChangesAsync();

        var report = await scope.ServiceProvider.GetRequiredService<IComplianceReportService>()
            .GenerateReportAsync(now.AddDays(-7), now);

        Assert.Equal((7, 2, 1, 2, 2, 1), (report.TotalEvents, report.LoginEvents, report.FailedLogins,
            report.DataAccessEvents, report.DataModificationEvents, report.DeletionEvents));
        Assert.Equal(new[] { "alice", "bob", "carol" }, report.ActiveUsers.OrderBy(u => u));
        var failed = Assert.Single(report.SecurityEvents);
        Assert.Equal(("Failed Login", "alice"), (failed.Type, failed.User));
    }

    [Fact]
    public async Task Context_OnPostgres_StoresUtcAndMapsCredentialStatesLikeTheMigration()
    {
        var pg = Environment.GetEnvironmentVariable("MELNEVEX_TEST_PG");
        if (string.IsNullOrEmpty(pg)) return;

        await using var host = await PlatformTestHost.CreatePostgresAsync(pg);
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IAuditLogService>().LogAsync("Login", "Session", details: "login failed", userId: "alice");

        // A local-time window, as a date picker gives it, is compared as UTC.
        var report = await scope.ServiceProvider.GetRequiredService<IComplianceReportService>()
            .GenerateReportAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
        Assert.Equal(1, report.FailedLogins);

        var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
        db.AppCredentialStates.Add(new AppCredentialState { AppSlug = "crm", Service = "postgres", ResourceName = "crm_app" });
        await db.SaveChangesAsync();
        var columns = await db.Database.SqlQueryRaw<string>(
            "SELECT column_name || ':' || data_type || ':' || coalesce(character_maximum_length::text, '') AS \"Value\" " +
            "FROM information_schema.columns WHERE table_name = 'AppCredentialStates'").ToListAsync();
        Assert.Contains("AppSlug:character varying:128", columns);
        Assert.Contains("LastVerifiedUtc:timestamp with time zone:", columns);
        Assert.Contains("PollingMode:character varying:16", columns);
    }
}
