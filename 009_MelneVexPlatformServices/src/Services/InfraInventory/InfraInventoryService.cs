using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Text.Json;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Container;
using Minio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services.InfraInventory;

/// <summary>
/// Inventory Inspector observed-state collector. Interrogates
/// each infrastructure service over its own client surface: postgres via
/// Npgsql, redis via StackExchange.Redis (ACL LIST), minio via the S3
/// SDK, nats via the JetStream monitoring HTTP API and the users conf it loads.
///
/// The expected side comes from app_credential_states (the durable record
/// of every resource the platform owns) plus the platform's own static
/// principal, stream and bucket sets.
///
/// Collection failures are per-service: a stopped container must not
/// fail the whole report, and the state board renders the error inline.
/// </summary>
public sealed class InfraInventoryService : IInfraInventoryService
{
    /// <summary>
    /// Sets both the report's row order and which collectors run. A name here without a matching
    /// switch case in CollectAsync falls to the "not collected" default.
    /// </summary>
    private static readonly string[] Services = ["postgres", "redis", "minio", "nats"];

    private readonly IConfiguration _config;
    private readonly IInfraRegistryService _registry;
    private readonly IDockerRuntimeService _docker;
    private readonly ICredentialHealthService _credentialHealth;
    private readonly MelneVexDbContext _db;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<InfraInventoryService> _logger;

