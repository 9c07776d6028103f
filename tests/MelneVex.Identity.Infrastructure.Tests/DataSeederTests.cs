/*
 * DataSeeder on an empty database: the admin user, both system roles, the default permissions
 * granted to the admin role and the default department tree, a second run that adds nothing, and
 * a run after the admin was deleted that recreates it beside the kept roles.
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
            // SeedAsync returns true when it creates the admin user. The role and department
            // seeding that follow return nothing that is checked.
            var first = await DataSeeder.SeedAsync(db, "First-Run-Password-1");
            await DataSeeder.EnsureSystemRolesAsync(db);
            await DataSeeder.SeedDefaultOrgAsync(db);
            return first;
        });
        Assert.True(created);

        await host.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            // On a second run in a new scope SeedAsync returns false. The repeated role and
            // department calls must not add rows either, because the counts below would then be
            // higher.
            Assert.False(await DataSeeder.SeedAsync(db, "First-Run-Password-1"));
            await DataSeeder.EnsureSystemRolesAsync(db);
            await DataSeeder.SeedDefaultOrgAsync(db);

            // SingleAsync throws unless exactly one user exists, which proves the admin was not
            // created twice.
            var admin = await db.Users.SingleAsync();
            Assert.Equal(DataSeeder.DefaultAdminUsername, admin.Username.Value);
            // The stored password hash must verify against the first-run password through the
            // registered IPasswordHasher.
            Assert.True(admin.Password.Verify("First-Run-Password-1", sp.GetRequiredService<IPasswordHasher>()));

            var roles = await db.Roles.ToListAsync();
            // Sorted by name, the role set is exactly "admin" and "user".
            Assert.Equal(new[] { "admin", "user" }, roles.Select(r => r.Name.Value).OrderBy(n => n));
            var adminRole = roles.Single(r => r.Name.Value == "admin");
            // The admin user holds exactly one role, and it is the admin role.
            Assert.Equal(adminRole.Id, Assert.Single(admin.RoleIds));
            // Seven permissions exist, and the admin role is granted all seven.
            Assert.Equal(7, await db.Permissions.CountAsync());
            Assert.Equal(7, adminRole.PermissionIds.Count);

            var departments = await db.Departments.ToListAsync();
            // The default tree has nineteen departments, three of them directly under Engineering.
            Assert.Equal(19, departments.Count);
            var engineering = departments.Single(d => d.Name == "Engineering");
            Assert.Equal(3, departments.Count(d => d.ParentId == engineering.Id));
            return 0;
        });
    }

    [Fact]
    public async Task Seeding_after_the_admin_was_deleted_recreates_it_with_the_admin_role()
    {
        await using var host = await IdentityTestHost.CreateAsync();
        await host.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            // Here SeedAsync is called without a password argument.
            await DataSeeder.SeedAsync(db);
            // Only the admin user is deleted; the seeded roles and permissions stay.
            db.Users.Remove(await db.Users.SingleAsync());
            return await db.SaveChangesAsync();
        });

        // With no admin left, SeedAsync creates one again and returns true.
        Assert.True(await host.InScopeAsync(sp => DataSeeder.SeedAsync(sp.GetRequiredService<IdentityDbContext>())));
        await host.InScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IdentityDbContext>();
            var adminRole = (await db.Roles.ToListAsync()).Single(r => r.Name.Value == "admin");
            // The recreated admin is linked to the admin role that was kept, whose id the first
            // run created.
            Assert.Equal(adminRole.Id, Assert.Single((await db.Users.SingleAsync()).RoleIds));
            return 0;
        });
    }
}
