/*
 * Starts the admin console in-process (WebApplicationFactory over Program) with a data folder of
 * its own under /tmp: data path, certificate folder and SQLite file, or a PostgreSQL connection
 * string that cannot connect for the degraded-mode case. Program reads its data path from the
 * environment before the host builder exists, so the settings go into environment variables, and
 * the tests run one after another (see AssemblyInfo.cs).
 */
using System.Text.Json;
using Bunit;
using BradeTro.Web.Services;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MudBlazor.Services;

namespace BradeTro.Web.Tests;

public class ConsoleFactory : WebApplicationFactory<Program>
{
    /// <summary>The platform host the console answers on before setup names a domain.</summary>
    public const string AdminHost = "admin.mylan.test";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "bradetro-tests-" + Guid.NewGuid().ToString("N"));
    public string DataPath => Path.Combine(Root, "data");

    /// <summary>The shared secret of the internal API-key introspection endpoint.</summary>
    public const string InternalToken = "test-internal-token";

    /// <summary>
    /// A bUnit context that renders console pages over the started console's services (one scope,
    /// as on a circuit), with MudBlazor and the snackbar through which a page's error handler tells
    /// the user.
    /// </summary>
    public static BunitContext PageContext(IServiceProvider services)
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddMudServices();
        context.Services.AddScoped<IUserNotifier, MudSnackbarUserNotifier>();
        context.Services.AddScoped<UserErrorHandler>();
        context.Services.AddFallbackServiceProvider(services);
        return context;
    }

    /// <summary>Renders <typeparamref name="T"/> beside a dialog provider, as the console's layout
    /// holds one, so the page's dialogs show in the returned host's markup.</summary>
    public static IRenderedComponent<Bunit.Rendering.ContainerFragment> RenderWithDialogs<T>(BunitContext context) where T : Microsoft.AspNetCore.Components.IComponent =>
        context.Render(builder =>
        {
            builder.OpenComponent<MudBlazor.MudDialogProvider>(0);
            builder.CloseComponent();
            builder.OpenComponent<T>(1);
            builder.CloseComponent();
        });

    /// <summary>Opens the select number <paramref name="index"/> under <paramref name="scope"/> and
    /// clicks the option whose text holds <paramref name="text"/>.</summary>
    public static void Pick<T>(IRenderedComponent<T> host, string scope, int index, string text) where T : Microsoft.AspNetCore.Components.IComponent
    {
        host.FindAll(scope + " .mud-select .mud-input-control")[index].MouseDown();
        host.WaitForAssertion(() => host.FindAll(".mud-popover-open .mud-list-item").First(i => i.TextContent.Contains(text)).Click());
    }

    protected virtual string ConnectionString => $"Data Source={Path.Combine(Root, "controlplane.db")}";

    /// <summary>Starts the console with first-run setup complete (the data folder's marker file).</summary>
    public bool SetupComplete { get; init; }

    protected override IHost CreateHost(IHostBuilder builder)
    {
        Directory.CreateDirectory(DataPath);
        if (SetupComplete) File.WriteAllText(Path.Combine(DataPath, ".setup-complete"), "");
        Environment.SetEnvironmentVariable("MelneVex__DataPath", DataPath);
        Environment.SetEnvironmentVariable("LocalCa__DataDir", Path.Combine(Root, "certs"));
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", ConnectionString);
        Environment.SetEnvironmentVariable("InternalServices__Token", InternalToken);
        // Everything else the start writes stays under Root too, and the Redis reconciler finds no
        // server (port 1) instead of setting a password on the machine's Redis.
        Environment.SetEnvironmentVariable("MelneVex__DataDir", Path.Combine(DataPath, "config"));
        Environment.SetEnvironmentVariable("MelneVex__LicenseFilePath", Path.Combine(DataPath, "config", "license.key"));
        Environment.SetEnvironmentVariable("App__BasePath", Path.Combine(Root, "app"));
        Environment.SetEnvironmentVariable("Postgres__BackupPath", Path.Combine(Root, "backups", "postgres"));
        Environment.SetEnvironmentVariable("AdaptiveSecurity__ConfigFilePath", Path.Combine(DataPath, "config", "adaptive-security.json"));
        Environment.SetEnvironmentVariable("AppStore__PublicCatalogPath", Path.Combine(Root, "app-store", "public.json"));
        Environment.SetEnvironmentVariable("Redis__DefaultPort", "1");
        Environment.SetEnvironmentVariable("Backup__Path", Path.Combine(Root, "backups", "restic"));
        // Pages that place containers need the server's address; loopback stands in for it.
        Environment.SetEnvironmentVariable("System__ServerIp", "127.0.0.1");
        return base.CreateHost(builder);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        // The Redis requirepass reconciler talks to the machine's Redis, and with none on port 1 it
        // holds the start for a minute of retries; the console tests do not need it.
        builder.ConfigureTestServices(services =>
        {
            foreach (var hosted in services.Where(d => d.ServiceType == typeof(IHostedService)
                         && d.ImplementationType?.Name == "RedisRequirepassReconciler").ToList())
                services.Remove(hosted);
        });
    }

    /// <summary>A client for the admin host that does not follow redirects.</summary>
    public HttpClient CreateAdminClient() => CreateClient(new WebApplicationFactoryClientOptions
    {
        BaseAddress = new Uri("https://" + AdminHost),
        AllowAutoRedirect = false,
        HandleCookies = true,
    });

    /// <summary>The first-run admin's name and password as FirstRunService stored them.</summary>
    public (string Username, string Password) LocalAdmin()
    {
        _ = Services; // the start writes the file, so the host must be up first
        var credentials = JsonSerializer.Deserialize<BradeTro.Web.Services.Setup.LocalAdminCredentials>(
            File.ReadAllText(Path.Combine(DataPath, "local-admin.json")))!;
        return (credentials.Username, credentials.PlainPassword);
    }

    /// <summary>A client signed in through the given login endpoint and form.</summary>
    public async Task<HttpClient> SignedInClientAsync(string path, Dictionary<string, string> form)
    {
        var client = CreateAdminClient();
        var response = await client.PostAsync(path, new FormUrlEncodedContent(form));
        if (response.StatusCode != System.Net.HttpStatusCode.Redirect || response.Headers.Location?.ToString() != "/")
            throw new InvalidOperationException($"Sign-in at {path} failed: {(int)response.StatusCode} {response.Headers.Location}");
        return client;
    }

    /// <summary>A client on the admin host signed in as the first-run admin.</summary>
    public Task<HttpClient> AdminAsync()
    {
        var (username, password) = LocalAdmin();
        return SignedInClientAsync("/auth/local-login", new Dictionary<string, string>
        {
            ["localUsername"] = username,
            ["localPassword"] = password,
            ["returnUrl"] = "/",
        });
    }

    /// <summary>A zip package holding the given files, as an operator uploads one.</summary>
    public static byte[] Zip(params (string Name, string Content)[] files)
    {
        using var ms = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, content) in files)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                    w.Write(content);
        return ms.ToArray();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}

/// <summary>
/// The console on a fresh PostgreSQL database of the server named by MELNEVEX_TEST_PG; the
/// database is created before the start and dropped afterwards.
/// </summary>
public sealed class PostgresConsoleFactory : ConsoleFactory
{
    public static string? Server => Environment.GetEnvironmentVariable("MELNEVEX_TEST_PG");

    private readonly string _database = "bradetro_test_" + Guid.NewGuid().ToString("N")[..12];

    protected override string ConnectionString => Server + ";Database=" + _database;

    protected override IHost CreateHost(IHostBuilder builder)
    {
        using (var conn = new Npgsql.NpgsqlConnection(Server))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"CREATE DATABASE \"{_database}\"";
            cmd.ExecuteNonQuery();
        }
        return base.CreateHost(builder);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Server is null) return;
        Npgsql.NpgsqlConnection.ClearAllPools();
        using var conn = new Npgsql.NpgsqlConnection(Server);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>The console with its control-plane database unreachable.</summary>
public sealed class DegradedConsoleFactory : ConsoleFactory
{
    protected override string ConnectionString =>
        "Host=127.0.0.1;Port=1;Database=melnevex;Username=melnevex;Password=x;Timeout=2";
}
