/*
 * Builds the platform services as the program joins them: MelneVexDbContext on a SQLite file in a
 * temporary folder (or on a fresh PostgreSQL database), the executor and file handler as
 * singletons and the scoped services over them. The schema is created from the context's model.
 */
using MelneVex.Platform.Application.Services;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Infrastructure.FileSystem;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Infrastructure.System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace MelneVex.Platform.Infrastructure.Tests;

public sealed class PlatformTestHost : IAsyncDisposable
{
    private readonly string _folder;
    private readonly ServiceProvider _provider;
    private readonly (string Admin, string Name)? _pgDatabase;

    private PlatformTestHost(string folder, ServiceProvider provider, (string Admin, string Name)? pgDatabase)
    {
        _folder = folder;
        _provider = provider;
        _pgDatabase = pgDatabase;
    }

    public IServiceProvider Services => _provider;

    public static Task<PlatformTestHost> CreateSqliteAsync(IDictionary<string, string?>? settings = null)
    {
        var folder = NewFolder();
        return CreateAsync(folder, o => o.UseSqlite($"Data Source={Path.Combine(folder, "platform.db")}"), null, settings);
    }

    /// <summary>A fresh database on the server that <paramref name="adminConnection"/> names.</summary>
    public static async Task<PlatformTestHost> CreatePostgresAsync(string adminConnection)
    {
        var database = "mvx_platform_test_" + Guid.NewGuid().ToString("N")[..12];
        var connection = new NpgsqlConnectionStringBuilder(adminConnection) { Database = database }.ToString();
        var dataSource = new NpgsqlDataSourceBuilder(connection).EnableDynamicJson().Build();
        var admin = new NpgsqlConnectionStringBuilder(adminConnection) { Database = "postgres" }.ToString();
        return await CreateAsync(NewFolder(), o => o.UseNpgsql(dataSource), (admin, database), null);
    }

    private static async Task<PlatformTestHost> CreateAsync(string folder, Action<DbContextOptionsBuilder> useDb,
        (string Admin, string Name)? pgDatabase, IDictionary<string, string?>? settings)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new Dictionary<string, string?>()).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();
        services.AddDbContext<MelneVexDbContext>(useDb, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        services.AddSingleton<ISystemExecutor, SystemExecutor>();
        services.AddSingleton<IFileHandler, FileHandler>();
        services.AddScoped<INetworkService, NetworkService>();
        services.AddScoped<IHealthService, HealthService>();
        services.AddScoped<IAuditLogService, AuditLogService>();
        services.AddScoped<IComplianceReportService, ComplianceReportService>();

        var provider = services.BuildServiceProvider();
        using (var scope = provider.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<MelneVexDbContext>().Database.EnsureCreatedAsync();
        }
        return new PlatformTestHost(folder, provider, pgDatabase);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mvx-platform-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public async ValueTask DisposeAsync()
    {
        await _provider.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        if (_pgDatabase is { } pg)
        {
            // The name is generated above (hex only); DDL takes no parameters for identifiers.
            await using var admin = new NpgsqlConnection(pg.Admin);
            await admin.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{pg.Name}\" WITH (FORCE)", admin);
            await drop.ExecuteNonQueryAsync();
        }
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