    public InfraInventoryService(
        IConfiguration config,
        IInfraRegistryService registry,
        IDockerRuntimeService docker,
        ICredentialHealthService credentialHealth,
        MelneVexDbContext db,
        IHttpClientFactory httpFactory,
        ILogger<InfraInventoryService> logger)
    {
        _config = config;
        _registry = registry;
        _docker = docker;
        _credentialHealth = credentialHealth;
        _db = db;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public async Task<InfraInventoryReport> CollectAsync(CancellationToken ct = default)
    {
        // Looked up by the names in Services. A missing entry leaves definition null, and that
        // collector then returns "no infra definition registered" with no probes.
        var definitions = await _registry.GetAllDefinitionsAsync();
        // The authoritative expected side: every resource the platform's
        // own records say exists, independent of what is present right
        // now. Collection failure is non-fatal - the records are a
        // comparison input only.
        var sliceRecords = await LoadSliceRecordsSafeAsync(ct);

        var services = new List<InfraServiceInventory>();
        foreach (var service in Services)
        {
            // TryGetValue leaves definition null when the key is absent, and that null is passed
            // on to the collector.
            definitions.TryGetValue(service, out var definition);

            IReadOnlyList<InfraInventoryItem> expected;
            IReadOnlyList<InfraInventoryItem> actual;
            IReadOnlyList<InfraPathProbe> pathProbes;
            string? error;
            // The collectors run one after another, never in parallel. The total time is the sum
            // of each service's connect timeouts plus the probe timeouts.
            switch (service)
            {
                case "postgres":
                    (expected, actual, pathProbes, error) = await CollectPostgresAsync(definition, sliceRecords, ct);
                    break;
                case "redis":
                    (expected, actual, pathProbes, error) = await CollectRedisAsync(definition, sliceRecords, ct);
                    break;
                case "minio":
                    (expected, actual, pathProbes, error) = await CollectMinioAsync(definition, sliceRecords, ct);
                    break;
                case "nats":
                    (expected, actual, pathProbes, error) = await CollectNatsAsync(definition, sliceRecords, ct);
                    break;
                default:
                    (expected, actual, pathProbes, error) = (Empty(), Empty(), Array.Empty<InfraPathProbe>(), "not collected");
                    break;
            }

            // Both data paths, probed side by side for every service with
            // a definition - a per-service failure must not hide which
            // path actually works.
            if (definition is not null)
            {
                // The collectors themselves always return no probes. Both probes are added here,
                // host first and then container, after whatever the collector returned. They still
                // run when the collector failed, which shows whether the failure was reachability.
                pathProbes = [
                    .. pathProbes,
                    await ProbeHostPathAsync(definition, ct),
                    await ProbeContainerPathAsync(definition, ct),
                ];
            }

            services.Add(new InfraServiceInventory(service, expected, actual, pathProbes, error));
        }

        // The timestamp is taken after all services and slices are collected, so it marks the end
        // of the collection, not its start.
        return new InfraInventoryReport(DateTime.UtcNow, services, await CollectAppSlicesAsync(sliceRecords, ct));
    }

    /// <summary>
    /// Builds one health row per distinct AppSlug in the records, in the order the records were
    /// loaded, which is sorted by slug. An empty record list, including the case where loading
    /// failed, gives an empty list.
    /// </summary>
    private async Task<IReadOnlyList<AppSliceHealth>> CollectAppSlicesAsync(IReadOnlyList<AppCredentialState> sliceRecords, CancellationToken ct)
    {
        // The per-slice credential check, one row per app slug. Slug is the
        // operator-facing key for the expandable row.
        var slices = new List<AppSliceHealth>();
        // Records are per service, so a slug with postgres, redis and nats records appears three
        // times. Distinct keeps only its first occurrence, so CheckAllAsync runs once per app.
        var appSlugs = sliceRecords
            .Select(r => r.AppSlug)
            .Distinct();
        foreach (var slug in appSlugs)
        {
            try
            {
                // A throw for one slug is caught below and recorded with an empty health list and
                // the exception message. The loop then continues with the next slug.
                var credentialHealth = await _credentialHealth.CheckAllAsync(slug, ct);
                slices.Add(new AppSliceHealth(slug, credentialHealth, null));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[InfraInventory] slice health for {App} failed", slug);
                slices.Add(new AppSliceHealth(slug, Array.Empty<CredentialHealth>(), ex.Message));
            }
        }

        return slices;
    }

    // -- per-service observed state -------------------------------------

    private async Task<(IReadOnlyList<InfraInventoryItem> Expected, IReadOnlyList<InfraInventoryItem> Actual,
        IReadOnlyList<InfraPathProbe> PathProbes, string? Error)> CollectPostgresAsync(
        InfraDefinition? definition, IReadOnlyList<AppCredentialState> sliceRecords,
        CancellationToken ct)
    {
        if (definition is null)
        {
            return (Empty(), Empty(), Array.Empty<InfraPathProbe>(), "no infra definition registered");
        }

        try
        {
            // Without a configured user, the collector connects as "postgres". It always uses the
            // "postgres" database, because pg_database and pg_roles can be read from any database.
            var user = _config["Postgres:DefaultUser"] ?? "postgres";
            var password = PlatformSecrets.ResolvePostgresPassword(_config, _logger);
            // Timeout=5 limits the connection attempt to five seconds, so a service that is down
            // ends as this row's error rather than a long hang.
            var connString = $"Host=127.0.0.1;Port={definition.Port};Database=postgres"
                + $";Username={user};Password={password};Timeout=5";

            await using var connection = new Npgsql.NpgsqlConnection(connString);
            await connection.OpenAsync(ct);

            var actual = new List<InfraInventoryItem>();

            // Template databases (datistemplate) are excluded, so template0 and template1 never
            // appear as actual items.
            await using (var cmd = new Npgsql.NpgsqlCommand(
                "SELECT datname FROM pg_database WHERE NOT datistemplate", connection))
            await using (var reader = await cmd.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    actual.Add(new InfraInventoryItem(reader.GetString(0), "database"));
                }
            }

            // pg_roles returns every role, including built-in pg_* roles, which are removed
            // further down.
            await using (var cmd = new Npgsql.NpgsqlCommand("SELECT rolname FROM pg_roles", connection))
            await using (var reader = await cmd.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    actual.Add(new InfraInventoryItem(reader.GetString(0), "role"));
                }
            }

            // Expected:
            // - the postgres database and role, and the platform's own role
            // - a role per owned postgres resource record, plus its
            //   "<name>_db" database for "<name>_app" logins
            var expected = new List<InfraInventoryItem>
            {
                new("postgres", "database"),
                new("postgres", "role"),
                new("melnevex", "role"),
            };
            // Every postgres record is expected as a role. A name ending in "_app" also expects a
            // matching database. For example, "shop_app" drops its last four characters to give
            // "shop", then adds "_db" for "shop_db".
            foreach (var r in sliceRecords.Where(r => r.Service == "postgres"))
            {
                expected.Add(new InfraInventoryItem(r.ResourceName, "role"));
                if (r.ResourceName.EndsWith("_app", StringComparison.Ordinal))
                {
                    var login = r.ResourceName;
                    expected.Add(new InfraInventoryItem(login.Substring(0, login.Length - 4) + "_db", "database"));
                }
            }

            // pg_* names are Postgres built-ins - not product inventory.
            var visibleActual = actual
                .Where(item => !item.Name.StartsWith("pg_", StringComparison.Ordinal))
                .ToList();
            return (expected, visibleActual, Array.Empty<InfraPathProbe>(), null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[InfraInventory] Postgres collection failed");
            return (Empty(), Empty(), Array.Empty<InfraPathProbe>(), ex.Message);
        }
    }

