/*
 * Holds a fixed set of service templates and turns them into per-app bindings, and separately
 * checks compose YAML text. ResolveRequirements reads which of the four services an app has
 * switched on and calls Resolve for each. Resolve looks the template up by id, fills in
 * credentials, then puts the same values into both the env var contract and the compose snippet,
 * so the app and the container agree on host, port and secrets. Nothing is cached: every Resolve
 * call makes new secrets, so two calls for the same app give different passwords.
 * ValidateComposeYaml stands alone and returns null or a newline-joined list of problems.
 */
using System.Security.Cryptography;
using MelneVex.Platform.Services.AppStore;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Static catalog of infrastructure service templates that line-of-business apps
/// can request. Each template defines compose YAML snippets, credential generation,
/// and the env var contract exposed to the requesting app.
/// </summary>
public static class ServiceCatalog
{
    /// <summary>
    /// All available service templates.
    /// </summary>
    public static List<ServiceTemplate> Templates { get; } = new()
    {
        new ServiceTemplate
        {
            // Template fields form one contract. A Credentials value of the form generate:N asks
            // Resolve for a random N-character secret, and any other value is copied as is.
            // ExposedEnvVars and ComposeSnippet may use {host}, {port}, {username}, {password},
            // {database}, {access_key} and {secret_key}, and the snippet may also use
            // {service_name}, {container_name}, {image}, {data_dir} and {volume_suffix}. Each
            // snippet is one service entry with its key at column zero and its fields indented two
            // spaces. Its 'image:' line must keep that indent for the pull_policy insertion in
            // Resolve to find it.
            Id = "postgres",
            DisplayName = "PostgreSQL",
            Icon = "",
            Description = "Relational database. Most web apps need this.",
            DefaultImage = "docker.io/library/postgres:16-alpine",
            DefaultPort = 5432,
            Credentials = new Dictionary<string, string>
            {
                ["username"] = "appuser",
                ["password"] = "generate:32",
                ["database"] = "appdb"
            },
            ExposedEnvVars = new Dictionary<string, string>
            {
                ["POSTGRES_HOST"] = "{host}",
                ["POSTGRES_PORT"] = "{port}",
                ["POSTGRES_DB"] = "{database}",
                ["POSTGRES_USER"] = "{username}",
                ["POSTGRES_PASSWORD"] = "{password}",
                ["CONNECTION_STRING"] = "Host={host};Port={port};Database={database};Username={username};Password={password}",
                ["DATABASE_URL"] = "postgresql://{username}:{password}@{host}:{port}/{database}"
            },
            ComposeSnippet =
                "{service_name}:\n" +
                "  image: {image}\n" +
                "  container_name: {container_name}\n" +
                "  restart: unless-stopped\n" +
                "  environment:\n" +
                "    POSTGRES_USER: {username}\n" +
                "    POSTGRES_PASSWORD: {password}\n" +
                "    POSTGRES_DB: {database}\n" +
                "  volumes:\n" +
                "    - {data_dir}/pgdata:/var/lib/postgresql/data{volume_suffix}\n" +
                "  networks:\n" +
                "    - melnevex_private_lan"
        },
        new ServiceTemplate
        {
            Id = "redis",
            DisplayName = "Redis",
            Icon = "",
            Description = "In-memory cache, session store, and message broker.",
            DefaultImage = "docker.io/library/redis:7-alpine",
            DefaultPort = 6379,
            Credentials = new Dictionary<string, string>
            {
                ["password"] = "generate:32"
            },
            ExposedEnvVars = new Dictionary<string, string>
            {
                ["REDIS_HOST"] = "{host}",
                ["REDIS_PORT"] = "{port}",
                ["REDIS_PASSWORD"] = "{password}",
                ["REDIS_URL"] = "redis://:{password}@{host}:{port}"
            },
            ComposeSnippet =
                "{service_name}:\n" +
                "  image: {image}\n" +
                "  container_name: {container_name}\n" +
                "  restart: unless-stopped\n" +
                "  command: redis-server --requirepass {password}\n" +
                "  volumes:\n" +
                "    - {data_dir}/redis-data:/data{volume_suffix}\n" +
                "  networks:\n" +
                "    - melnevex_private_lan"
        },
        new ServiceTemplate
        {
            Id = "minio",
            DisplayName = "MinIO",
            Icon = "",
            Description = "S3-compatible object storage for files, backups, and assets.",
            DefaultImage = "docker.io/minio/minio:latest",
            DefaultPort = 9000,
            Credentials = new Dictionary<string, string>
            {
                ["access_key"] = "generate:20",
                ["secret_key"] = "generate:40"
            },
            ExposedEnvVars = new Dictionary<string, string>
            {
                ["MINIO_ENDPOINT"] = "http://{host}:{port}",
                ["MINIO_HOST"] = "{host}",
                ["MINIO_PORT"] = "{port}",
                ["MINIO_ACCESS_KEY"] = "{access_key}",
                ["MINIO_SECRET_KEY"] = "{secret_key}",
                ["MINIO_URL"] = "http://{host}:{port}",
                ["S3_ENDPOINT"] = "http://{host}:{port}",
                ["S3_ACCESS_KEY"] = "{access_key}",
                ["S3_SECRET_KEY"] = "{secret_key}"
            },
            ComposeSnippet =
                "{service_name}:\n" +
                "  image: {image}\n" +
                "  container_name: {container_name}\n" +
                "  restart: unless-stopped\n" +
                "  # 2026-09-04: --address \"0.0.0.0:9000\" is REQUIRED, not\n" +
                "  # optional. Two related issues:\n" +
                "  #  (1) WITHOUT --address, MinIO listens on the container's\n" +
                "  #      loopback (127.0.0.1:9000) on slirp4netns /\n" +
                "  #      rootless-podman networks. Other containers in the\n" +
                "  #      melnevex_private_lan network get \"Connection refused\"\n" +
                "  #      when they try to reach melnevex-minio:9000.\n" +
                "  #  (2) EVEN WITH --address \":9000\" (Go's wildcard), the\n" +
                "  #      docker.io/minio/minio:latest image's runtime also\n" +
                "  #      creates an IPv4 listener bound to 127.0.0.1:9000\n" +
                "  #      in addition to the IPv6 [::]:9000 listener. The\n" +
                "  #      IPv6 [::] listener accepts IPv4 via IPv4-mapped\n" +
                "  #      addresses, but the .NET HttpClient (used by dms /\n" +
                "  #      crm / wiki / etc. inside the melnevex_private_lan\n" +
                "  #      podman network) prefers plain IPv4 and fails with\n" +
                "  #      \"Connection refused (melnevex-minio:9000)\".\n" +
                "  # Forcing the bind to 0.0.0.0 (IPv4) bypasses both issues:\n" +
                "  # the IPv4 listener is now on all interfaces, so dms's\n" +
                "  # HttpClient can reach it via the podman bridge address.\n" +
                "  # Verified on 2026-09-04: after MinioReconfigurer with\n" +
                "  # this arg, /proc/<minio>/net/tcp shows LISTEN on\n" +
                "  # 00000000:2328 (0.0.0.0:9000) and dms's\n" +
                "  # DependencyHealthProbe succeeds.\n" +
                "  # Existing MinIO containers provisioned before this\n" +
                "  # commit need a one-click \"Reconfigure\" from the cyvidor\n" +
                "  # admin UI (/admin/infra) to pick up the new command —\n" +
                "  # see InfraReconcilerService for the drift-detection\n" +
                "  # logic.\n" +
                "  command: server /data --address \"0.0.0.0:9000\" --console-address \"0.0.0.0:9001\"\n" +
                "  environment:\n" +
                "    MINIO_ROOT_USER: {access_key}\n" +
                "    MINIO_ROOT_PASSWORD: {secret_key}\n" +
                "  volumes:\n" +
                "    - {data_dir}/minio-data:/data{volume_suffix}\n" +
                "  networks:\n" +
                "    - melnevex_private_lan"
        },
        new ServiceTemplate
        {
            Id = "nats",
            DisplayName = "NATS",
            Icon = "",
            Description = "Lightweight messaging system for event-driven architectures.",
            DefaultImage = "docker.io/library/nats:2-alpine",
            DefaultPort = 4222,
            Credentials = new Dictionary<string, string>(),
            ExposedEnvVars = new Dictionary<string, string>
            {
                ["NATS_URL"] = "nats://{host}:{port}"
            },
            ComposeSnippet =
                "{service_name}:\n" +
                "  image: {image}\n" +
                "  container_name: {container_name}\n" +
                "  restart: unless-stopped\n" +
                "  command: \"--jetstream\"\n" +
                "  networks:\n" +
                "    - melnevex_private_lan"
        }
    };

