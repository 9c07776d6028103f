/*
 * Starts the admin console in-process with a data folder of its own under /tmp (SQLite control
 * plane, certificates, config files), signs in the first-run admin through /auth/local-login, and
 * fetches pages as the browser's first request does: the server prerenders each page, running its
 * initialisation against the real services and database, so an exception there fails the request.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BradeTro.Web.Pages.Tests;

public sealed class PagesFactory : WebApplicationFactory<Program>
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "bradetro-pages-" + Guid.NewGuid().ToString("N"));
    private string DataPath => Path.Combine(Root, "data");

    protected override IHost CreateHost(IHostBuilder builder)
    {
        Directory.CreateDirectory(DataPath);
        var settings = new Dictionary<string, string>
        {
            ["MelneVex__DataPath"] = DataPath,
            ["MelneVex__DataDir"] = Path.Combine(DataPath, "config"),
            ["MelneVex__LicenseFilePath"] = Path.Combine(DataPath, "config", "license.key"),
            ["LocalCa__DataDir"] = Path.Combine(Root, "certs"),
            ["ConnectionStrings__DefaultConnection"] = $"Data Source={Path.Combine(Root, "controlplane.db")}",
            ["InternalServices__Token"] = "pages-test-token",
            ["App__BasePath"] = Path.Combine(Root, "app"),
            ["Postgres__BackupPath"] = Path.Combine(Root, "backups", "postgres"),
            ["Backup__Path"] = Path.Combine(Root, "backups", "restic"),
            ["AdaptiveSecurity__ConfigFilePath"] = Path.Combine(DataPath, "config", "adaptive-security.json"),
            ["AppStore__PublicCatalogPath"] = Path.Combine(Root, "app-store", "public.json"),
            ["Redis__DefaultPort"] = "1",
            ["System__ServerIp"] = "127.0.0.1",
        };
        // Program reads some of these before the host builder exists, so they go in as environment
        // variables.
        foreach (var (key, value) in settings)
            Environment.SetEnvironmentVariable(key, value);
        return base.CreateHost(builder);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        // With no Redis on port 1 the requirepass reconciler would hold the start for its retries.
        builder.ConfigureTestServices(services =>
        {
            foreach (var hosted in services.Where(d => d.ServiceType == typeof(IHostedService)
                         && d.ImplementationType?.Name == "RedisRequirepassReconciler").ToList())
                services.Remove(hosted);
        });
    }

    public HttpClient Client(string host) => CreateClient(new WebApplicationFactoryClientOptions
    {
        BaseAddress = new Uri("https://" + host),
        AllowAutoRedirect = false,
        HandleCookies = true,
    });

    /// <summary>A client on the admin host signed in as the first-run admin.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        var client = Client("admin.mylan.test");
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataPath, "local-admin.json")));
        string Field(string name) => doc.RootElement.EnumerateObject()
            .First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value.GetString()!;
        var response = await client.PostAsync("/auth/local-login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["localUsername"] = Field("Username"),
            ["localPassword"] = Field("PlainPassword"),
            ["returnUrl"] = "/",
        }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
