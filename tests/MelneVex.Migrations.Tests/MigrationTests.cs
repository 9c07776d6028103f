/*
 * The migrations of both assemblies on a fresh database of each provider: the platform and the
 * identity context are registered as the program registers them (provider picked from the
 * connection string, migrations assembly named by provider), migrated in the program's order, and
 * then nothing is pending and a row of each context is written and read back. PostgreSQL runs on
 * the server that MELNEVEX_TEST_PG names (skipped when unset), in a database made for the run.
 */
using MelneVex.Identity.Domain.Permissions;
using MelneVex.Identity.Infrastructure;
using MelneVex.Identity.Infrastructure.Persistence;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace MelneVex.Migrations.Tests;

public class MigrationTests
{
    [Fact]
    public async Task Fresh_sqlite_file_gets_both_schemas_from_the_sqlite_assembly()
    {
        var dir = Directory.CreateTempSubdirectory("melnevex-migrations-");
        try
        {
            await MigrateAndRoundTripAsync($"Data Source={Path.Combine(dir.FullName, "db", "melnevex.db")}");
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            dir.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task Fresh_postgres_database_gets_both_schemas_from_the_postgres_assembly()
    {
        var server = Environment.GetEnvironmentVariable("MELNEVEX_TEST_PG");
        if (string.IsNullOrEmpty(server))
            return;

        var name = "melnevex_migrations_" + Guid.NewGuid().ToString("N");
        await ExecuteAsync(server, $"CREATE DATABASE \"{name}\"");
        try
        {
            await MigrateAndRoundTripAsync(new NpgsqlConnectionStringBuilder(server) { Database = name }.ToString());
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await ExecuteAsync(server, $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
        }
    }

    private static async Task MigrateAndRoundTripAsync(string connectionString)
    {
        var services = new ServiceCollection();
        AddPlatformDbContext(services, connectionString);
        services.AddInfrastructure(connectionString, new ConfigurationBuilder().Build());
        await using var provider = services.BuildServiceProvider();

        await using (var scope = provider.CreateAsyncScope())
        {
            var platformDb = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
            var identityDb = scope.ServiceProvider.GetRequiredService<IdentityDbContext>();

            await platformDb.Database.MigrateAsync();
            await identityDb.Database.MigrateAsync();

            foreach (DbContext db in new DbContext[] { platformDb, identityDb })
            {
                Assert.NotEmpty(await db.Database.GetAppliedMigrationsAsync());
                Assert.Empty(await db.Database.GetPendingMigrationsAsync());
                Assert.False(db.Database.HasPendingModelChanges());
            }

            platformDb.AppCredentialStates.Add(new AppCredentialState
            {
                AppSlug = "wiki", Service = "sso", LastVerifiedUtc = DateTime.UtcNow, LastVerificationSource = "poll",
                LastFailureClassification = "none", SseConnectionState = "idle", ResourceName = "wiki-client",
                CanonicalFile = "/secrets/wiki.json", ServerResourceExists = true,
            });
            await platformDb.SaveChangesAsync();
            identityDb.Permissions.Add(Permission.CreateSystemPermission(PermissionCode.Of("wiki.read"), "Read wiki"));
            await identityDb.SaveChangesAsync();
        }

        await using (var scope = provider.CreateAsyncScope())
        {
            var state = await scope.ServiceProvider.GetRequiredService<MelneVexDbContext>().AppCredentialStates.SingleAsync();
            Assert.Equal(("wiki", "sso", "wiki-client", true), (state.AppSlug, state.Service, state.ResourceName, state.ServerResourceExists));
            var permission = await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Permissions.SingleAsync();
            Assert.Equal(("wiki.read", "Read wiki", true), (permission.Code.Value, permission.Name, permission.IsSystem));
        }
    }

    /// <summary>The platform context as Program.cs registers it.</summary>
    private static void AddPlatformDbContext(IServiceCollection services, string connectionString) =>
        services.AddDbContext<MelneVexDbContext>(options =>
        {
            if (connectionString.StartsWith("Host=", StringComparison.OrdinalIgnoreCase)
                || connectionString.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase)
                || connectionString.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase))
            {
                var dataSourceBuilder = new NpgsqlDataSourceBuilder(connectionString);
                dataSourceBuilder.EnableDynamicJson();
                options.UseNpgsql(dataSourceBuilder.Build(), npgsqlOptions => npgsqlOptions.MigrationsAssembly("MelneVex.Migrations.Postgres"));
                return;
            }

            var sqliteBuilder = new SqliteConnectionStringBuilder(connectionString);
            var dbDir = Path.GetDirectoryName(sqliteBuilder.DataSource);
            if (!string.IsNullOrEmpty(dbDir))
                Directory.CreateDirectory(dbDir);
            sqliteBuilder.Cache = SqliteCacheMode.Shared;
            sqliteBuilder.DefaultTimeout = 30;
            options.UseSqlite(sqliteBuilder.ToString(), sqliteOptions => sqliteOptions.MigrationsAssembly("MelneVex.Migrations.Sqlite"));
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

    private static async Task ExecuteAsync(string server, string sql)
    {
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(server) { Database = "postgres", Pooling = false }.ToString());
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