    /// <summary>
    /// Returns the template for a given service ID, or null if not found.
    /// </summary>
    public static ServiceTemplate? GetById(string id)
    {
        // Matching is exact and case-sensitive, so 'Postgres' finds nothing and returns null; if
        // two templates shared an id, the first in list order would win.
        return Templates.FirstOrDefault(t => t.Id == id);
    }

    /// <summary>
    /// Resolves infrastructure requirements into concrete service bindings
    /// with generated credentials and interpolated compose snippets.
    /// </summary>
    public static List<ResolvedServiceBinding> ResolveRequirements(
        InfraRequirements infra,
        string appSlug,
        string dataDir,
        string volumeSuffix)
    {
        // Bindings come out in a fixed order (postgres, redis, minio, nats), and the list is empty
        // when none of the four flags is set.
        var bindings = new List<ResolvedServiceBinding>();

        // All bindings share appSlug, dataDir and volumeSuffix, and their names differ only by the
        // template id suffix, so this method yields at most one instance of each service per app.
        if (infra.Postgres.Enabled)
            bindings.Add(Resolve("postgres", appSlug, dataDir, volumeSuffix));

        if (infra.Redis.Enabled)
            bindings.Add(Resolve("redis", appSlug, dataDir, volumeSuffix));

        if (infra.Minio.Enabled)
            bindings.Add(Resolve("minio", appSlug, dataDir, volumeSuffix));

        if (infra.Nats.Enabled)
            bindings.Add(Resolve("nats", appSlug, dataDir, volumeSuffix));

        return bindings;
    }

