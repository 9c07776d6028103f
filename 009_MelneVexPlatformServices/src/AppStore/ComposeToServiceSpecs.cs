/*
 * Converts a rendered compose document into service specs plus a start order. Convert parses the
 * YAML once and asks DetectMainService which service is main. It then builds one ServiceSpec per
 * image-based service, using the Parse helpers for entrypoint, extra hosts and healthcheck.
 * DefaultHealthcheckForKind supplies a healthcheck when the compose has none, and
 * AppendSsoHostAlias adds the sso alias to the extra hosts. TopologicalOrder then walks depends_on
 * over the finished specs. Problems that do not stop conversion are collected as warnings in the
 * result; empty input, no services or no image-based services throw instead.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Translates a rendered (already-version-substituted) compose into orchestrator service specs.
/// Compose is treated purely as a declarative input format: every service with an
/// <c>image:</c> line becomes a <see cref="ServiceSpec"/> with managed labels, networks,
/// extra hosts and a healthcheck, and the result carries a dependency-ordered start sequence.
/// </summary>
public static class ComposeToServiceSpecs
{
    /// <summary>
    /// Address written after the sso alias in every extra_hosts list that Convert builds when a
    /// base domain is given.
    /// </summary>
    private const string PodmanRootlessHostAliasIp = "169.254.1.2";

    /// <summary>
    /// Shared deserializer built once. The underscored convention maps keys such as container_name
    /// onto ContainerName, and keys without a matching property are ignored rather than failing the
    /// parse.
    /// </summary>
    private static readonly IDeserializer _deser = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// Converts a rendered compose YAML into orchestrator service specs. Throws on parse
    /// failure or when the rendered compose has no services — the caller is expected to
    /// surface a "no usable services" error rather than paper over an empty spec.
    /// </summary>
    public static ComposeToSpecsResult Convert(ComposeToSpecsInput input)
    {
        // All three inputs are required; a blank compose, instance id or network name throws
        // before any parsing.
        ArgumentNullException.ThrowIfNull(input);
        if (string.IsNullOrWhiteSpace(input.RenderedCompose))
            throw new ArgumentException("RenderedCompose is empty", nameof(input));
        if (string.IsNullOrWhiteSpace(input.InstanceId))
            throw new ArgumentException("InstanceId is required", nameof(input));
        if (string.IsNullOrWhiteSpace(input.PerAppNetwork))
            throw new ArgumentException("PerAppNetwork is required", nameof(input));

        var warnings = new List<string>();

        // A YAML syntax error surfaces as the deserializer's own exception and is not caught here.
        ComposeFile compose = _deser.Deserialize<ComposeFile>(input.RenderedCompose);
        if (compose == null || compose.Services.Count == 0)
        {
            throw new InvalidOperationException(
                "rendered compose has no services — check your package's compose.yaml.template");
        }

        // Computed once over all services, including ones skipped below, so the main service can
        // be a name that never becomes a spec.
        string? mainService = DetectMainService(compose, input.InstanceId);
        if (mainService == null) warnings.Add("could not confidently detect the main service — the first service will be treated as main");

        var specs = new List<ServiceSpec>();
        foreach (var (name, svc) in compose.Services)
        {
            // A service key with no body deserializes to null and is dropped without a warning.
            if (svc == null) continue;

            // Only `image:`-driven services are supported. Services that need a build step
            // (`build:` key) are skipped with a warning.
            if (string.IsNullOrWhiteSpace(svc.Image))
            {
                warnings.Add($"service '{name}' has no `image:` line — compose-only (build:) services are not supported by the orchestrator");
                continue;
            }

            // An explicit container_name wins; otherwise instance "abc" and service "db" give
            // "melnevex-abc-db".
            string containerName = !string.IsNullOrWhiteSpace(svc.ContainerName)
                ? svc.ContainerName!
                : $"melnevex-{input.InstanceId}-{name}";

            // Counts every declared service, null or image-less ones included, so only a compose
            // with exactly one service runs without the per-app network.
            bool isOnlyService = compose.Services.Count == 1;

            var networks = new List<string>();
            if (!isOnlyService) networks.Add(input.PerAppNetwork);

            // Ordinal, case-sensitive match against the detected name; only the main service can
            // also join the shared network and carry the infra label.
            bool isMain = (mainService != null && name == mainService);
            if (isMain && input.AttachMainToSharedNetwork)
            {
                networks.Add("melnevex_private_lan");
            }

            // Base labels every spec carries; the identity labels below are added only when their
            // inputs are non-empty.
            var labels = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["melnevex.instance-id"] = input.InstanceId,
                ["melnevex.service"] = name,
                ["melnevex.main"] = isMain ? "true" : "false",
                ["melnevex.managed"] = "true",
                ["melnevex.managed-by"] = "melnevex-controlcenter",
            };

            // Identity labels are only stamped when the values are already known.
            if (!string.IsNullOrEmpty(input.AppId))
            {
                labels["melnevex.app-id"] = input.AppId;
                labels["melnevex.app"] = input.AppId;
            }
            if (!string.IsNullOrEmpty(input.Subdomain)) labels["melnevex.subdomain"] = input.Subdomain;
            if (!string.IsNullOrEmpty(input.BaseDomain)) labels["melnevex.base-domain"] = input.BaseDomain;

            // Infra-needs hint, JSON-serialised so a downstream consumer can cross-check
            // declared needs against what the orchestrator actually provisioned.
            if (isMain && input.InfraNeeds is { Count: > 0 })
                labels["melnevex.infra"] = JsonSerializer.Serialize(input.InfraNeeds.ToDictionary(n => n, _ => true));

            // Restart defaults to unless-stopped, null Volumes or Ports become empty lists, and a
            // healthcheck written in the compose takes precedence over the name-based default.
            var spec = new ServiceSpec
            {
                ServiceName = name,
                ContainerName = containerName,
                Image = svc.Image!,
                Environment = svc.EnvironmentDict,
                Volumes = svc.Volumes ?? new(),
                Ports = svc.Ports ?? new(),
                Networks = networks,
                DependsOn = svc.DependsOnList,
                Restart = string.IsNullOrWhiteSpace(svc.Restart) ? "unless-stopped" : svc.Restart!,
                Command = svc.CommandList is { Count: > 0 } cmd && cmd.Count > 0 ? cmd : null,
                Entrypoint = ParseEntrypoint(svc.Entrypoint),
                ExtraHosts = AppendSsoHostAlias(ParseExtraHosts(svc.ExtraHosts), input.BaseDomain),
                Init = svc.Init,
                WorkingDir = svc.WorkingDir,
                User = svc.User,
                IsMain = isMain,
                Labels = labels,
                Healthcheck = ParseHealthcheck(svc.Healthcheck) ?? DefaultHealthcheckForKind(name),
            };

            specs.Add(spec);
        }

        // Reached when every service was null or had no image.
        if (specs.Count == 0)
        {
            throw new InvalidOperationException(
                "no usable services found in rendered compose (every service either has no `image:` or failed validation)");
        }

        // Runs after all specs are built, so a dependency cycle throws here even though each
        // service converted on its own.
        var topo = TopologicalOrder(specs, mainService);
        return new ComposeToSpecsResult
        {
            Services = specs,
            TopologicalOrder = topo,
            MainService = mainService,
            Warnings = warnings,
        };
    }

    public static List<string>? ParseEntrypoint(object? raw)
    {
        // A non-blank string becomes a one-element list and is not split on spaces, so "/app/run
        // --x" stays one argument. A YAML sequence keeps its items as strings, dropping nulls and
        // empty ones. Anything else gives null.
        return raw switch
        {
            null => null,
            string s when !string.IsNullOrWhiteSpace(s) => new List<string> { s },
            System.Collections.IEnumerable e => e.Cast<object?>()
                .Where(x => x != null)
                .Select(x => x!.ToString() ?? "")
                .Where(s => s.Length > 0)
                .ToList(),
            _ => null,
        };
    }

    /// <summary>
    /// Always returns a list, never null, so AppendSsoHostAlias can append to it.
    /// </summary>
    public static List<string> ParseExtraHosts(object? raw)
    {
        if (raw == null) return new();
        if (raw is System.Collections.IDictionary dict)
        {
            var list = new List<string>(dict.Count);
            foreach (System.Collections.DictionaryEntry kv in dict)
            {
                string k = kv.Key?.ToString() ?? "";
                string v = kv.Value?.ToString() ?? "";
                if (k.Length > 0 && v.Length > 0) list.Add($"{k}:{v}");
            }
            return list;
        }
        // List form is kept as written, minus null and empty entries.
        if (raw is System.Collections.IEnumerable enumerable)
        {
            return enumerable.Cast<object?>()
                .Where(x => x != null)
                .Select(x => x!.ToString() ?? "")
                .Where(s => s.Length > 0)
                .ToList();
        }
        return new();
    }

    /// <summary>
    /// Maps <c>sso.&lt;base-domain&gt;</c> to the rootless host gateway so containers can reach
    /// the host's SSO ingress. The alias is added unless an identical entry is already present.
    /// </summary>
    private static List<string> AppendSsoHostAlias(List<string> hosts, string? baseDomain)
    {
        if (string.IsNullOrWhiteSpace(baseDomain)) return hosts;
        string alias = $"sso.{baseDomain}:{PodmanRootlessHostAliasIp}";
        // The check ignores case, so an identical alias already in the compose is not duplicated.
        // An sso entry pointing to another address does not match, and the alias is added
        // alongside it. The passed list is modified in place.
        if (!hosts.Contains(alias, StringComparer.OrdinalIgnoreCase)) hosts.Add(alias);
        return hosts;
    }

    public static HealthcheckSpec? ParseHealthcheck(Dictionary<string, object>? raw)
    {
        // Null here makes Convert fall back to the name-based default.
        if (raw == null || raw.Count == 0) return null;

        string? test = null;
        if (raw.TryGetValue("test", out var testObj))
        {
            if (testObj is List<object> list && list.Count > 0)
            {
                string? kind = list[0]?.ToString();
                // A NONE test returns null. In Convert, that null still falls back to
                // DefaultHealthcheckForKind for recognised names.
                if (string.Equals(kind, "NONE", StringComparison.OrdinalIgnoreCase))
                    return null;
                if (string.Equals(kind, "CMD-SHELL", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = list.Skip(1).Select(x => x?.ToString() ?? "").ToList();
                    // ["CMD-SHELL", "curl -f x"] becomes /bin/sh -c "curl -f x"; the remaining
                    // items are joined with spaces inside one pair of quotes.
                    test = $"/bin/sh -c \"{string.Join(" ", parts)}\"";
                }
                else
                {
                    // CMD or anything else
                    var parts = list.Skip(1).Select(x => x?.ToString() ?? "").ToList();
                    // ["CMD", "pg_isready", "-U", "app"] becomes "pg_isready -U app".
                    test = string.Join(" ", parts);
                }
            }
            else
            {
                // Plain string form is used as written unless it is NONE.
                string? raw_str = testObj?.ToString() ?? "";
                if (string.Equals(raw_str, "NONE", StringComparison.OrdinalIgnoreCase))
                    return null;
                test = raw_str;
            }
        }

        // An empty test list or a blank string leaves no command, and then no healthcheck at all.
        if (string.IsNullOrWhiteSpace(test)) return null;

        // A missing key defaults to 10s or 5s. A key that is present but unparseable yields zero,
        // because ParseDuration is called without a default.
        var interval = raw.TryGetValue("interval", out var iv) ? ParseDuration(iv?.ToString()) : TimeSpan.FromSeconds(10);
        var timeout = raw.TryGetValue("timeout", out var to) ? ParseDuration(to?.ToString()) : TimeSpan.FromSeconds(5);
        int retries = 3;
        if (raw.TryGetValue("retries", out var re))
        {
            // Non-numeric retries keep the default of 3.
            if (int.TryParse(re?.ToString(), out int r)) retries = r;
        }
        var startPeriod = raw.TryGetValue("start_period", out var sp) ? ParseDuration(sp?.ToString()) : TimeSpan.Zero;

        return new HealthcheckSpec
        {
            Command = test,
            Interval = interval,
            Timeout = timeout,
            Retries = retries,
            StartPeriod = startPeriod,
        };
    }

    /// <summary>
    /// Sums number-and-unit pairs. "1m30s" gives 60s + 30s = 90s, and "500ms" gives 0.5s. On blank,
    /// malformed or zero input it returns defaultValue.
    /// </summary>
    private static TimeSpan ParseDuration(string? raw, TimeSpan defaultValue = default)
    {
        if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
        string s = raw.Trim().ToLowerInvariant();
        try
        {
            var total = TimeSpan.Zero;
            string currentNum = "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsDigit(c) || c == '.')
                {
                    currentNum += c;
                }
                else
                {
                    // A unit letter with no digits before it, as in "s" or "m5s", makes the whole
                    // value invalid.
                    if (!double.TryParse(currentNum, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        return defaultValue;
                    char unit = c;
                    // An 'm' followed by 's' means milliseconds, so the 's' is consumed here and
                    // is not read as its own unit.
                    if (i + 1 < s.Length && s[i] == 'm' && s[i + 1] == 's')
                    {
                        unit = 'µ'; // ms
                        i++; // skip 's'
                    }
                    // Letters other than s, m, h and the ms pair add nothing, so "1d" totals zero
                    // and returns the default.
                    total += unit switch
                    {
                        's' => TimeSpan.FromSeconds(d),
                        'm' => TimeSpan.FromMinutes(d),
                        'h' => TimeSpan.FromHours(d),
                        'µ' => TimeSpan.FromMilliseconds(d), // 'ms'
                        _ => TimeSpan.Zero,
                    };
                    currentNum = "";
                }
            }
            // Trailing digits without a unit count as seconds: "90" gives 90s and "1m30" gives
            // 90s.
            if (!string.IsNullOrEmpty(currentNum) &&
                double.TryParse(currentNum, NumberStyles.Float, CultureInfo.InvariantCulture, out double fallback))
            {
                total += TimeSpan.FromSeconds(fallback);
            }
            // A zero total, as from "0s", also returns the default.
            return total > TimeSpan.Zero ? total : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Returns a sensible default healthcheck for recognised service names when the compose
    /// omits one. Used for specs the orchestrator treats as dependencies, so a backend that
    /// depends_on Postgres actually waits for Postgres to be ready instead of just for the
    /// container to be running.
    /// </summary>
    public static HealthcheckSpec? DefaultHealthcheckForKind(string serviceName)
    {
        // Matching ignores case and surrounding spaces. "Postgres-Main" hits the Postgres branch
        // by prefix, while "app-db" matches nothing and returns null.
        string lower = serviceName?.Trim().ToLowerInvariant() ?? "";
        if (lower.StartsWith("postgres") || lower == "db" || lower == "database" || lower == "postgresql")
        {
            return new HealthcheckSpec
            {
                Command = "pg_isready -U $PGUSER",
                Interval = TimeSpan.FromSeconds(10),
                Timeout = TimeSpan.FromSeconds(5),
                Retries = 6,
            };
        }
        if (lower.StartsWith("redis") || lower == "cache")
        {
            return new HealthcheckSpec
            {
                Command = "redis-cli ping",
                Interval = TimeSpan.FromSeconds(5),
                Timeout = TimeSpan.FromSeconds(3),
                Retries = 6,
            };
        }
        if (lower.StartsWith("minio") || lower == "s3")
        {
            return new HealthcheckSpec
            {
                Command = "curl -fsS http://localhost:9000/minio/health/live",
                Interval = TimeSpan.FromSeconds(10),
                Timeout = TimeSpan.FromSeconds(5),
                Retries = 6,
            };
        }
        if (lower.StartsWith("nats"))
        {
            return new HealthcheckSpec
            {
                Command = "wget -q -O - http://localhost:8222/healthz | grep -q ok",
                Interval = TimeSpan.FromSeconds(5),
                Timeout = TimeSpan.FromSeconds(3),
                Retries = 6,
            };
        }
        return null;
    }

    /// <summary>
    /// Picks the main service: the first non-infrastructure service that publishes ports,
    /// otherwise the first non-infrastructure service without a fixed container name,
    /// otherwise the first declared service.
    /// </summary>
    public static string? DetectMainService(ComposeFile compose, string appId)
    {
        if (compose.Services.Count == 0)
            return null;

        // Only exact names count as infrastructure, ignoring case, so "postgres" is skipped but
        // "postgres-primary" is not.
        var infrastructure = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "postgres", "postgresql", "db", "database", "redis", "cache", "valkey", "keydb",
            "minio", "s3", "storage", "nats", "mq", "messagequeue", "kafka", "rabbitmq",
            "mysql", "mariadb", "mongo", "mongodb", "elasticsearch"
        };

        foreach (var (name, svc) in compose.Services)
        {
            if (svc == null) continue;
            if (infrastructure.Contains(name)) continue;
            // With web publishing ports and api not, web is chosen even when api is declared
            // first.
            if (svc.Ports?.Count > 0) return name;
        }

        foreach (var (name, svc) in compose.Services)
        {
            if (svc == null) continue;
            if (infrastructure.Contains(name)) continue;
            // Second pass: a service with a fixed container_name is passed over here.
            if (string.IsNullOrWhiteSpace(svc.ContainerName)) return name;
        }

        // Last resort is the first key, even if it is infrastructure; Convert's earlier check
        // means Services is never empty here.
        return compose.Services.Keys.First();
    }

    /// <summary>
    /// Topological order with the main service guaranteed last.
    /// Depth-first walk of the depends-on graph; dependencies on unknown services are ignored
    /// and a cycle throws an <see cref="InvalidOperationException"/>.
    /// </summary>
    public static List<string> TopologicalOrder(List<ServiceSpec> specs, string? mainService)
    {
        // Names are keyed without regard to case, so two specs differing only in case make
        // ToDictionary throw.
        var byName = specs.ToDictionary(s => s.ServiceName, StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var onStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        void Visit(string name)
        {
            if (visited.Contains(name)) return;
            // A name still on the stack was reached again through its own dependencies. For
            // example, a → b → a throws naming a.
            if (onStack.Contains(name))
            {
                throw new InvalidOperationException(
                    $"circular dependency detected involving service '{name}'");
            }
            onStack.Add(name);
            if (byName.TryGetValue(name, out var spec))
            {
                // Dependencies on names with no spec, such as a skipped image-less service, are
                // ignored rather than failing.
                foreach (var dep in spec.DependsOn)
                    if (byName.ContainsKey(dep)) Visit(dep);
            }
            onStack.Remove(name);
            visited.Add(name);
            // Post-order: a service is added only after its dependencies. web → api → db yields
            // db, api, web.
            result.Add(name);
        }

        // Roots are visited in spec order, so independent services keep their compose order.
        foreach (var (name, _) in specs.Select(s => (s.ServiceName, s)).ToList())
        {
            // Defer main service to the end unconditionally.
            if (mainService != null && name.Equals(mainService, StringComparison.OrdinalIgnoreCase))
                continue;
            Visit(name);
        }
        // Main comes last only if no other service depends on it; such a dependency adds it
        // earlier, and this Visit then returns at once.
        if (mainService != null && byName.ContainsKey(mainService))
            Visit(mainService);

        return result;
    }
}
