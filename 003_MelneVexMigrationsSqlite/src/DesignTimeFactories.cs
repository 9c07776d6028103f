/*
 * Two design-time factories build the platform and identity contexts with the same SQLite options,
 * and each points migrations at this assembly so the tooling can find and add them here.
 */
using MelneVex.Identity.Infrastructure.Persistence;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace MelneVex.Migrations.Sqlite;

/// <summary>
/// Design-time factory. Used by `dotnet-ef` for any command that takes
/// a context but doesn't have a hosted provider available (e.g. when
/// the migrations project is selected as the default startup project).
/// </summary>
public class MelneVexDbContextFactory : IDesignTimeDbContextFactory<MelneVexDbContext>
{
    public MelneVexDbContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<MelneVexDbContext>();
        // With the :memory: source no database file is created, since scaffolding reads the model
        // rather than a live database. MigrationsAssembly makes EF Core put migrations in this
        // assembly instead of the context's own.
        builder.UseSqlite(
            "Data Source=:memory:",
            sqliteOptions => sqliteOptions.MigrationsAssembly(typeof(MelneVexDbContextFactory).Assembly.GetName().Name));
        return new MelneVexDbContext(builder.Options);
    }
}

/// <summary>Same as <see cref="MelneVexDbContextFactory"/> for the identity context.</summary>
public class IdentityDbContextFactory : IDesignTimeDbContextFactory<IdentityDbContext>
{
    public IdentityDbContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<IdentityDbContext>();
        // This mirrors the platform factory, so both contexts' migrations land in one assembly.
        builder.UseSqlite(
            "Data Source=:memory:",
            sqliteOptions => sqliteOptions.MigrationsAssembly(typeof(IdentityDbContextFactory).Assembly.GetName().Name));
        return new IdentityDbContext(builder.Options);
    }
}
