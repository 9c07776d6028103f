/*
 * DataSeeder on an empty database: the admin user, both system roles, the default permissions
 * granted to the admin role and the default department tree, and a second run that adds nothing.
 */
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Identity.Infrastructure.Tests;

public class DataSeederTests
{
    [Fact]
    public async Task Seeding_an_empty_database_creates_admin_roles_permissions_and_departments_once()
    {
        await using var host = await IdentityTestHost.CreateAsync();

        var created = await host.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            var first = await DataSeeder.SeedAsync(db, "First-Run-Password-1");
            await DataSeeder.EnsureSystemRolesAsync(db);
            await DataSeeder.SeedDefaultOrgAsync(db);
            return first;
        });
        Assert.True(created);

        await host.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            Assert.False(await DataSeeder.SeedAsync(db, "First-Run-Password-1"));
            await DataSeeder.EnsureSystemRolesAsync(db);
            await DataSeeder.SeedDefaultOrgAsync(db);

            var admin = await db.Users.SingleAsync();
            Assert.Equal(DataSeeder.DefaultAdminUsername, admin.Username.Value);
            Assert.True(admin.Password.Verify("First-Run-Password-1", sp.GetRequiredService<IPasswordHasher>()));

            var roles = await db.Roles.ToListAsync();
            Assert.Equal(new[] { "admin", "user" }, roles.Select(r => r.Name.Value).OrderBy(n => n));
            var adminRole = roles.Single(r => r.Name.Value == "admin");
            Assert.Equal(adminRole.Id, Assert.Single(admin.RoleIds));
            Assert.Equal(7, await db.Permissions.CountAsync());
            Assert.Equal(7, adminRole.PermissionIds.Count);

            var departments = await db.Departments.ToListAsync();
            Assert.Equal(19, departments.Count);
            var engineering = departments.Single(d => d.Name == "Engineering");
            Assert.Equal(3, departments.Count(d => d.ParentId == engineering.Id));
            return 0;
        });
    }
}
