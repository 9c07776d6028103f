/*
 * Builds the identity services as the program joins them (AddApplication and AddInfrastructure)
 * over a fresh SQLite database file in a temporary folder, or over a fresh PostgreSQL database on
 * the server that MELNEVEX_TEST_PG names, with the schema created from the IdentityDbContext
 * model. Each test gets its own host and database; a PostgreSQL database is dropped afterwards.
 */
using MediatR;
using MelneVex.Identity.Application;
using MelneVex.Identity.Infrastructure;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Identity.Infrastructure.Tests;

public sealed class IdentityTestHost : IAsyncDisposable
{
    private readonly string _folder;
    private readonly ServiceProvider _provider;
    private readonly bool _postgres;

    private IdentityTestHost(string folder, ServiceProvider provider, bool postgres)
    {
        _folder = folder;
        _provider = provider;
        _postgres = postgres;
    }

    /// <summary>The PostgreSQL server's connection string, or null when the tests have none.</summary>
    public static string? PostgresServer => Environment.GetEnvironmentVariable("MELNEVEX_TEST_PG") is { Length: > 0 } pg ? pg : null;

    public IServiceProvider Services => _provider;

    public static async Task<IdentityTestHost> CreateAsync(IDictionary<string, string?>? settings = null, bool postgres = false)
    {
        var folder = Path.Combine(Path.GetTempPath(), "mvx-identity-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);

        var values = new Dictionary<string, string?>
        {
            ["MelneVex:DataPath"] = folder,
            ["OpenIddict:Authority"] = "https://localhost",
            ["License:FilePath"] = Path.Combine(folder, "license.key"),
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>())
            values[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();
        services.AddHttpContextAccessor();
        services.AddAuthorizationCore();
        services.AddApplication();
        var connectionString = postgres
            ? $"{PostgresServer};Database=mvx_identity_{Guid.NewGuid():N}"
            : $"Data Source={Path.Combine(folder, "identity.db")}";
        services.AddInfrastructure(connectionString, configuration);

        var provider = services.BuildServiceProvider();
        using (var scope = provider.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Database.EnsureCreatedAsync();
        }

        return new IdentityTestHost(folder, provider, postgres);
    }

    /// <summary>Sends one request through MediatR in its own scope, as a page or endpoint would.</summary>
    public async Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request)
    {
        using var scope = _provider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    /// <summary>Runs work against one scope's services.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = _provider.CreateScope();
        return await work(scope.ServiceProvider);
    }

    public async ValueTask DisposeAsync()
    {
        if (_postgres)
        {
            using var scope = _provider.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Database.EnsureDeletedAsync();
        }
        await _provider.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, recursive: true); } catch { }
    }
}
