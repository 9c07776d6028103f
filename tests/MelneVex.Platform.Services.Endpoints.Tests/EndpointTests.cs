/*
 * Each endpoint group of the agent API (the Map...Endpoints methods that MapMelneVexAgentEndpoints
 * joins) answering over an in-process test server: one request that succeeds and one error path
 * (a missing field or an unknown id). Requests are authenticated by a test scheme; services the
 * requested routes use are the program's real ones, over a temporary data folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Encodings.Web;
using MelneVex.Licensing;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Endpoints;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MelneVex.Platform.Services.Endpoints.Tests;

/// <summary>
/// xUnit creates one instance of this fixture for each test class that declares it, and all tests
/// in that class share its app, data folder and client. Any state one test stores, such as vault
/// entries or backup config, is visible to the others.
/// </summary>
public sealed class AgentApiFixture : IAsyncLifetime
{
    /// <summary>
    /// _data supplies the temporary root and a configuration built over it, and it is disposed only
    /// after the app in DisposeAsync.
    /// </summary>
    private readonly TempData _data = new();
    /// <summary>
    /// _app and Client are set only in InitializeAsync, so the null-forgiving defaults hold only
    /// until xUnit runs that method.
    /// </summary>
    private WebApplication _app = null!;
    public string DataRoot => _data.Root;
    public IServiceProvider Services => _app.Services;
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // The test server replaces the network listener, and requests go in-process through the
        // client returned by GetTestClient.
        builder.WebHost.UseTestServer();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The SSO authority set here is the value the system-config test reads back from
        // /api/system/config/sso.
        builder.Configuration.AddConfiguration(_data.Configuration(new Dictionary<string, string?>
        {
            ["SSO:Authority"] = "https://sso.home.test",
            ["Postgres:BackupPath"] = Path.Combine(_data.Root, "pg-backups"),
        }));
        var services = builder.Services;
        // "Test" is the only scheme and the default one, so every request passes through
        // AllowAllHandler.
        services.AddAuthentication("Test").AddScheme<AuthenticationSchemeOptions, AllowAllHandler>("Test", _ => { });
        // The AdminOnly policy requires the Admin role, which every request carries because of
        // AllowAllHandler.
        services.AddAuthorization(o => o.AddPolicy("AdminOnly", p => p.RequireRole("Admin")));

        // The program's services these routes use.
        services.AddSingleton(RecordingDocker.Create().Docker);
        // Licensing reads the merged configuration, including the license file path that _data's
        // configuration may supply.
        services.AddMelneVexLicensing(builder.Configuration);
        services.AddSingleton<LicenseService>();
        services.AddSingleton<SharedNetworkService>();
        services.AddSingleton<SystemConfigService>();
        services.AddSingleton<ILanDomainProvider, LanDomainProvider>();
        services.AddSingleton<SsoSecretStore>();
        services.AddSingleton<MelneVex.Platform.Services.AppStore.TemplateStructureValidator>();
        services.AddSingleton<AppPackageValidator>();
        // These are the program's real implementations. Their files live under the temporary data
        // root configured above.
        services.AddSingleton<IPostgresService, PostgresService>();
        services.AddSingleton<ISecretsVaultService, SecretsVaultService>();
        services.AddSingleton<ISecretsAuditService, SecretsAuditService>();
        services.AddSingleton<ISecretInjectionService, SecretInjectionService>();
        services.AddSingleton<IResticService, ResticService>();
        services.AddSingleton<BackupEngine>();
        // Route parameters of the mapped groups that no request here reaches.
        Unused<IInfrastructureStackService>(services);
        // The registrations below let the mapped route handlers see these parameter types as
        // services.
        Unused<IRedisService>(services);
        Unused<IAppProvisioningService>(services);
        Unused<SsoRegistrationService>(services);
        Unused<SsoAwareDeploymentService>(services);
        Unused<DatabaseSetupService>(services);

        // Authentication must come before authorization, so that the policy check sees the
        // principal that AllowAllHandler sets.
        _app = builder.Build();
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapLicenseEndpoints();
        _app.MapNetworkEndpoints();
        _app.MapInfrastructureEndpoints();
        _app.MapSsoRegistrationEndpoints();
        _app.MapSystemConfigEndpoints();
        _app.MapSetupEndpoints();
        _app.MapSecurityEndpoints();
        _app.MapBackupEndpoints();
        // The app is started before the test client is taken from it.
        await _app.StartAsync();
        Client = _app.GetTestClient();
    }

    /// <summary>
    /// The factory runs only when a handler resolves T. The registration still counts as a service
    /// for route parameter binding, and a request that does reach such a handler fails with the
    /// type's name.
    /// </summary>
    private static void Unused<T>(IServiceCollection services) where T : class =>
        services.AddSingleton<T>(_ => throw new InvalidOperationException($"{typeof(T).Name} is not used by these tests"));

    /// <summary>
    /// The app is disposed before the data folder, so files the services hold open are released
    /// before the folder is deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        _data.Dispose();
    }

    private sealed class AllowAllHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        /// <summary>
        /// Every request is authenticated as "admin" with role Admin, whatever headers it carries.
        /// </summary>
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "admin"), new Claim(ClaimTypes.Role, "Admin") }, "Test");
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), "Test")));
        }
    }
}

public class EndpointTests(AgentApiFixture api) : IClassFixture<AgentApiFixture>
{
    private HttpClient Client => api.Client;

    /// <summary>
    /// A GET on the infra license status route is expected to answer 400 here, while the API state
    /// route answers 200.
    /// </summary>
    [Fact]
    public async Task License_ReportsState_AndRefusesMissingOrInvalidKeys()
    {
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("/api/license/state")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync("/infra/license/status")).StatusCode);
        // A key that cannot be parsed is refused with 400.
        var invalid = await Client.PostAsJsonAsync("/api/license/activate", new { licenseKey = "not-a-licence" });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
    }

    [Fact]
    public async Task Network_ReportsTheSharedNetwork()
    {
        var response = await Client.GetAsync("/api/network/shared/status");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task Infrastructure_ListsPostgresInstances_AndRejectsAProvisionWithoutBody()
    {
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("/api/infrastructure/postgres/status")).StatusCode);
        // An empty body sent as application/json is refused with 400, not passed on to the
        // provisioning service.
        var noBody = await Client.PostAsync("/api/infrastructure/provision", new StringContent("", null, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, noBody.StatusCode);
    }

    [Fact]
    public async Task SsoClients_ListAll_AndAnswer404ForAnUnknownApp()
    {
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("/api/sso/clients")).StatusCode);
        // An app id with no registered client answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/sso/clients/no-such-app")).StatusCode);
    }

    [Fact]
    public async Task SystemConfig_ReadsSsoSettings_AndValidatesPackages()
    {
        // The response is read as a dictionary of JsonElement values, whose ToString gives the raw
        // string for a JSON string.
        var sso = await Client.GetFromJsonAsync<Dictionary<string, object?>>("/api/system/config/sso");
        Assert.Equal("https://sso.home.test", sso!["authority"]?.ToString());

        // An invalid manifest still answers 200; the outcome is carried in the body's "valid"
        // field.
        var check = await Client.PostAsJsonAsync("/api/system/validate-package", new
        {
            manifest = new { appId = "Bad App", name = "", version = "x" },
            composeTemplate = "",
        });
        Assert.Equal(HttpStatusCode.OK, check.StatusCode);
        var result = await check.Content.ReadFromJsonAsync<Dictionary<string, object?>>();
        // JsonElement.ToString renders the JSON boolean false as "False".
        Assert.Equal("False", result!["valid"]?.ToString());
    }

    [Fact]
    public async Task Setup_DumpsTheSqliteControlPlane_AndRefusesAPromoteWithoutConnectionFields()
    {
        var db = Path.Combine(api.DataRoot, "controlplane.db");
        // The bytes are arbitrary; the dump route must return the file's content unchanged.
        await File.WriteAllBytesAsync(db, new byte[] { 1, 2, 3 });
        // This switches the backend to SQLite at the test file's path, so the dump route reads
        // that file.
        api.Services.GetRequiredService<SystemConfigService>().SetControlPlaneBackend(
            new ControlPlaneBackendInfo { BackendType = "sqlite", Source = "test", SqlitePath = db });
        var dump = await Client.GetAsync("/api/setup/dump-sqlite");
        Assert.Equal(HttpStatusCode.OK, dump.StatusCode);
        Assert.Equal(new byte[] { 1, 2, 3 }, await dump.Content.ReadAsByteArrayAsync());

        // Empty host, database and username fields make the promotion answer 400.
        var response = await Client.PostAsJsonAsync("/api/setup/promote", new { host = "", database = "", username = "" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task SecurityVault_StoresAndAuditsASecret_AndRejectsOneWithoutValue()
    {
        var stored = await Client.PostAsJsonAsync("/api/security/vault", new { appId = "notes", key = "API_TOKEN", value = "s3cret" });
        // The response body is passed as the assertion message, so a failure shows the server's
        // error text.
        Assert.True(stored.IsSuccessStatusCode, await stored.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("/api/security/vault/notes/API_TOKEN")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/security/vault/notes/NOPE")).StatusCode);

        // A secret with an empty value is refused with 400.
        var missing = await Client.PostAsJsonAsync("/api/security/vault", new { appId = "notes", key = "EMPTY", value = "" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        var audit = await Client.GetStringAsync("/api/security/audit?appId=notes");
        // The audit log for the app must mention the key stored above.
        Assert.Contains("API_TOKEN", audit);
    }
}

/// <summary>
/// This class gets its own AgentApiFixture instance, separate from the one EndpointTests uses.
/// </summary>
public class BackupEndpointTests(AgentApiFixture api) : IClassFixture<AgentApiFixture>
{
    /// <summary>
    /// HasRestic splits PATH on ':' and looks for a file named restic in each directory.
    /// </summary>
    private static bool HasRestic => (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(':').Any(d => File.Exists(Path.Combine(d, "restic")));

    [Fact]
    public async Task Backup_SetsUpALocalRepository_BacksUpAndRestoresAFile()
    {
        // Without restic the test returns early, so it passes without checking anything.
        if (!HasRestic) return;
        var client = api.Client;
        // The repository is a new temporary folder, so exactly one snapshot is expected after one
        // trigger. It is deleted in the finally block.
        var repo = Directory.CreateTempSubdirectory("melnevex-restic-").FullName;
        var source = Directory.CreateDirectory(Path.Combine(api.DataRoot, "to-back-up")).FullName;
        var file = Path.Combine(source, "notes.txt");
        await File.WriteAllTextAsync(file, "hello backup");
        try
        {
            Assert.True((await client.PostAsJsonAsync("/api/backup/setup", new { type = "local", path = repo })).IsSuccessStatusCode);
            Assert.True((await client.PutAsJsonAsync("/api/backup/config", new { customPaths = source })).IsSuccessStatusCode);

            var trigger = await client.PostAsync("/api/backup/trigger", null);
            Assert.True(trigger.IsSuccessStatusCode, await trigger.Content.ReadAsStringAsync());
            var status = await client.GetFromJsonAsync<Dictionary<string, object?>>("/api/backup/status");
            Assert.Equal("1", status!["snapshotCount"]?.ToString());

            var target = Path.Combine(api.DataRoot, "restored");
            var restore = await client.PostAsJsonAsync("/api/backup/restore",
                new { mode = "files", includePaths = new[] { file }, targetPath = target });
            Assert.True(restore.IsSuccessStatusCode, await restore.Content.ReadAsStringAsync());
            // The restore keeps each file's absolute path under the target. For example,
            // ".../restored" + "/tmp/.../to-back-up/notes.txt" is where the restored text is read
            // from.
            Assert.Equal("hello backup", await File.ReadAllTextAsync(target + file));
        }
        finally
        {
            Directory.Delete(repo, recursive: true);
        }
    }

    [Fact]
    public async Task Backup_ConfigLeavesSecretsOut_AndSavingWhatItReadKeepsThem()
    {
        Assert.True((await api.Client.PutAsJsonAsync("/api/backup/config",
            new { s3AccessKey = "ak", s3SecretKey = "sk", replicationS3SecretKey = "rsk", notificationSmtpPass = "pw" })).IsSuccessStatusCode);
        var read = await api.Client.GetFromJsonAsync<Dictionary<string, object?>>("/api/backup/config");
        Assert.Equal("ak", read!["s3AccessKey"]?.ToString());
        // The dictionary indexer throws for a missing key, so the response must include each
        // secret key with a null value.
        Assert.All(new[] { "s3SecretKey", "replicationS3SecretKey", "notificationSmtpPass" }, k => Assert.Null(read[k]));

        // Sending back the read config with null secrets must leave the stored secrets as they
        // were.
        Assert.True((await api.Client.PutAsJsonAsync("/api/backup/config", read)).IsSuccessStatusCode);
        var config = api.Services.GetRequiredService<SystemConfigService>();
        // The three stored configuration keys are read in the order listed and must equal the
        // secrets first sent: "sk", "rsk", "pw".
        Assert.Equal(new[] { "sk", "rsk", "pw" }, new[] { "Backup:S3SecretKey", "Backup:Replication:S3SecretKey", "Backup:Notifications:SmtpPass" }.Select(config.GetAsync));
    }

    [Fact]
    public async Task Backup_RefusesARestoreWithAnUnknownModeOrWithoutPaths()
    {
        // An unrecognised mode answers 400, and so does "files" with no include paths.
        var unknown = await api.Client.PostAsJsonAsync("/api/backup/restore", new { mode = "everything" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        var noPaths = await api.Client.PostAsJsonAsync("/api/backup/restore", new { mode = "files" });
        Assert.Equal(HttpStatusCode.BadRequest, noPaths.StatusCode);
    }
}
