/*
 * Builds an MelneVexDbContext on PostgreSQL for EF Core design-time tools; args are ignored, so
 * options are fixed.
 */
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace MelneVex.Migrations.Postgres;

public class MelneVexDbContextFactory : IDesignTimeDbContextFactory<MelneVexDbContext>
{
    public MelneVexDbContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<MelneVexDbContext>();
        // MigrationsAssembly makes EF Core create and find migrations in this project, not in the
        // context's own assembly.
        builder.UseNpgsql(
            "Host=localhost;Database=melnevex;Username=melnevex;Password=melnevex",
            npgsqlOptions => npgsqlOptions.MigrationsAssembly("MelneVex.Migrations.Postgres"));

        return new MelneVexDbContext(builder.Options);
    }
}
