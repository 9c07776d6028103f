/*
 * Starts the admin console in-process (WebApplicationFactory over Program) with a data folder of
 * its own under /tmp: data path, certificate folder and SQLite file, or a PostgreSQL connection
 * string that cannot connect for the degraded-mode case. Program reads its data path from the
 * environment before the host builder exists, so the settings go into environment variables, and
 * the tests run one after another (see AssemblyInfo.cs).
 */
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Hosting;

namespace BradeTro.Web.Tests;

public class ConsoleFactory : WebApplicationFactory<Program>
{
    /// <summary>The platform host the console answers on before setup names a domain.</summary>
    public const string AdminHost = "admin.mylan.test";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "bradetro-tests-" + Guid.NewGuid().ToString("N"));
    public string DataPath => Path.Combine(Root, "data");

    protected virtual string ConnectionString => $"Data Source={Path.Combine(Root, "controlplane.db")}";

    protected override IHost CreateHost(IHostBuilder builder)
    {
        Directory.CreateDirectory(DataPath);
        Environment.SetEnvironmentVariable("MelneVex__DataPath", DataPath);
        Environment.SetEnvironmentVariable("LocalCa__DataDir", Path.Combine(Root, "certs"));
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", ConnectionString);
        return base.CreateHost(builder);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
    }

    /// <summary>A client for the admin host that does not follow redirects.</summary>
    public HttpClient CreateAdminClient() => CreateClient(new WebApplicationFactoryClientOptions
    {
        BaseAddress = new Uri("http://" + AdminHost),
        AllowAutoRedirect = false,
        HandleCookies = true,
    });

    /// <summary>The first-run admin's name and password as FirstRunService stored them.</summary>
    public (string Username, string Password) LocalAdmin()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataPath, "local-admin.json")));
        string Get(string name) => doc.RootElement.EnumerateObject()
            .First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value.GetString()!;
        return (Get("Username"), Get("PlainPassword"));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}

/// <summary>The console with its control-plane database unreachable.</summary>
public sealed class DegradedConsoleFactory : ConsoleFactory
{
    protected override string ConnectionString =>
        "Host=127.0.0.1;Port=1;Database=melnevex;Username=melnevex;Password=x;Timeout=2";
}
