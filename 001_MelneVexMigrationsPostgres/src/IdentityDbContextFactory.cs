/*
 * Builds an IdentityDbContext the way MelneVexDbContextFactory does, ignoring args and using the
 * same database.
 */
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace MelneVex.Migrations.Postgres;

public class IdentityDbContextFactory : IDesignTimeDbContextFactory<IdentityDbContext>
{
    public IdentityDbContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<IdentityDbContext>();
        // With two contexts sharing this migrations assembly, EF Core tools need --context to pick
        // which one to migrate.
        builder.UseNpgsql(
            "Host=localhost;Database=melnevex;Username=melnevex;Password=melnevex",
            npgsqlOptions => npgsqlOptions.MigrationsAssembly("MelneVex.Migrations.Postgres"));

        return new IdentityDbContext(builder.Options);
    }
}