    /// <summary>
    /// Generates a random alphanumeric secret of the given length.
    /// </summary>
    public static string GenerateSecret(int length)
    {
        // The 62 symbols are drawn with RandomNumberGenerator.GetInt32, which picks uniformly
        // below its bound, so each character carries about 5.95 bits. That gives roughly 190 bits
        // for 32 characters, about 119 for the 20-character MinIO access key and about 238 for the
        // 40-character secret key. A length of zero returns an empty string.
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        return new string(Enumerable.Range(0, length)
            .Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)])
            .ToArray());
    }

    /// <summary>
    /// Resolves a single service ID into a binding, generating credentials
    /// and interpolating the compose snippet and env vars.
    /// </summary>
    /// <param name="serviceId">The service template ID (e.g. "postgres", "redis").</param>
    /// <param name="appSlug">The app's slug, used in the service name.</param>
    /// <param name="dataDir">The data directory path.</param>
    /// <param name="volumeSuffix">The SELinux volume suffix (e.g. ":Z,U").</param>
    /// <param name="imageOverride">Override the image and add pull_policy: missing.</param>
    public static ResolvedServiceBinding Resolve(
        string serviceId,
        string appSlug,
        string dataDir,
        string volumeSuffix,
        string? imageOverride = null)
    {
        // Unknown ids throw rather than yield an empty binding, so only ids present in Templates
        // are accepted.
        var template = GetById(serviceId)
            ?? throw new ArgumentException($"Unknown service template: {serviceId}");

        // For appSlug 'wiki' and serviceId 'postgres' this gives service key 'wiki-postgres' and
        // container name 'melnevex-wiki-postgres'; the service key also serves as the host name in
        // the app's connection settings below.
        var serviceName = $"{appSlug}-{serviceId}";
        var containerName = $"melnevex-{appSlug}-{serviceId}";

        // Generate credentials
        var credentials = new Dictionary<string, string>();
        foreach (var kvp in template.Credentials)
        {
            if (kvp.Value.StartsWith("generate:"))
            {
                // 'generate:32' leaves '32', giving a 32-character secret; a suffix that does not
                // parse as an integer, such as 'generate:' alone, falls back to 32.
                var lengthStr = kvp.Value["generate:".Length..];
                var length = int.TryParse(lengthStr, out var len) ? len : 32;
                credentials[kvp.Key] = GenerateSecret(length);
            }
            else
            {
                // Literal values such as the PostgreSQL username 'appuser' and database 'appdb'
                // are the same for every app; only generated entries differ per call.
                credentials[kvp.Key] = kvp.Value;
            }
        }

        // The injected connection settings point at the per-app service name
        // (e.g. "foo-redis") that is registered in the compose file.
        var exposedEnvVarsHostName = serviceName;

        // Interpolate exposed env vars (the contract the app will receive)
        var exposedEnvVars = new Dictionary<string, string>();
        foreach (var kvp in template.ExposedEnvVars)
        {
            var value = kvp.Value
                .Replace("{host}", exposedEnvVarsHostName)
                .Replace("{port}", template.DefaultPort.ToString())
                .Replace("{username}", credentials.GetValueOrDefault("username", ""))
                .Replace("{password}", credentials.GetValueOrDefault("password", ""))
                .Replace("{database}", credentials.GetValueOrDefault("database", ""))
                .Replace("{access_key}", credentials.GetValueOrDefault("access_key", ""))
                .Replace("{secret_key}", credentials.GetValueOrDefault("secret_key", ""));
            exposedEnvVars[kvp.Key] = value;
        }

        // Interpolate compose snippet — the service key is serviceName so
        // other services in the same compose stack can reach this service by its
        // registered name (e.g. "wiki-postgres").
        var composeSnippet = template.ComposeSnippet
            .Replace("{service_name}", serviceName)
            .Replace("{container_name}", containerName)
            .Replace("{image}", imageOverride ?? template.DefaultImage)
            .Replace("{data_dir}", dataDir)
            .Replace("{volume_suffix}", volumeSuffix)
            .Replace("{username}", credentials.GetValueOrDefault("username", ""))
            .Replace("{password}", credentials.GetValueOrDefault("password", ""))
            .Replace("{database}", credentials.GetValueOrDefault("database", ""))
            .Replace("{access_key}", credentials.GetValueOrDefault("access_key", ""))
            .Replace("{secret_key}", credentials.GetValueOrDefault("secret_key", ""));

        // When an image override is supplied, also inject a `pull_policy: missing`
        // directive so the local image is used when it exists and only pulled when absent.
        if (!string.IsNullOrEmpty(imageOverride))
        {
            // The search text repeats the snippet's two-space indent and the override exactly. For
            // override 'localhost/postgres:16', the line '  image: localhost/postgres:16' gains a
            // following '  pull_policy: missing' at the same indent. This only matches because
            // {image} was already replaced by the override above.
            var imageLine = $"  image: {imageOverride}";
            composeSnippet = composeSnippet.Replace(imageLine, imageLine + "\n  pull_policy: missing");
        }

        // The generated credentials exist only in this result and inside its interpolated strings,
        // so discarding it loses them.
        return new ResolvedServiceBinding
        {
            ServiceId = serviceId,
            ServiceName = serviceName,
            Credentials = credentials,
            EnvVars = exposedEnvVars,
            ComposeSnippet = composeSnippet
        };
    }

    /// <summary>
    /// Validates a compose YAML string. Returns null on success;
    /// on failure, a human-readable error message is returned explaining what failed.
    ///
    /// Checks performed:
    ///   1. YAML syntax (full parse via YamlDotNet)
    ///   2. Presence of a top-level 'services' map
    ///   3. Every service has an 'image' key
    ///   4. No unresolved template placeholders ({{ }}) remaining in image values
    ///   5. depends_on and networks only reference defined services and networks
    /// </summary>
    public static string? ValidateComposeYaml(string yaml)
    {
        // Structural failures up to the services check return at once with a single message; only
        // the per-service problems further down are gathered and reported together.
        if (string.IsNullOrWhiteSpace(yaml))
            return "Compose YAML is empty.";

        var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
            .IgnoreUnmatchedProperties()
            .Build();

        object? parsed;
        try
        {
            // Deserializing to object gives Dictionary<object, object> for mappings and
            // List<object> for sequences, which is why every later check casts to those types. A
            // document holding only comments yields null and fails the root check.
            parsed = deserializer.Deserialize(yaml);
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            var mark = ex.Start;
            // The position comes from the exception's start mark; the inner exception's message is
            // preferred when there is one.
            return $"YAML syntax error at line {mark.Line}, col {mark.Column}: {ex.InnerException?.Message ?? ex.Message}";
        }

        if (parsed is not Dictionary<object, object> root)
            return "Invalid compose file: expected a mapping at the root level.";

        if (!root.ContainsKey("services"))
            return "Invalid compose file: missing 'services' key.";

        // A services value that is null, a list or a plain scalar fails the cast and gets the same
        // 'empty' message as an empty map.
        var services = root["services"] as Dictionary<object, object>;
        if (services == null || services.Count == 0)
            return "Invalid compose file: 'services' is empty.";

        var issues = new List<string>();

        // Networks declared in the top-level `networks:` block are valid targets for a service's networks.
        var knownNetworks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Network names are matched ignoring case. Without a top-level networks block the set
        // stays empty and every network a service lists is reported, so the catalog snippets,
        // which all join melnevex_private_lan, only pass when that network is declared at the top
        // level.
        if (root.TryGetValue("networks", out var networksObj) && networksObj is Dictionary<object, object> networksMap)
            foreach (var net in networksMap.Keys)
                knownNetworks.Add(net?.ToString() ?? "");

        foreach (var serviceEntry in services)
        {
            var serviceName = serviceEntry.Key?.ToString() ?? "?";
            // A service whose value is not a mapping gets one issue, and its other checks are
            // skipped.
            if (serviceEntry.Value is not Dictionary<object, object> cfg)
            {
                issues.Add($"Service '{serviceName}': expected a mapping, got {serviceEntry.Value?.GetType().Name ?? "null"}.");
                continue;
            }

            if (!cfg.ContainsKey("image"))
                issues.Add($"Service '{serviceName}': missing 'image' key.");

            // An 'image:' key with no value passes the presence check above and is skipped here,
            // so it produces no issue; only the double-brace form '{{' is looked for.
            if (cfg.TryGetValue("image", out var image) && image != null)
            {
                var imageStr = image.ToString();
                if (imageStr?.Contains("{{") == true)
                    issues.Add($"Service '{serviceName}': image contains unresolved placeholder '{image}'.");
            }

            // depends_on and networks must not reference undefined services/networks.
            if (cfg.TryGetValue("depends_on", out var dependsOn))
            {
                // depends_on may be a short list of names or the long form whose mapping keys are
                // the names; any other shape, such as a single string, goes unchecked. Names are
                // compared exactly against the services map's keys, so case matters here, unlike
                // for networks.
                List<object>? depList = dependsOn switch
                {
                    List<object> list => list,
                    Dictionary<object, object> dct => dct.Keys.ToList(),
                    _ => null
                };
                if (depList != null)
                {
                    foreach (var dep in depList)
                    {
                        var depName = dep?.ToString();
                        if (depName != null && !services.ContainsKey(depName))
                            issues.Add($"Service '{serviceName}': depends_on '{depName}' but that service is not defined.");
                    }
                }
            }
            if (cfg.TryGetValue("networks", out var netObj))
            {
                // Accepts the same two shapes as depends_on: a list of network names or a mapping
                // keyed by name with per-network settings.
                List<object>? netNames = netObj switch
                {
                    List<object> list => list,
                    Dictionary<object, object> dct => dct.Keys.ToList(),
                    _ => null
                };
                if (netNames != null)
                    foreach (var n in netNames)
                    {
                        var nName = n?.ToString();
                        if (nName != null && !knownNetworks.Contains(nName))
                            issues.Add($"Service '{serviceName}': references network '{nName}' but it is not defined in the top-level 'networks' section.");
                    }
            }
        }

        // Issues are joined one per line, so two services missing images give two lines; null
        // means every check passed.
        return issues.Count > 0 ? string.Join("\n", issues) : null;
    }
}
