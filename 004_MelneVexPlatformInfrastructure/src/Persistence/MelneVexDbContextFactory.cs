/*
 * Builds the EF Core context that migration tooling uses when no application host is running,
 * choosing the provider from the first command-line argument or falling back to a SQLite file in
 * the user profile. Connection strings that begin with a PostgreSQL prefix get an Npgsql data
 * source; anything else is treated as SQLite, and that database file's folder is created first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql;
using Microsoft.Data.Sqlite;

namespace MelneVex.Platform.Infrastructure.Persistence;

/// <summary>
/// Design-time factory for EF Core migrations.
/// Uses SQLite by default, PostgreSQL if the connection string starts with "Host=", "postgres://" or "postgresql://"
/// </summary>
public class MelneVexDbContextFactory : IDesignTimeDbContextFactory<MelneVexDbContext>
{
    public MelneVexDbContext CreateDbContext(string[] args)
    {
        // Only args[0] is read; any further arguments are ignored.
        var connectionString = args.Length > 0 
            ? args[0] 
            : $"Data Source={Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "melnevex-design.db")}";

        var optionsBuilder = new DbContextOptionsBuilder<MelneVexDbContext>();

        // Detect database provider based on connection string
        if (connectionString.StartsWith("Host=", StringComparison.OrdinalIgnoreCase) ||
            connectionString.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase) ||
            connectionString.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase))
        {
            var dataSourceBuilder = new NpgsqlDataSourceBuilder(connectionString);
            dataSourceBuilder.EnableDynamicJson();
            // The built data source is handed to the options instead of the raw string, so the
            // dynamic JSON setting applies to every connection it opens.
            var dataSource = dataSourceBuilder.Build();

            optionsBuilder.UseNpgsql(dataSource);
        }
        else
        {
            var builder = new SqliteConnectionStringBuilder(connectionString);
            // Empty and in-memory data sources have no file on disk, so no folder is made for
            // them. Example: "Data Source=data/app.db" creates "data" if it is missing.
            if (!string.IsNullOrEmpty(builder.DataSource) && builder.DataSource != ":memory:")
            {
                var directory = Path.GetDirectoryName(builder.DataSource);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }

            optionsBuilder.UseSqlite(connectionString);
        }

        return new MelneVexDbContext(optionsBuilder.Options);
    }
}
