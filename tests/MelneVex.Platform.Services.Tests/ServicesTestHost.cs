/*
 * Builds the part-009 services the way the program registers them (AddMelneVexAgentServices):
 * singletons for SystemConfigService, LanDomainProvider, LocalCaService, DnsResponderService,
 * DnsService, InstallJobService, the secrets vault and the Postgres, Redis and restic services,
 * over MelneVexDbContext on a SQLite file. Every path setting points into a fresh temporary folder.
 */
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Models;
using MelneVex.Platform.Services.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Services.Tests;

/// <summary>
/// Each instance owns one ServiceProvider whose singletons live until Dispose. Tests resolve
/// services through Get, and a folder handed to a second Create reopens the first host's stored
/// state.
/// </summary>
public sealed class ServicesTestHost : IDisposable
{
    private readonly ServiceProvider _provider;

    /// <summary>
    /// True only when Create made the folder itself. Dispose then deletes it; a folder from the
    /// caller is kept so a later host can reopen it.
    /// </summary>
    private readonly bool _ownsFolder;

    private ServicesTestHost(string folder, ServiceProvider provider, bool ownsFolder)
    {
        Folder = folder;
        _provider = provider;
        _ownsFolder = ownsFolder;
    }

    public string Folder { get; }
    public IServiceProvider Services => _provider;
    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    /// <summary>
    /// Settings from extra are written after the defaults, so they win. Passing "Dns:Enabled" as
    /// "true" replaces the default "false", and a null extra keeps the defaults alone.
    /// </summary>
    public static ServicesTestHost Create(IDictionary<string, string?>? extra = null, string? folder = null)
    {
        var ownsFolder = folder is null;
        // The "N" format gives 32 hex digits with no dashes, so each host gets its own folder
        // name.
        folder ??= Path.Combine(Path.GetTempPath(), "mvx-services-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var settings = new Dictionary<string, string?>
        {
            ["MelneVex:DataPath"] = folder,
            ["LocalCa:DataDir"] = Path.Combine(folder, "certs"),
            ["Postgres:BackupPath"] = Path.Combine(folder, "pg-backups"),
            ["Dns:Enabled"] = "false",
        };
        foreach (var (k, v) in extra ?? new Dictionary<string, string?>()) settings[k] = v;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();
        // The context and its options are scoped, so code outside a request has to open a scope to
        // reach the database.
        services.AddDbContext<MelneVexDbContext>(
            o => o.UseSqlite($"Data Source={Path.Combine(folder, "platform.db")}"),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        services.Configure<DnsConfig>(configuration.GetSection("Dns"));
        services.AddSingleton<SystemConfigService>();
        services.AddSingleton<ILanDomainProvider, LanDomainProvider>();
        services.AddSingleton<LocalCaService>();
        services.AddSingleton<DnsResponderService>();
        services.AddSingleton<DnsService>();
        services.AddSingleton<InstallJobService>();
        services.AddSingleton<ISecretsVaultService, SecretsVaultService>();
        services.AddSingleton<IPostgresService, PostgresService>();
        services.AddSingleton<IRedisService, RedisService>();
        services.AddSingleton<IResticService, ResticService>();

        // The check runs before anything can create the file. A reopened folder keeps its data,
        // and schema creation runs only for a new database.
        var dbExists = File.Exists(Path.Combine(folder, "platform.db"));
        var provider = services.BuildServiceProvider();
        if (!dbExists)
        {
            // The scope disposes the context as soon as the schema exists, rather than leaving it
            // alive in the root provider.
            using var scope = provider.CreateScope();
            scope.ServiceProvider.GetRequiredService<MelneVexDbContext>().Database.EnsureCreated();
        }
        return new ServicesTestHost(folder, provider, ownsFolder);
    }

    public void Dispose()
    {
        _provider.Dispose();
        // Pooled connections would otherwise keep a deleted database file alive for the next host.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (!_ownsFolder) return;
        // Failures to delete are swallowed, so a file still held open cannot fail a test that has
        // already passed.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