    private async Task<(IReadOnlyList<InfraInventoryItem> Expected, IReadOnlyList<InfraInventoryItem> Actual,
        IReadOnlyList<InfraPathProbe> PathProbes, string? Error)> CollectRedisAsync(
        InfraDefinition? definition, IReadOnlyList<AppCredentialState> sliceRecords,
        CancellationToken ct)
    {
        if (definition is null)
        {
            return (Empty(), Empty(), Array.Empty<InfraPathProbe>(), "no infra definition registered");
        }

        try
        {
            // The ACL LIST below needs the platform's own default user.
            var password = PlatformSecrets.ResolveRedisPassword(_config, _logger);
            // AbortOnConnectFail = false lets ConnectAsync return a multiplexer even when the
            // server is unreachable. The failure then shows up at the ACL command and is caught
            // below.
            var options = new StackExchange.Redis.ConfigurationOptions
            {
                EndPoints = { $"127.0.0.1:{definition.Port}" },
                Password = password,
                ConnectTimeout = 5000,
                SyncTimeout = 5000,
                AbortOnConnectFail = false,
            };

            var redis = await StackExchange.Redis.ConnectionMultiplexer.ConnectAsync(options);
            try
            {
                // Only the first server is queried, since the endpoint list holds one address.
                var server = redis.GetServers().First();
                // Each ACL LIST line has the form "user <name> <rules...>". The first Substring
                // drops "user ", and the second keeps text up to the next space. For example,
                // "user worker on ~* +@all" becomes "worker on ~* +@all" and then "worker".
                var aclLines = (string[])await server.ExecuteAsync("ACL", "LIST");
                var actual = aclLines
                    .Select(line => line.Substring(line.IndexOf(' ') + 1))
                    .Select(rest => rest.Substring(0, rest.IndexOf(' ')))
                    .Select(name => new InfraInventoryItem(name, "redis-user"))
                    .ToList();

                var expected = new List<InfraInventoryItem>();

                // Users declared in redis.conf (the platform's pre-seeded
                // accounts) - the file is the expected declaration.
                var dataPath = _config["MelneVex:DataPath"] ?? "/data";
                // With no DataPath configured, this resolves to /data/infra/redis/redis.conf, with
                // separators adjusted to the host OS. If the file is absent, the expected side
                // holds only the record-derived users.
                var confPath = Path.Combine(dataPath, "infra/redis/redis.conf".Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(confPath))
                {
                    foreach (var line in File.ReadAllLines(confPath))
                    {
                        // TrimStart lets indented directives match. Lines are matched by the exact
                        // lowercase prefix "user " with ordinal comparison.
                        var trimmed = line.TrimStart();
                        if (trimmed.StartsWith("user ", StringComparison.Ordinal))
                        {
                            // "user <name> <directives...>"
                            var name = trimmed.Substring(5);
                            var space = name.IndexOf(' ');
                            // When no space follows the name, as in "user worker", the rest of the
                            // line is already the name and is kept whole.
                            if (space > 0)
                            {
                                name = name.Substring(0, space);
                            }

                            if (name.Length > 0)
                            {
                                expected.Add(new InfraInventoryItem(name, "redis-user"));
                            }
                        }
                    }
                }

                // Users from the records are added after the conf users with no removal of
                // duplicates. A name in both places appears twice on the expected side.
                foreach (var r in sliceRecords.Where(r => r.Service == "redis"))
                {
                    expected.Add(new InfraInventoryItem(r.ResourceName, "redis-user"));
                }

                return (expected, actual, Array.Empty<InfraPathProbe>(), null);
            }
            finally
            {
                // Disposal is in finally so the multiplexer is closed on both the success return
                // and a throw. The outer catch still turns the throw into the row error.
                await redis.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[InfraInventory] Redis collection failed");
            return (Empty(), Empty(), Array.Empty<InfraPathProbe>(), ex.Message);
        }
    }

    private async Task<(IReadOnlyList<InfraInventoryItem> Expected, IReadOnlyList<InfraInventoryItem> Actual,
        IReadOnlyList<InfraPathProbe> PathProbes, string? Error)> CollectMinioAsync(
        InfraDefinition? definition, IReadOnlyList<AppCredentialState> sliceRecords,
        CancellationToken ct)
    {
        if (definition is null)
        {
            return (Empty(), Empty(), Array.Empty<InfraPathProbe>(), "no infra definition registered");
        }

        try
        {
            // The client connects with the root credentials so that ListBucketsAsync sees every
            // bucket, not just those of one app user.
            var client = new Minio.MinioClient()
                .WithEndpoint("127.0.0.1", definition.Port)
                .WithCredentials(
                    PlatformSecrets.ResolveMinioRootUser(_config, _logger),
                    PlatformSecrets.ResolveMinioRootPassword(_config, _logger))
                .Build();

            var buckets = await client.ListBucketsAsync(ct);
            var actual = buckets.Buckets.Select(b => new InfraInventoryItem(b.Name, "bucket")).ToList();

            // The one bucket the platform always expects, whether or not any app records exist.
            var expected = new List<InfraInventoryItem>
            {
                new("melnevex-install-store", "bucket"),
            };

            // Each minio record's ResourceName is taken directly as a bucket name.
            expected.AddRange(sliceRecords.Where(r => r.Service == "minio")
                .Select(r => new InfraInventoryItem(r.ResourceName, "bucket")));

            return (expected, actual, Array.Empty<InfraPathProbe>(), null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[InfraInventory] MinIO collection failed");
            return (Empty(), Empty(), Array.Empty<InfraPathProbe>(), ex.Message);
        }
    }

    private async Task<(IReadOnlyList<InfraInventoryItem> Expected, IReadOnlyList<InfraInventoryItem> Actual,
        IReadOnlyList<InfraPathProbe> PathProbes, string? Error)> CollectNatsAsync(
        InfraDefinition? definition, IReadOnlyList<AppCredentialState> sliceRecords,
        CancellationToken ct)
    {
        if (definition is null)
        {
            return (Empty(), Empty(), Array.Empty<InfraPathProbe>(), "no infra definition registered");
        }

        try
        {
            // TrimEnd('/') avoids a doubled slash when the configured URL ends in "/" before
            // "/jsz" is appended.
            var baseUrl = (_config["NATS:MonitorUrl"] ?? "http://127.0.0.1:8222").TrimEnd('/');
            var client = _httpFactory.CreateClient("InfraInventory");
            // The named client from the factory gets its own five-second timeout here, matching
            // the other collectors' connect limits.
            client.Timeout = TimeSpan.FromSeconds(5);

            // accounts=true and streams=true make /jsz include per-account stream details, which
            // CollectStreamNames walks.
            var json = await client.GetStringAsync($"{baseUrl}/jsz?accounts=true&streams=true", ct);
            using var document = JsonDocument.Parse(json);
            var actual = CollectStreamNames(document.RootElement)
                .Select(name => new InfraInventoryItem(name, "stream"))
                .ToList();

            // No monitoring endpoint lists the configured users, so a recorded user is present
            // when the users conf that the server loads (NatsUserRegistry's) names it.
            var natsConfPath = NatsUserRegistry.ConfPath(_config);
            var natsConf = File.Exists(natsConfPath) ? await File.ReadAllTextAsync(natsConfPath, ct) : "";
            foreach (var r in sliceRecords.Where(r => r.Service == "nats"
                && natsConf.Contains($"user: \"{r.ResourceName}\"", StringComparison.Ordinal)))
            {
                actual.Add(new InfraInventoryItem(r.ResourceName, "nats-user"));
            }

            // The three streams the platform always expects, independent of any app records.
            var expected = new List<InfraInventoryItem>
            {
                new("APP_EVENTS", "stream"),
                new("PLATFORM_EVENTS", "stream"),
                new("SSO_EVENTS", "stream"),
            };

            foreach (var r in sliceRecords.Where(r => r.Service == "nats"))
            {
                expected.Add(new InfraInventoryItem(r.ResourceName, "nats-user"));
            }

            return (expected, actual, Array.Empty<InfraPathProbe>(), null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[InfraInventory] NATS collection failed");
            return (Empty(), Empty(), Array.Empty<InfraPathProbe>(), ex.Message);
        }
    }

    /// <summary>
    /// Walk the /jsz tree robustly: any JSON object with its own
    /// "stream_detail" array contributes its entries' "name" values.
    /// Walking the whole tree finds every level without depending on
    /// their exact order or nesting.
    /// </summary>
    internal static List<string> CollectStreamNames(JsonElement element)
    {
        var names = new List<string>();
        // Returns names in document order and keeps duplicates. A root that is not an object or
        // array, such as a scalar, gives an empty list.
        Walk(element, names);
        return names;

        static void Walk(JsonElement node, List<string> names)
        {
            switch (node.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in node.EnumerateObject())
                    {
                        // When an object has a "stream_detail" array, only the "name" strings of
                        // its entries are taken. The walk does not go deeper into that array. For
                        // example, {"account_details":[{"stream_detail":[{"name":"APP_EVENTS"}]}]}
                        // yields ["APP_EVENTS"].
                        if (property.NameEquals("stream_detail")
                            && property.Value.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var stream in property.Value.EnumerateArray())
                            {
                                // Entries without a string "name" are skipped without error, so a
                                // stream_detail entry that is malformed or not an object adds
                                // nothing.
                                if (stream.TryGetProperty("name", out var nameProp)
                                    && nameProp.ValueKind == JsonValueKind.String)
                                {
                                    names.Add(nameProp.GetString()!);
                                }
                            }
                        }
                        else if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                        {
                            Walk(property.Value, names);
                        }
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var item in node.EnumerateArray())
                    {
                        Walk(item, names);
                    }
                    break;
            }
        }
    }

    private async Task<IReadOnlyList<AppCredentialState>> LoadSliceRecordsSafeAsync(
        CancellationToken ct)
    {
        try
        {
            // Service breaks AppSlug ties so the board's row order is
            // stable across refreshes.
            var records = await _db.AppCredentialStates
                .OrderBy(r => r.AppSlug)
                .ThenBy(r => r.Service)
                .ToListAsync(ct);
            return records;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[InfraInventory] slice records unavailable - expected state is partial");
            // An empty list keeps the report going: the expected sides then hold only the fixed
            // platform names, and the report has no app-slice rows.
            return Array.Empty<AppCredentialState>();
        }
    }

    // -- data path probes -------------------------------------------------

    /// <summary>
    /// Host-bound path: the service's configured TCP port on
    /// 127.0.0.1.
    /// </summary>
    private static async Task<InfraPathProbe> ProbeHostPathAsync(
        InfraDefinition definition, CancellationToken ct)
    {
        // Probes the same port the collectors connect to, so a failed host probe next to a
        // collector error points to the listener, not the credentials.
        return await TcpProbeAsync("host", "127.0.0.1", definition.Port, ct);
    }

    /// <summary>
    /// Container-bound path: resolve the service container's network IP
    /// via Docker inspect and TCP-probe that host:port. Independent of
    /// the host-bound listener, so the split view shows exactly which
    /// path works. Inspect failures (container gone, Docker unreachable)
    /// surface as a failed probe with the error, never thrown.
    /// </summary>
    private async Task<InfraPathProbe> ProbeContainerPathAsync(
        InfraDefinition definition, CancellationToken ct)
    {
        try
        {
            // Throws from inspect, such as a missing container or an unreachable Docker, are
            // caught below and become a failed "container" probe with zero latency.
            var inspect = await _docker.InspectContainerAsync(definition.ContainerName, ct);
            // First network with an address.
            var ip = inspect?.NetworkSettings?.Values
                .FirstOrDefault(address => !string.IsNullOrWhiteSpace(address));
            if (string.IsNullOrWhiteSpace(ip))
            {
                return new InfraPathProbe("container", false, "container has no network IP", 0);
            }

            // The container IP is probed on the same port number as the host path,
            // definition.Port.
            return await TcpProbeAsync("container", ip, definition.Port, ct);
        }
        catch (Exception ex)
        {
            return new InfraPathProbe("container", false, ex.Message, 0);
        }
    }

    private static async Task<InfraPathProbe> TcpProbeAsync(string pathKind, string host, int port, CancellationToken ct)
    {
        // The stopwatch starts before connecting, so the reported milliseconds include DNS or
        // connect time on success and time until failure on error.
        var sw = Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            // The linked source cancels either at the caller's cancellation or after two seconds,
            // whichever comes first. Both show as OperationCanceledException.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            await tcp.ConnectAsync(host, port, timeout.Token);
            // Elapsed milliseconds are cast to int, which is ample for a probe capped at about two
            // seconds.
            return new InfraPathProbe(pathKind, true, null, (int)sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // OperationCanceledException is OUR 2s timeout or an outer
            // cancellation; the viewer must see why.
            var error = ex is OperationCanceledException ? "timeout (2s)" : ex.Message;
            return new InfraPathProbe(pathKind, false, error, (int)sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Returns the shared empty array, used for every empty expected or actual list.
    /// </summary>
    private static IReadOnlyList<InfraInventoryItem> Empty() => Array.Empty<InfraInventoryItem>();
}
