/*
 * The identity model on the PostgreSQL server that MELNEVEX_TEST_PG names (skipped when unset):
 * seeding, a user with roles and an external login, an OAuth client, and the data export script replayed
 * into a second database and again into the first, where every row meets ON CONFLICT.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Settings.Commands.UpdateSettings;
using MelneVex.Identity.Application.ApiResources.Commands;
using MelneVex.Identity.Application.Users.Queries.ListUsers;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.EntityFrameworkCore.Models;

namespace MelneVex.Identity.Infrastructure.Tests;

public class PostgresTests
{
    [Fact]
    public async Task Seeded_postgres_data_is_exported_and_replayed_with_the_issued_code()
    {
        // Without a PostgreSQL server configured the test returns early and counts as passed.
        if (IdentityTestHost.PostgresServer is null)
            return;

        // The source is seeded with the admin, the system roles and the department tree before a
        // second user is added.
        await using var source = await IdentityTestHost.CreateAsync(postgres: true);
        await source.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            await DataSeeder.SeedAsync(db, "Postgres-Admin-Pass-1");
            await DataSeeder.EnsureSystemRolesAsync(db);
            await DataSeeder.SeedDefaultOrgAsync(db);
            return 0;
        });
        var userId = await UserJobsTests.CreateUserAsync(source, "nina");
        await source.InScopeAsync(async sp =>
        {
            var users = sp.GetRequiredService<IUserRepository>();
            var user = (await users.GetByIdAsync(UserId.From(userId)))!;
            // An external login is added to the user and saved. The lookup by provider and key
            // must then find the same user id.
            user.AddExternalLogin("google", "g-123", "Nina G");
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            Assert.Equal(userId, (await users.GetByExternalLoginAsync("google", "g-123"))!.Id.Value);
            return 0;
        });
        // An API resource, an OpenIddict client and scope, and changed settings are added so their
        // rows are also in the script.
        await source.SendAsync(new CreateApiResourceCommand("inventory", "Inventory", "stock"));
        await source.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            db.Set<OpenIddictEntityFrameworkCoreApplication>().Add(new() { ClientId = "ledger", ClientType = "public" });
            db.Set<OpenIddictEntityFrameworkCoreScope>().Add(new() { Name = "ledger.api" });
            return await db.SaveChangesAsync();
        });
        await source.SendAsync(new UpdateSettingsCommand(12, 64, true, false, true, false, "!@#", "Acme SSO", null, null, true, "acme.test"));

        var script = await source.InScopeAsync(sp => sp.GetRequiredService<IDataExportService>().ExportToSqlScriptAsync());

        await using var target = await IdentityTestHost.CreateAsync(postgres: true);
        // The script goes first into the empty target, then back into the source, where every row
        // already exists. Both imports must succeed.
        foreach (var host in new[] { target, source })
        {
            var result = await host.InScopeAsync(sp =>
            {
                var import = sp.GetRequiredService<IDataImportService>();
                // Each import uses a code freshly issued by its own scope's import service.
                return import.ImportFromSqlScriptAsync(script, import.GenerateConfirmationCode());
            });
            Assert.True(result.Success, result.Message + string.Join("\n", result.Errors));
        }

        var imported = await target.SendAsync(new ListUsersQuery());
        // The target holds exactly admin and nina, and the imported admin keeps the admin role.
        Assert.Equal(new[] { "admin", "nina" }, imported.Items.Select(u => u.Username).OrderBy(n => n));
        Assert.Contains(imported.Items.Single(u => u.Username == "admin").Roles, r => r == "admin");
        Assert.Equal(new[] { "ledger" }, await target.InScopeAsync(sp => sp.GetRequiredService<IOpenIddictClientManagementService>().ListAllClientIdsAsync()));
    }
}
