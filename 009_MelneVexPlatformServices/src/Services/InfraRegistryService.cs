/*
 * Keeps a JSON-backed map from service type to InfraDefinition, cached in memory after the first
 * read, and drives each service's container through Docker or, when an IInfraContainerRuntime is
 * registered, through systemd units. Every save goes through SaveDefinitionAsync, which writes the
 * registry file and then pushes credentials into the secret files and the .env file, so connection
 * tests, starts and stops all persist their outcome the same way. EnsureRunningAsync is the
 * central path: ResetAsync and both Apply*UsersAsync methods remove the container and call it to
 * recreate and probe. Containers labelled melnevex.runtime=systemd are controlled by name through
 * the systemd runtime, all others by id through Docker.
 */
using System.Net.Sockets;
using System.Text.Json;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Persists shared-infrastructure definitions (postgres, redis, minio, nats) to
/// data/config/infra-registry.json and exposes the connection-test, ensure-running,
/// stop, reset and restart operations for those services.
/// </summary>
public class InfraRegistryService : IInfraRegistryService
{
    private readonly ILogger<InfraRegistryService> _logger;
    private readonly IInfraConnectionTester _tester;
    /// <summary>
    /// Optional: when null, every container operation returns a failure result or status message
    /// instead of calling Docker. RestartServiceAsync is the exception and dereferences it
    /// directly.
    /// </summary>
    private readonly IDockerRuntimeService? _docker;
    /// <summary>
    /// Optional systemd-backed runtime. When present, EnsureRunningAsync creates new containers
    /// through it, and existing containers labelled melnevex.runtime=systemd are started, stopped,
    /// restarted and removed through it by container name.
    /// </summary>
    private readonly IInfraContainerRuntime? _infraRuntime;
    private readonly IConfiguration _config;
    // Used to resolve optional services: the Postgres 'default' instance refresh after a
    // healthy EnsureRunning, the shared catalog on Reset and the user registries.
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Resolved once in the constructor, so a later change to MelneVex:DataPath in configuration
    /// does not move the registry file.
    /// </summary>
    private readonly string _registryPath;
    /// <summary>
    /// Null until the first LoadAsync. After that it is the single live copy: SaveAsync replaces it
    /// and nothing sets it back to null, so edits made to the file by another process are not seen
    /// until the service restarts.
    /// </summary>
    private Dictionary<string, InfraDefinition>? _cache;

    public InfraRegistryService(
        ILogger<InfraRegistryService> logger,
        IConfiguration config,
        IInfraConnectionTester tester,
        IServiceProvider serviceProvider,
        IDockerRuntimeService? docker = null,
        IInfraContainerRuntime? infraRuntime = null)
    {
        _logger = logger;
        _tester = tester;
        _config = config;
        _serviceProvider = serviceProvider;
        _docker = docker;
        _infraRuntime = infraRuntime;
        // Falls back to /data, giving /data/config/infra-registry.json. ApplyNatsUsersAsync and
        // ApplyRedisUsersAsync read the same key with the same fallback to locate their conf
        // files.
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        _registryPath = Path.Combine(dataPath, "config", "infra-registry.json");
    }

    public async Task<InfraDefinition?> GetDefinitionAsync(string type)
    {
        // The returned dictionary is the shared cache, so a caller that mutates it also mutates
        // what later calls return.
        var all = await LoadAsync();
        // Returns null for an unknown type instead of throwing; the lookup follows the
        // dictionary's own key comparer.
        return all.TryGetValue(type, out var def) ? def : null;
    }

    public async Task SaveDefinitionAsync(string type, InfraDefinition definition)
    {
        // Load, mutate, save is not guarded by a lock, so two concurrent saves work on the same
        // cached dictionary and the last file write wins.
        var all = await LoadAsync();
        // Replaces any existing entry outright; fields of the old definition are not merged into
        // the new one.
        all[type] = definition;
        // The registry file is written before the credential syncs, so if a sync fails the
        // definition is still persisted; both sync helpers log and swallow their own errors.
        await SaveAsync(all);
        _logger.LogInformation("[InfraRegistry] Saved definition for {Type}: image={Image}, port={Port}",
            type, definition.Image, definition.Port);

        // Sync the freshly saved password to the canonical secret file so
        // PlatformSecrets.Resolve() picks it up on the next read.
        SyncPasswordToSecretFile(type, definition);

        // Sync critical credentials back to the .env file immediately so the new values
        // survive the next service restart.
        SyncToEnvFile(type, definition);
    }

    /// <summary>
    /// Writes the just-saved password to the canonical secret file. Idempotent — overwriting
    /// the same value is harmless. Logs and swallows on failure so a registry save isn't
    /// blocked by a permissions issue on the secrets dir.
    /// </summary>
    private void SyncPasswordToSecretFile(string type, InfraDefinition definition)
    {
        // A definition without environment variables has nothing to sync. The null-conditional
        // also tolerates a null definition even though callers pass a non-null one.
        if (definition?.EnvironmentVariables == null) return;
        try
        {
            // Only the four types with credentials are handled; mongodb, rabbitmq or any other
            // type falls through the switch and writes nothing.
            switch (type)
            {
                case "postgres":
                    // An empty or missing password is skipped, so saving a definition with a blank
                    // password never blanks the secret file.
                    if (definition.EnvironmentVariables.TryGetValue("POSTGRES_PASSWORD", out var pgPw)
                        && !string.IsNullOrEmpty(pgPw))
                    {
                        PlatformSecrets.WritePostgresPassword(_config, pgPw, _logger);
                    }
                    break;
                case "redis":
                    if (definition.EnvironmentVariables.TryGetValue("REDIS_PASSWORD", out var redisPw)
                        && !string.IsNullOrEmpty(redisPw))
                    {
                        PlatformSecrets.WriteRedisPassword(_config, redisPw, _logger);
                    }
                    break;
                case "minio":
                    // MinIO user and password are written independently: a definition carrying
                    // only MINIO_ROOT_PASSWORD still updates the password file and leaves the user
                    // file as it was.
                    if (definition.EnvironmentVariables.TryGetValue("MINIO_ROOT_USER", out var mu)
                        && !string.IsNullOrEmpty(mu))
                    {
                        PlatformSecrets.WriteMinioRootUser(_config, mu, _logger);
                    }
                    if (definition.EnvironmentVariables.TryGetValue("MINIO_ROOT_PASSWORD", out var mp)
                        && !string.IsNullOrEmpty(mp))
                    {
                        PlatformSecrets.WriteMinioRootPassword(_config, mp, _logger);
                    }
                    break;
                case "nats":
                    if (definition.EnvironmentVariables.TryGetValue("NATS_TOKEN", out var np)
                        && !string.IsNullOrEmpty(np))
                    {
                        PlatformSecrets.WriteNatsToken(_config, np, _logger);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failure here stops the remaining writes for this type, since the try surrounds the
            // whole switch, but it is logged only and never fails the save.
            _logger.LogWarning(ex,
                "[InfraRegistry] Failed to sync {Type} password to canonical secret file. " +
                "Subsequent connection tests may fail with 28P01 (PG) / NOAUTH (Redis) / " +
                "SignatureDoesNotMatch (MinIO) / unauthorized (NATS) until the next save.", type);
        }
    }

    /// <summary>
    /// Writes the just-saved credentials to the platform .env file: existing keys are
    /// replaced in place, missing keys are appended. Empty values are never written.
    /// Skips the sync when the .env file does not exist.
    /// </summary>
    private void SyncToEnvFile(string type, InfraDefinition definition)
    {
        if (definition?.EnvironmentVariables == null) return;
        try
        {
            // The .env location comes from PlatformEnvFile; this method only updates an existing
            // file and never creates one.
            var envPath = PlatformEnvFile.ResolvePath(_config);
            if (!File.Exists(envPath))
            {
                _logger.LogWarning(
                    "[InfraRegistry] .env not found at {Path} — skipping env sync for {Type}. " +
                    "Credential changes will not survive the next service restart unless this file is written.",
                    envPath, type);
                return;
            }

            // The user is resolved for every type but only used by the postgres branch; a blank
            // POSTGRES_USER becomes "postgres", matching RefreshPostgresDefaultInstance.
            var newPgUser = definition.EnvironmentVariables.GetValueOrDefault("POSTGRES_USER");
            if (string.IsNullOrWhiteSpace(newPgUser)) newPgUser = "postgres";

            // Each service maps to pairs of .env keys: the double-underscore form used by .NET
            // configuration binding and the plain upper-case form. A missing value becomes "",
            // which the loop below treats as "do not write".
            var updates = type switch
            {
                "postgres" => new[]
                {
                    ("Postgres__DefaultUser",  newPgUser),
                    ("POSTGRES_USER",          newPgUser),  // direct compat
                    ("Postgres__DefaultPassword",
                        definition.EnvironmentVariables.GetValueOrDefault("POSTGRES_PASSWORD") ?? ""),
                    ("POSTGRES_PASSWORD",
                        definition.EnvironmentVariables.GetValueOrDefault("POSTGRES_PASSWORD") ?? ""),
                },
                "redis" => new[]
                {
                    ("Redis__DefaultPassword",
                        definition.EnvironmentVariables.GetValueOrDefault("REDIS_PASSWORD") ?? ""),
                    ("REDIS_PASSWORD",
                        definition.EnvironmentVariables.GetValueOrDefault("REDIS_PASSWORD") ?? ""),
                },
                "minio" => new[]
                {
                    ("Infrastructure__Minio__RootUser",
                        definition.EnvironmentVariables.GetValueOrDefault("MINIO_ROOT_USER") ?? ""),
                    ("Infrastructure__Minio__RootPassword",
                        definition.EnvironmentVariables.GetValueOrDefault("MINIO_ROOT_PASSWORD") ?? ""),
                    // Direct env-var compat (same shape as Postgres/Redis)
                    ("MINIO_ROOT_USER",
                        definition.EnvironmentVariables.GetValueOrDefault("MINIO_ROOT_USER") ?? ""),
                    ("MINIO_ROOT_PASSWORD",
                        definition.EnvironmentVariables.GetValueOrDefault("MINIO_ROOT_PASSWORD") ?? ""),
                },
                "nats" => new[]
                {
                    ("Nats__Url", $"nats://127.0.0.1:{NatsPort(definition)}"),
                    ("NATS_URL", $"nats://127.0.0.1:{NatsPort(definition)}"),
                    ("Nats__Token",
                        definition.EnvironmentVariables.GetValueOrDefault("NATS_TOKEN") ?? ""),
                    ("NATS_TOKEN",
                        definition.EnvironmentVariables.GetValueOrDefault("NATS_TOKEN") ?? ""),
                    ("Nats__User", NatsServiceUser),
                    ("NATS_USER", NatsServiceUser),
                    ("Nats__Password",
                        PlatformSecrets.ResolveNatsAdminPassword(_config, _logger) ?? ""),
                    ("NATS_PASSWORD",
                        PlatformSecrets.ResolveNatsAdminPassword(_config, _logger) ?? ""),
                },
                _ => Array.Empty<(string, string)>()
            };

            // Unknown types get an empty array and leave the file untouched.
            if (updates.Length == 0) return;

            // Rewrites the file line by line in memory; the file is written back only when a line
            // was replaced or keys were appended.
            var lines = File.ReadAllLines(envPath);
            var changed = false;
            // Collects every key already in the file, including keys whose update value is empty,
            // so such keys are neither replaced nor appended.
            var presentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Length; i++)
            {
                // Leading whitespace is ignored for matching, but a replaced line is rewritten
                // without its indentation.
                var trimmed = lines[i].TrimStart();
                // Comment lines and blank lines are kept verbatim and never matched, so a
                // commented-out "#REDIS_PASSWORD=..." stays commented and the key is appended as a
                // new line.
                if (trimmed.StartsWith("#") || string.IsNullOrEmpty(trimmed)) continue;

                var eq = trimmed.IndexOf('=');
                // The key is the text before the first '='; a line without '=' counts as a key by
                // itself. For "POSTGRES_USER=app" the key is POSTGRES_USER.
                var key = eq > 0 ? trimmed.Substring(0, eq) : trimmed;
                if (!string.IsNullOrEmpty(key)) presentKeys.Add(key);

                foreach (var (envKey, value) in updates)
                {
                    // Matching is case-insensitive and requires "key=" immediately, so
                    // "POSTGRES_USER = app" with spaces around '=' is not matched and is left as
                    // it is.
                    if (!string.IsNullOrEmpty(value)
                        && trimmed.StartsWith(envKey + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole line is replaced with the canonical key casing, e.g.
                        // "postgres_password=old" becomes "POSTGRES_PASSWORD=new". Any inline
                        // comment on that line is dropped.
                        lines[i] = $"{envKey}={value}";
                        changed = true;
                        // Only the first matching update applies to a line; the keys in each
                        // type's list are distinct, so no second one could match anyway.
                        break;
                    }
                }
            }

            // Keys not seen anywhere in the file and with a non-empty value are appended. For
            // redis with REDIS_PASSWORD set and only REDIS_PASSWORD already present, this yields
            // just Redis__DefaultPassword=... .
            var missing = updates
                .Where(u => !string.IsNullOrEmpty(u.Item2) && !presentKeys.Contains(u.Item1))
                .Select(u => $"{u.Item1}={u.Item2}")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (missing.Count > 0)
            {
                // Appended lines go at the end of the file in the order of the update list.
                lines = lines.Concat(missing).ToArray();
                changed = true;
            }

            if (changed)
            {
                // Written even when a replaced line holds the same value it had, since any match
                // sets changed.
                File.WriteAllLines(envPath, lines);
                _logger.LogInformation(
                    "[InfraRegistry] Synced {Type} credentials to .env ({Path})",
                    type, envPath);
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed so a file-permission error on .env never fails the registry
            // save that triggered it.
            _logger.LogWarning(ex,
                "[InfraRegistry] Failed to sync {Type} credentials to .env. " +
                "PlatformSecrets.Resolve() may return stale values from .env until " +
                "manually updated.", type);
        }
    }

    /// <summary>
    /// The NATS service user written to the env file.
    /// </summary>
    private const string NatsServiceUser = "melnevex";

    /// <summary>The group applied to host bind-mount directories.</summary>
    private const string FsGroup = "melnevex-apps";

    public async Task<Dictionary<string, InfraDefinition>> GetAllDefinitionsAsync()
    {
        // Returns the live cached dictionary, not a copy.
        return await LoadAsync();
    }

    public bool IsDefined(string type)
    {
        // True when the cache already holds the type. Otherwise any existing registry file counts
        // as defined, without reading it or looking for this type.
        if (_cache?.ContainsKey(type) == true) return true;
        return File.Exists(_registryPath);
    }

    public async Task RemoveDefinitionAsync(string type)
    {
        // Removing a type that is not present is a no-op, but the file is still rewritten.
        var all = await LoadAsync();
        all.Remove(type);
        // Only the registry entry is removed; the container, volume, secret files and .env lines
        // stay as they are.
        await SaveAsync(all);
    }

    public async Task<InfraValidationResult> TestConnectionAsync(
        string serviceType,
        InfraDefinition definition,
        Action<string>? onLog = null,
        CancellationToken ct = default)
    {
        // Argument checks throw instead of returning a failed result, unlike the other operations,
        // which report failures through InfraValidationResult.
        if (string.IsNullOrEmpty(serviceType)) throw new ArgumentException("serviceType is required", nameof(serviceType));
        if (definition is null) throw new ArgumentNullException(nameof(definition));

        onLog?.Invoke($"[registry] starting validation for {serviceType}");

        // Only postgres, redis, minio and nats have testers. mongodb and rabbitmq are in Types.All
        // but throw here before anything is saved.
        var result = serviceType switch
        {
            Types.Postgres => await _tester.TestPostgresAsync(definition, onLog, ct),
            Types.Redis => await _tester.TestRedisAsync(definition, onLog, ct),
            Types.Minio => await _tester.TestMinioAsync(definition, onLog, ct),
            Types.Nats => await _tester.TestNatsAsync(definition, onLog, ct),
            _ => throw new ArgumentException($"Unknown service type '{serviceType}'. Expected one of: {string.Join(", ", new[] { Types.Postgres, Types.Redis, Types.Minio, Types.Nats })}", nameof(serviceType))
        };

        // Persist validation outcome onto the definition
        definition.LastValidatedAt = DateTime.UtcNow;
        // The outcome is written onto the caller's definition instance, so the caller sees
        // LastValidated* and IsRunning change even before the save completes.
        definition.LastValidationStatus = result.Passed ? ValidationStatusPassed : ValidationStatusFailed;
        definition.LastValidationError = result.Passed ? null : result.Error;
        // IsRunning reflects the probe only: a running container whose probe fails is recorded as
        // not running.
        definition.IsRunning = result.Passed;

        // Goes through the full save path, so every connection test also re-syncs the secret files
        // and .env from this definition.
        await SaveDefinitionAsync(serviceType, definition);

        _logger.LogInformation(
            "InfraRegistry: validation for {ServiceType} finished in {DurationMs}ms (passed={Passed})",
            serviceType, result.DurationMs, result.Passed);

        onLog?.Invoke($"[registry] validation finished: passed={result.Passed} in {result.DurationMs}ms");
        // The result is returned unchanged; EnsureRunningAsync adds its own Detail with a record
        // 'with' copy.
        return result;
    }

    /// <summary>
    /// These strings are what LastValidationStatus holds after a test or failure; ResetAsync and
    /// the Apply*UsersAsync methods set it back to null.
    /// </summary>
    public const string ValidationStatusPassed = "passed";
    public const string ValidationStatusFailed = "failed";

    public async Task<InfraValidationResult> EnsureRunningAsync(
        string serviceType,
        InfraDefinition definition,
        Action<string>? onLog = null,
        CancellationToken ct = default)
    {
        // Unlike TestConnectionAsync, serviceType is not checked here; an unknown type only throws
        // later, from the probe, and is caught by the outer catch.
        if (definition is null) throw new ArgumentNullException(nameof(definition));

        onLog?.Invoke($"[registry] EnsureRunning({serviceType}) start");

        // Sync creds to .env before asserting runtime state so a service restart sees
        // the new values.
        SyncPasswordToSecretFile(serviceType, definition);
        // Both syncs run even for host-native services and even when the container later fails to
        // start.
        SyncToEnvFile(serviceType, definition);

        // host-native services (e.g. system NATS on :4222) are not container-managed.
        // The probe half still runs: it confirms the host service is reachable.
        // A failed probe is informational — the operator owns starting the host service.
        if (string.Equals(definition.Type, "host-native", StringComparison.OrdinalIgnoreCase))
        {
            onLog?.Invoke($"[registry] {serviceType} is host-native — skipping container start, running probe");
            // The probe also saves the definition through TestConnectionAsync, so host-native
            // status is persisted the same way as container status.
            var hostProbe = await TestConnectionAsync(serviceType, definition, onLog, ct);
            // A failed host probe is returned as a failed result, with Detail marking it as
            // host-native so the caller can tell it apart from a container failure.
            return hostProbe with { Detail = $"host-native service; probe passed={hostProbe.Passed}" };
        }

        if (_docker is null)
        {
            var noDocker = $"Cannot start the container: the platform's container runtime is not available. Fix: ensure docker (or podman) is installed and the melnevex service can reach its socket.";
            _logger.LogError("[InfraRegistry] {Err}", noDocker);
            onLog?.Invoke($"[registry] {noDocker}");
            // The missing runtime is recorded on the definition so the UI shows the reason; the
            // DurationMs of 0 marks that no probe ran.
            definition.IsRunning = false;
            definition.LastValidatedAt = DateTime.UtcNow;
            definition.LastValidationStatus = ValidationStatusFailed;
            definition.LastValidationError = noDocker;
            await SaveDefinitionAsync(serviceType, definition);
            return new InfraValidationResult(false, noDocker, 0, "container runtime not available");
        }

        // Any exception escaping the steps below, including cancellation, is turned by the outer
        // catch into a saved failed status and a failed result.
        try
        {
            // 0. The containers join a shared bridge network so app containers can resolve
            //    them by name. Ensured here before the container is created or checked.
            const string sharedNet = "melnevex_private_lan";
            // Network creation failures are logged and ignored; if the network is missing
            // afterwards, the create step or the network check in 4b reports it.
            try
            {
                // CreateNetworkAsync is read as "created now": false means it already existed and
                // nothing is logged.
                if (await _docker.CreateNetworkAsync(sharedNet, ct))
                {
                    _logger.LogInformation("[InfraRegistry] created shared network {Network}", sharedNet);
                    onLog?.Invoke($"[registry] shared network {sharedNet} created");
                }
            }
            catch (Exception netEx)
            {
                _logger.LogWarning(netEx, "[InfraRegistry] ensure shared network {Network} failed", sharedNet);
                onLog?.Invoke($"[registry] shared network ensure failed: {netEx.Message}");
            }

            // Defaults to melnevex-<type>, e.g. melnevex-postgres. StopAsync, ResetAsync and the
            // Apply*UsersAsync methods derive the name the same way so they find the same
            // container.
            var containerName = string.IsNullOrEmpty(definition.ContainerName)
                ? $"melnevex-{serviceType}"
                : definition.ContainerName;

            // Retry loop: a container that fails to start, is not running, or is not on the
            // shared network is removed and re-created with the canonical spec derived from
            // the definition. This recovers from legacy state without forcing the user to
            // click Reset.
            string containerId = "";
            // healthy is set only after a passing probe, so lastProbe is non-null whenever healthy
            // is true.
            bool healthy = false;
            // Remembers which runtime owns the current container so the removals in steps 4 and 4b
            // go through the same runtime that created or started it.
            bool viaSystemd = false;
            InfraValidationResult? lastProbe = null;
            // At most three passes. Each 'continue' below removes the container first, so the next
            // pass takes the create branch. A failed probe exits the loop after one pass.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                onLog?.Invoke($"[registry] ensure-running attempt {attempt}/3");

                // 1. Look for an existing container exactly matching containerName.
                //    ListContainersAsync filters by substring so we re-check exact match.
                var existing = await _docker.ListContainersAsync(
                    labelFilter: null,
                    nameFilter: containerName,
                    includeStopped: true,
                    ct);
                // The name filter matches substrings, so melnevex-redis would also list
                // melnevex-redis-old. The exact, case-sensitive comparison after stripping Docker's
                // leading '/' picks the one container.
                var match = existing.FirstOrDefault(c =>
                    c.Name.TrimStart('/').Equals(containerName, StringComparison.Ordinal));

                if (match is not null)
                {
                    onLog?.Invoke($"[registry] found container {ShortId(match.Id)} state={match.State}");
                    containerId = match.Id;
                    // A systemd label is ignored when no systemd runtime is registered; the
                    // container is then driven through Docker directly.
                    viaSystemd = IsSystemdManaged(match) && _infraRuntime is not null;

                    // 2. If stopped, start it. If it fails to start, the container is
                    //    unrecoverable — drop it and let the next attempt create it from
                    //    the canonical spec.
                    if (!string.Equals(match.State, "running", StringComparison.OrdinalIgnoreCase))
                    {
                        onLog?.Invoke($"[registry] starting existing container {ShortId(match.Id)}");
                        try
                        {
                            // The systemd calls use CancellationToken.None so a cancelled request
                            // cannot interrupt a unit operation half way.
                            if (viaSystemd)
                                await _infraRuntime!.StartAsync(containerName, CancellationToken.None);
                            else
                                await _docker.StartContainerAsync(containerId, ct);
                        }
                        catch (Exception startEx)
                        {
                            onLog?.Invoke($"[registry] start failed for {ShortId(match.Id)}: {startEx.Message} — removing and recreating with canonical spec");
                            _logger.LogWarning(startEx,
                                "[InfraRegistry] StartContainerAsync failed for {Container} ({Name}); treating as broken-state and removing so the next iteration can apply the canonical spec",
                                ShortId(match.Id), containerName);
                            try
                            {
                                if (viaSystemd)
                                    await _infraRuntime!.RemoveAsync(containerName, CancellationToken.None);
                                else
                                    await _docker.RemoveContainerAsync(containerId, force: true, removeVolumes: false, ct);
                            }
                            catch (Exception removeEx)
                            {
                                // A failed removal is only logged; the next pass finds the same
                                // container again and tries to start it again.
                                onLog?.Invoke($"[registry] remove of broken container {ShortId(match.Id)} failed: {removeEx.Message}");
                            }
                            // Clearing the id keeps later steps from acting on the removed
                            // container.
                            containerId = "";
                            continue; // next attempt — will create from spec
                        }
                    }
                }
                else
                {
                    // 3. Create from definition.
                    onLog?.Invoke($"[registry] creating container '{containerName}' from image '{definition.Image}'");

                    // Bind mounts go directly in Docker HostConfig.Binds (no separate volume-create needed).
                    // Create host dirs if they don't exist yet, then mount them in-container.
                    if (definition.VolumeKind == StorageKind.Bind)
                    {
                        // Host directories are created and permissioned before the container
                        // exists so the container never starts against a missing mount source.
                        foreach (var mount in definition.VolumeMounts ?? new List<string>())
                        {
                            // Takes the host side of "host:container[:mode]", e.g.
                            // "/srv/pg:/var/lib/postgresql/data" gives "/srv/pg". Relative paths
                            // and volume names such as "pgdata:/data" are skipped by the next
                            // check.
                            var hostPath = mount.Split(':', 2)[0];
                            if (string.IsNullOrEmpty(hostPath) || !hostPath.StartsWith('/')) continue;
                            if (!Directory.Exists(hostPath))
                            {
                                onLog?.Invoke($"[registry] creating host mount dir {hostPath}");
                                Directory.CreateDirectory(hostPath);
                            }
                            // Runs on every create, existing directories included, so permissions
                            // are reapplied each time the container is re-created.
                            ApplyFsGroupPermissions(hostPath, onLog);
                        }
                    }
                    else
                    {
                        // NamedVolume: create volume before creating the container.
                        var volName = VolumeName(serviceType);
                        // Creating a volume that already exists is not an error; the boolean only
                        // changes the log line, so existing data is reused.
                        var volCreated = await _docker.CreateVolumeAsync(volName, ct);
                        onLog?.Invoke(volCreated ? $"[registry] created named volume '{volName}'" : $"[registry] named volume '{volName}' already exists");

                        // Redis: volume mounted at /data but data dir belongs to root (uid 0).
                        // The redis-server process runs as uid 999 and can't write to /data without
                        // ownership. Run a one-shot init container to chown the volume at the Docker
                        // level.
                        if (serviceType == "redis")
                        {
                            onLog?.Invoke("[registry] initializing redis data volume ownership (uid 999)");
                            // Runs only on this create branch with a named volume, so a container
                            // found already in place skips the chown.
                            var chownResult = await _docker.RunOneShotAsync(
                                definition.Image,
                                namedVolumes: new[] { $"{volName}:/data" },
                                bindMounts: Array.Empty<string>(),
                                command: new[] { "sh", "-c", "chown -R 999:999 /data 2>/dev/null || true" },
                                onLog: onLog,
                                ct: ct);
                            // A failed chown is a warning only; creation continues and a resulting
                            // start failure shows up in steps 4 or 5.
                            if (!chownResult.Success)
                                onLog?.Invoke($"[registry] WARNING: redis volume ownership init failed — redis may fail to start if the volume was written by another uid");
                        }
                    }

                    var ports = BuildPortMappings(definition);
                    // Every definition variable is passed as KEY=VALUE; a missing dictionary gives
                    // an empty list.
                    var envList = (definition.EnvironmentVariables ?? new Dictionary<string, string>())
                        .Select(kv => $"{kv.Key}={kv.Value}")
                        .ToList();
                    DockerContainerSpec spec;
                    try
                    {
                        // The redis password is resolved through PlatformSecrets, not from the
                        // definition, and is used only when the definition has no Command.
                        spec = BuildContainerSpec(definition, serviceType, containerName, ports, envList,
                            redisRequirepass: serviceType == "redis" ? PlatformSecrets.ResolveRedisPassword(_config, _logger) : null);
                    }
                    catch (Exception specEx)
                    {
                        // An invalid spec is persisted as a failure and returned at once, without
                        // retrying, since the next pass would build the same spec.
                        var msg = $"Invalid container spec for {serviceType}: {specEx.Message}";
                        onLog?.Invoke($"[registry] {msg}");
                        definition.IsRunning = false;
                        definition.LastValidatedAt = DateTime.UtcNow;
                        definition.LastValidationStatus = ValidationStatusFailed;
                        definition.LastValidationError = msg;
                        await SaveDefinitionAsync(serviceType, definition);
                        return new InfraValidationResult(false, msg, 0, "invalid spec");
                    }

                    // When a systemd runtime is registered, new containers are always created
                    // through it, whatever runtime managed the container being replaced.
                    if (_infraRuntime is not null)
                    {
                        // systemd-first — write a unit for the container and start it.
                        viaSystemd = true;
                        // CreateAndStartAsync both creates and starts, so no separate start call
                        // follows on this branch.
                        var sysAttempt = await _infraRuntime.CreateAndStartAsync(spec, ct);
                        if (!sysAttempt.Success)
                        {
                            var failureSys = $"create failed (systemd): {sysAttempt.Diagnostic ?? "unknown"}";
                            onLog?.Invoke($"[registry] {failureSys}");
                            definition.IsRunning = false;
                            definition.LastValidatedAt = DateTime.UtcNow;
                            definition.LastValidationStatus = ValidationStatusFailed;
                            definition.LastValidationError = failureSys;
                            await SaveDefinitionAsync(serviceType, definition);
                            return new InfraValidationResult(false, failureSys, 0, "create-failed");
                        }
                        // On the systemd path the "id" holds the container name reported by the
                        // runtime; the inspect and removal steps below use that value.
                        containerId = sysAttempt.ContainerName!;
                        onLog?.Invoke($"[registry] container created (systemd) name={containerName} — unit started");
                    }
                    else
                    {
                        viaSystemd = false;
                        // Creation and start are separate Docker calls. An exception from
                        // StartContainerAsync is not caught in the loop; it reaches the outer
                        // catch and ends EnsureRunning.
                        var createAttempt = await _docker.CreateContainerAsync(spec, ct);
                        if (!createAttempt.Success)
                        {
                            var failure = $"create failed: {createAttempt.Diagnostic ?? "unknown"}";
                            onLog?.Invoke($"[registry] {failure}");
                            definition.IsRunning = false;
                            definition.LastValidatedAt = DateTime.UtcNow;
                            definition.LastValidationStatus = ValidationStatusFailed;
                            definition.LastValidationError = failure;
                            await SaveDefinitionAsync(serviceType, definition);
                            return new InfraValidationResult(false, failure, 0, "create-failed");
                        }

                        containerId = createAttempt.ContainerId!;
                        onLog?.Invoke($"[registry] container created id={ShortId(containerId)} — starting");
                        await _docker.StartContainerAsync(containerId, ct);
                    }
                }

                // Don't block forever on a still-starting service. Small grace before
                // probing; postgres / redis / nats cold-boot in <2s.
                try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
                catch (OperationCanceledException) { /* user navigated; fall through to probe */ }

                // 4. Verify the container is really running; if not, remove it and recreate
                //    it on the next attempt.
                var inspect = await _docker.InspectContainerAsync(containerId, ct);
                // A container that vanished (null inspect) counts as not running and goes through
                // the same remove-and-recreate step.
                var isRunning = inspect is not null && string.Equals(inspect.State, "running", StringComparison.OrdinalIgnoreCase);
                if (!isRunning)
                {
                    onLog?.Invoke($"[registry] container {ShortId(containerId)} state={inspect?.State ?? "missing"} — removing and recreating");
                    // Removal failures here are not caught, so an exception ends EnsureRunning
                    // through the outer catch.
                    if (viaSystemd && _infraRuntime is not null)
                        await _infraRuntime.RemoveAsync(containerName, CancellationToken.None);
                    else
                        await _docker.RemoveContainerAsync(containerId, force: true, removeVolumes: false, ct);
                    containerId = "";
                    continue; // next attempt
                }

                // 4b. Is the container on the shared network? An older build (or a manual
                //     docker run) may have left it on the default "bridge" network, which means
                //     app containers joined to the shared network can't see it by DNS name.
                //     If missing, recreate.
                if (Types.All.Contains(serviceType) && inspect?.NetworkSettings is not null && !inspect.NetworkSettings.ContainsKey("melnevex_private_lan"))
                {
                    onLog?.Invoke($"[registry] container {ShortId(containerId)} is not on " +
                                  $"'{"melnevex_private_lan"}' — removing and recreating " +
                                  $"with current spec so app containers can resolve it by DNS name");
                    _logger.LogWarning(
                        "[InfraRegistry] Container {Name} ({Id}) is not on network {Network}; removing so the next iteration recreates it with the canonical spec",
                        containerName, ShortId(containerId), "melnevex_private_lan");
                    if (viaSystemd && _infraRuntime is not null)
                        await _infraRuntime.RemoveAsync(containerName, CancellationToken.None);
                    else
                        await _docker.RemoveContainerAsync(containerId, force: true, removeVolumes: false, ct);
                    containerId = "";
                    continue; // next attempt
                }

                // 5. Probe connectivity.
                lastProbe = await TestConnectionAsync(serviceType, definition, onLog, ct);
                // A passing probe is the only way to set healthy; the probe itself has already
                // saved the outcome onto the definition.
                if (lastProbe.Passed)
                {
                    healthy = true;
                    break;
                }

                // A failed probe is not retried: the container is left running and the loop ends.
                onLog?.Invoke($"[registry] probe failed on attempt {attempt}: {lastProbe.Error} — container left running, marked unhealthy");
                // Don't remove — likely a config issue with the spec, not stale state.
                // The user can inspect logs and fix the spec; or use Reset to start fresh.
                break;
            }

            // Three removed-and-recreated passes without a probe leave lastProbe null, so the
            // generic timeout message is returned. That path does not save a new status here.
            if (!healthy)
            {
                var err = lastProbe?.Error ?? "service did not become reachable within the timeout";
                onLog?.Invoke($"[registry] EnsureRunning FAILED: {err}");
                return lastProbe ?? new InfraValidationResult(false, err, 0, "no probe result");
            }

            onLog?.Invoke($"[registry] EnsureRunning({serviceType}) OK");

            // Now that the container is healthy, register/refresh the Postgres 'default'
            // connection so it agrees with the saved credentials.
            if (healthy && string.Equals(serviceType, Types.Postgres, StringComparison.OrdinalIgnoreCase))
            {
                // Only after a healthy postgres start; failures inside are reported but do not
                // change the successful result.
                RefreshPostgresDefaultInstance(definition, onLog);
            }

            // The probe result is copied with a new Detail; Passed, Error and DurationMs come from
            // the probe.
            return lastProbe! with { Detail = $"container '{containerName}' running; probe passed" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[InfraRegistry] EnsureRunning({ServiceType}) threw", serviceType);
            var err = ex.Message;
            onLog?.Invoke($"[registry] EnsureRunning threw: {err}");
            // The exception message becomes the saved error. The save itself can throw, and would
            // then escape EnsureRunningAsync.
            definition.IsRunning = false;
            definition.LastValidatedAt = DateTime.UtcNow;
            definition.LastValidationStatus = ValidationStatusFailed;
            definition.LastValidationError = err;
            await SaveDefinitionAsync(serviceType, definition);
            return new InfraValidationResult(false, err, 0, "exception");
        }
    }

    /// <summary>
    /// Registers or refreshes the Postgres 'default' instance after a successful
    /// EnsureRunning. A failure is logged and reported but does not fail EnsureRunning —
    /// the container itself is fine.
    /// </summary>
    private void RefreshPostgresDefaultInstance(InfraDefinition definition, Action<string>? onLog)
    {
        try
        {
            // Resolved from the root provider on each call instead of being injected, so a host
            // without IPostgresService skips this step.
            var pg = _serviceProvider.GetService(typeof(IPostgresService)) as IPostgresService;
            if (pg is null)
            {
                _logger.LogDebug("[InfraRegistry] IPostgresService not registered — skipping default-instance refresh");
                return;
            }

            var resolvedUser = definition.EnvironmentVariables?.GetValueOrDefault("POSTGRES_USER");
            // Mirrors SyncToEnvFile: a blank user becomes "postgres".
            if (string.IsNullOrWhiteSpace(resolvedUser)) resolvedUser = "postgres";
            var resolvedPassword = definition.EnvironmentVariables?.GetValueOrDefault("POSTGRES_PASSWORD");
            // An empty definition password falls back to the stored secret, so the refreshed
            // instance still authenticates when only the secret file holds the password.
            if (string.IsNullOrEmpty(resolvedPassword))
                resolvedPassword = PlatformSecrets.ResolvePostgresPassword(_config, _logger);

            const string postgresHost = "127.0.0.1";
            var postgresPort = definition.Port > 0 ? definition.Port : Types.Defaults[Types.Postgres].Port;
            pg.RefreshDefaultInstance(postgresHost, postgresPort, resolvedUser, resolvedPassword ?? "");
            _logger.LogInformation(
                "[InfraRegistry] Registered/refreshed Postgres 'default' instance from successful probe: host={Host}:{Port} user={User}",
                postgresHost, postgresPort, resolvedUser);
        }
        catch (Exception pgEx)
        {
            _logger.LogWarning(pgEx, "[InfraRegistry] Failed to refresh Postgres 'default' instance after successful EnsureRunning");
            onLog?.Invoke($"[registry] WARNING: postgres default-instance refresh failed: {pgEx.Message}");
        }
    }

    public async Task<InfraValidationResult> StopAsync(
        string serviceType,
        InfraDefinition definition,
        Action<string>? onLog = null,
        CancellationToken ct = default)
    {
        // As in EnsureRunningAsync, the service type itself is not validated.
        if (definition is null) throw new ArgumentNullException(nameof(definition));

        onLog?.Invoke($"[registry] Stop({serviceType}) start");

        // Host-native services (e.g. a system NATS on :4222) are not container-managed.
        // The platform can't stop the host process via the Docker runtime, so we report
        // it back as a non-destructive error and let the operator do it manually.
        if (string.Equals(definition.Type, "host-native", StringComparison.OrdinalIgnoreCase))
        {
            onLog?.Invoke($"[registry] {serviceType} is host-native — the platform does not control the host process");
            // Recorded as a failed validation so the UI shows the reason; the host process itself
            // is left untouched.
            definition.IsRunning = false;
            definition.LastValidatedAt = DateTime.UtcNow;
            definition.LastValidationStatus = ValidationStatusFailed;
            definition.LastValidationError = "host-native service is not managed by the platform";
            await SaveDefinitionAsync(serviceType, definition);
            return new InfraValidationResult(false,
                $"host-native service is not managed by the platform — stop the host service manually (e.g. sudo systemctl stop <service>)",
                0, "host-native");
        }

        if (_docker is null)
        {
            // Unlike EnsureRunningAsync, a missing runtime here is not saved onto the definition.
            var noDocker = "Cannot stop the container: the platform's container runtime is not available.";
            _logger.LogError("[InfraRegistry] {Err}", noDocker);
            onLog?.Invoke($"[registry] {noDocker}");
            return new InfraValidationResult(false, noDocker, 0, "no runtime");
        }

        try
        {
            var containerName = string.IsNullOrEmpty(definition.ContainerName)
                ? $"melnevex-{serviceType}"
                : definition.ContainerName;

            var existing = await _docker.ListContainersAsync(
                labelFilter: null,
                nameFilter: containerName,
                includeStopped: true,
                ct);
            // Same exact-name filter as EnsureRunningAsync, over Docker's substring listing.
            var match = existing.FirstOrDefault(c =>
                c.Name.TrimStart('/').Equals(containerName, StringComparison.Ordinal));

            // A missing container still saves IsRunning=false, so the registry stops reporting a
            // container that no longer exists.
            if (match is null)
            {
                onLog?.Invoke($"[registry] no container named '{containerName}' found");
                definition.IsRunning = false;
                await SaveDefinitionAsync(serviceType, definition);
                return new InfraValidationResult(false, $"no container named '{containerName}' exists", 0, "not-found");
            }

            onLog?.Invoke($"[registry] stopping container {ShortId(match.Id)}");
            bool gracefulStopped;
            // The systemd stop is reported as graceful whenever it returns without throwing; the
            // Docker stop reports its own result after the 10-second timeout.
            if (IsSystemdManaged(match) && _infraRuntime is not null)
            {
                await _infraRuntime.StopAsync(containerName, CancellationToken.None);
                gracefulStopped = true;
            }
            else
            {
                gracefulStopped = await _docker.StopContainerAsync(match.Id, timeoutSeconds: 10, ct);
            }
            onLog?.Invoke($"[registry] container {ShortId(match.Id)} stopped gracefully={gracefulStopped}");

            definition.IsRunning = false;
            await SaveDefinitionAsync(serviceType, definition);

            // Success is returned even when the Docker stop was not graceful; the stop mode only
            // reaches the log line.
            return new InfraValidationResult(true, null, 0, $"stopped '{containerName}'");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[InfraRegistry] Stop({ServiceType}) threw", serviceType);
            onLog?.Invoke($"[registry] Stop threw: {ex.Message}");
            return new InfraValidationResult(false, ex.Message, 0, "exception");
        }
    }

    /// <summary>
    /// force skips only the dependent-app check; the host-native and runtime checks still apply.
    /// </summary>
    public async Task<InfraValidationResult> ResetAsync(
        string serviceType,
        InfraDefinition definition,
        Action<string>? onLog = null,
        CancellationToken ct = default,
        bool force = false)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));

        onLog?.Invoke($"[registry] Reset({serviceType}) start — all data will be lost");

        // Host-native services (e.g. system NATS :4222) must not go through the
        // container path or the named volume path — there is nothing to remove on
        // the docker side. Bail early with an informational error instead.
        if (string.Equals(definition.Type, "host-native", StringComparison.OrdinalIgnoreCase))
        {
            // Host-native services are refused before the safety check, so nothing is resolved or
            // removed for them.
            var msg = $"{serviceType} is host-native — Reset is only for container-managed services";
            onLog?.Invoke($"[registry] {msg}");
            return new InfraValidationResult(false, msg, 0, "host-native not resettable");
        }

        // Safety enforcement: check if dependent apps exist before allowing reset
        // unless force=true is explicitly provided (for cleanup operations)
        if (!force)
        {
            // A scope is created because the catalog is resolved as a scoped service; it is
            // disposed when this block ends.
            using var scope = _serviceProvider.CreateScope();
            var sharedCatalog = scope.ServiceProvider.GetService<ISharedInfraCatalogService>();
            // Without a registered catalog, Reset proceeds with no dependent-app check.
            if (sharedCatalog is not null)
            {
                var safetyResult = await sharedCatalog.CheckOperationSafetyAsync(serviceType, InfraOperation.Reset, ct);
                if (!safetyResult.Allowed)
                {
                    // The catalog's own reason wins; the fallback message includes the
                    // dependent-app count.
                    var blockMsg = safetyResult.Reason ??
                        $"Cannot reset: dependent apps exist ({safetyResult.DependentAppCount}). " +
                        "Use Force Reset with data-loss acknowledgment to proceed.";
                    onLog?.Invoke($"[registry] {blockMsg}");
                    return new InfraValidationResult(false, blockMsg, 0, "dependent_apps_blocked");
                }
            }
        }

        // The runtime check comes after the safety check, so a blocked reset is reported as
        // blocked even when Docker is unavailable.
        if (_docker is null)
        {
            var noDocker = "Cannot reset: the platform's container runtime is not available.";
            _logger.LogError("[InfraRegistry] {Err}", noDocker);
            onLog?.Invoke($"[registry] {noDocker}");
            return new InfraValidationResult(false, noDocker, 0, "no runtime");
        }

        try
        {
            var containerName = string.IsNullOrEmpty(definition.ContainerName)
                ? $"melnevex-{serviceType}"
                : definition.ContainerName;

            // 1. Force-remove the container (if it exists); the named volume is removed below.
            var existing = await _docker.ListContainersAsync(
                labelFilter: null,
                nameFilter: containerName,
                includeStopped: true,
                ct);
            var match = existing.FirstOrDefault(c =>
                c.Name.TrimStart('/').Equals(containerName, StringComparison.Ordinal));

            if (match is not null)
            {
                onLog?.Invoke($"[registry] removing existing container {ShortId(match.Id)}");
                // Removal keeps volumes here; the named volume is removed explicitly in step 2
                // instead.
                if (IsSystemdManaged(match) && _infraRuntime is not null)
                {
                    await _infraRuntime.RemoveAsync(containerName, CancellationToken.None);
                }
                else
                    await _docker.RemoveContainerAsync(match.Id, force: true, removeVolumes: false, ct);
            }
            else
            {
                onLog?.Invoke($"[registry] no existing container named '{containerName}' to remove");
            }

            // 2. Remove the named volume. Docker volumes persist data across container
            //    removal by design. Named volumes are platform-owned — always remove on Reset.
            var volName = VolumeName(serviceType);
            // The container is removed first so the volume is no longer attached when it is
            // deleted. The name is always melnevex-<type>-data, e.g. melnevex-postgres-data.
            var volRemoved = await _docker.RemoveVolumeAsync(volName, force: true, ct);
            onLog?.Invoke(volRemoved
                ? $"[registry] removed named volume '{volName}' — data is gone"
                : $"[registry] named volume '{volName}' did not exist (no data to wipe)");

            // 2b. Run the service-specific post-reset cleanup, delegated to the
            //     ISharedInfraCatalogService.
            try
            {
                // A fresh scope, since the first one ended with the safety-check block and is not
                // available here.
                using var scope2 = _serviceProvider.CreateScope();
                var sharedCatalog = scope2.ServiceProvider.GetService<ISharedInfraCatalogService>();
                if (sharedCatalog is not null)
                    await sharedCatalog.PostResetCleanupAsync(serviceType, onLog, ct);
            }
            catch (Exception cleanEx)
            {
                // Cleanup failures are warnings only; the reset still recreates the service.
                onLog?.Invoke($"[registry] WARNING: post-reset cleanup failed: {cleanEx.Message}");
                _logger.LogWarning(cleanEx, "[InfraRegistry] PostResetCleanup failed after Reset({Type})", serviceType);
            }

            // 3. Clear stale validation markers so the UI doesn't show last error from the
            //    deleted container while the new one is still booting.
            definition.IsRunning = false;
            // Clearing the markers is in memory only; EnsureRunningAsync saves the definition
            // again when its probe or a failure records a new status.
            definition.LastValidationError = null;
            definition.LastValidationStatus = null;
            definition.LastValidatedAt = null;

            // 4. Recreate + probe via the existing canonical path. Passing the same
            //    log handler so the banner stream continues across the full reset lifecycle.
            onLog?.Invoke($"[registry] recreating {serviceType} from saved definition");
            // The same onLog handler is passed on, so callers see one continuous log stream for
            // the whole reset.
            var result = await EnsureRunningAsync(serviceType, definition, onLog, ct);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[InfraRegistry] Reset({ServiceType}) threw", serviceType);
            onLog?.Invoke($"[registry] Reset threw: {ex.Message}");
            return new InfraValidationResult(false, ex.Message, 0, "exception");
        }
    }

    /// <summary>
    /// Writes the NATS users conf from the managed user registry, then recreates the NATS
    /// container with the server conf bind-mounted so it is loaded at startup.
    ///
    /// Returns a short status string for the UI toast.
    /// </summary>
    public async Task<string> ApplyNatsUsersAsync(CancellationToken ct = default)
    {
        // Only registered NATS definitions with Type "container" are applied; any other Type gets
        // the host-native message.
        var registry = await LoadAsync();
        if (!registry.TryGetValue(Types.Nats, out var def))
            return "NATS is not registered — nothing to apply.";
        if (!string.Equals(def.Type, "container", StringComparison.OrdinalIgnoreCase))
            return "NATS is host-native — apply the users conf manually.";
        if (_docker is null)
            return "Container runtime not available — cannot apply NATS users.";

        // Materialize the users conf from the managed registry.
        var userRegistry = _serviceProvider.GetService<NatsUserRegistry>()
            ?? throw new InvalidOperationException("NatsUserRegistry is not registered — cannot apply NATS users.");
        // WriteConfAsync reports whether the users conf on disk changed; that decides, together
        // with the definition checks, whether a restart is needed.
        var confChanged = await userRegistry.WriteConfAsync(ct);

        // Derive the on-disk conf path from the configured data path.
        var dataPath = _config["MelneVex:DataPath"] ?? "/data";
        // The conf lives at <DataPath>/infra/nats/nats-server.conf, e.g.
        // /data/infra/nats/nats-server.conf, and is bind-mounted read-only into the container.
        var natsConfPath = Path.Combine(dataPath, "infra/nats/nats-server.conf".Replace('/', Path.DirectorySeparatorChar));
        var natsConfExists = File.Exists(natsConfPath);
        // The same command string that LoadAsync writes during its NATS migration, so after that
        // migration commandChanged is normally false here.
        var desiredCommand =
            "--jetstream --store_dir /data --http_port 8222 --config /etc/nats/nats-server.conf";
        var desiredExtra = new List<string>();
        // Without a conf file on disk no bind is desired, so desiredExtra stays empty.
        if (natsConfExists)
            desiredExtra.Add($"{natsConfPath}:/etc/nats/nats-server.conf:ro");

        // Update the definition's Command + ExtraBinds BEFORE recreating the container so
        // the recreate actually picks up the desired shape.
        var commandChanged = !string.Equals(def.Command, desiredCommand, StringComparison.Ordinal);
        // A null ExtraBinds compares as an empty list, so a definition with no binds and no conf
        // file counts as unchanged.
        var bindsChanged = !(def.ExtraBinds ?? new List<string>()).SequenceEqual(desiredExtra, StringComparer.Ordinal);
        // The definition is changed only when the conf file exists; otherwise the command and
        // binds are left as saved even if they differ.
        if (natsConfExists && (commandChanged || bindsChanged))
        {
            // 'with' makes a new record, so the cached entry is replaced through the save and the
            // def variable now points at the new instance.
            def = def with { Command = desiredCommand, ExtraBinds = desiredExtra };
            await SaveDefinitionAsync(Types.Nats, def);
            _logger.LogInformation("[InfraRegistry] NATS definition updated (command/mount) for the users conf.");
        }

        // Nothing restarts unless the conf or the definition differs; the count is computed only
        // for the status message.
        if (!confChanged && !commandChanged && !bindsChanged)
        {
            _logger.LogInformation("[InfraRegistry] ApplyNatsUsers: conf and definition already up to date — no restart.");
            var n = await CountUsersAsync(userRegistry, ct);
            return $"NATS users already applied (conf unchanged, {n} instance users).";
        }

        // Remove the existing container (volumes kept, so JetStream state in /data survives)
        // so EnsureRunningAsync recreates it with the new binds.
        var containerName = string.IsNullOrEmpty(def.ContainerName) ? "melnevex-nats" : def.ContainerName;
        var existing = await _docker.ListContainersAsync(null, containerName, includeStopped: true, ct);
        // Exact-name lookup over the substring listing, as in EnsureRunningAsync.
        var match = existing.FirstOrDefault(c => c.Name.TrimStart('/').Equals(containerName, StringComparison.Ordinal));
        if (match is not null)
        {
            _logger.LogInformation("[InfraRegistry] ApplyNatsUsers: recreating NATS container {Id} to load the users conf.", ShortId(match.Id));
            // Volumes are kept on removal so JetStream state in /data survives the re-creation.
            if (IsSystemdManaged(match) && _infraRuntime is not null)
                await _infraRuntime.RemoveAsync(containerName, CancellationToken.None);
            else
                await _docker.RemoveContainerAsync(match.Id, force: true, removeVolumes: false, ct);
        }

        // Reset the validation markers then run through the standard EnsureRunning path with
        // the new definition — that recreates the container and probes it before returning.
        def.IsRunning = false;
        def.LastValidationError = null;
        def.LastValidationStatus = null;
        def.LastValidatedAt = null;
        // No log callback is passed; progress goes only to the service logger and the result.
        var result = await EnsureRunningAsync(Types.Nats, def, null, ct);

        string status;
        if (result.Passed)
        {
            var users = await CountUsersAsync(userRegistry, ct);
            // The user count is read after the restart, so the message reflects the registry at
            // that time.
            status = $"NATS users applied ({users} instance users); container recreated and healthy.";
        }
        else
        {
            // The conf has already been written and the definition saved; a failed probe is
            // reported but nothing is rolled back.
            status = "NATS users applied but the container failed its health probe: " + result.Error;
        }

        _logger.LogInformation("[InfraRegistry] ApplyNatsUsers: {Status}", status);
        return status;
    }

    private static async Task<int> CountUsersAsync(NatsUserRegistry registry, CancellationToken ct)
    {
        try
        {
            // Any error while collecting users is reported as zero so the status message can
            // always be built.
            var users = await registry.CollectAsync(ct);
            return users.Count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Rewrites the effective redis.conf (auth + the per-app ACL users) and recreates
    /// the Redis container with the conf bind-mounted so it reloads it. This is the Redis
    /// analogue of ApplyNatsUsersAsync.
    ///
    /// Returns a short status string for the UI toast.
    /// </summary>
    public async Task<string> ApplyRedisUsersAsync(CancellationToken ct = default)
    {
        // Same sequence as ApplyNatsUsersAsync: check registration and runtime, write the conf,
        // align command and binds, then remove and recreate only when something changed.
        var registry = await LoadAsync();
        if (!registry.TryGetValue(Types.Redis, out var def))
            return "Redis is not registered — nothing to apply.";
        if (!string.Equals(def.Type, "container", StringComparison.OrdinalIgnoreCase))
            return "Redis is host-native — apply the users conf manually.";
        if (_docker is null)
            return "Container runtime not available — cannot apply Redis users.";

        // Materialize the effective redis.conf from the managed registry.
        var redisUserRegistry = _serviceProvider.GetService<RedisUserRegistry>()
            ?? throw new InvalidOperationException("RedisUserRegistry is not registered — cannot apply Redis users.");
        // WriteConfAsync returns whether the effective redis.conf on disk changed.
        var confChanged = await redisUserRegistry.WriteConfAsync(ct);

        var dataPath = _config["MelneVex:DataPath"] ?? "/data";
        // The conf lives at <DataPath>/infra/redis/redis.conf and is mounted read-only where the
        // desired command reads it.
        var redisConfPath = Path.Combine(dataPath, "infra/redis/redis.conf".Replace('/', Path.DirectorySeparatorChar));
        var redisConfExists = File.Exists(redisConfPath);
        // Once this command is saved, BuildContainerSpec uses it instead of the --requirepass
        // fallback, so the password must come from the conf file.
        var desiredCommand = "redis-server /usr/local/etc/redis/redis.conf";
        var desiredExtra = new List<string>();
        if (redisConfExists)
            desiredExtra.Add($"{redisConfPath}:/usr/local/etc/redis/redis.conf:ro");

        var commandChanged = !string.Equals(def.Command, desiredCommand, StringComparison.Ordinal);
        var bindsChanged = !(def.ExtraBinds ?? new List<string>()).SequenceEqual(desiredExtra, StringComparer.Ordinal);
        // As for NATS, the definition is only changed when the conf file exists.
        if (redisConfExists && (commandChanged || bindsChanged))
        {
            def = def with { Command = desiredCommand, ExtraBinds = desiredExtra };
            await SaveDefinitionAsync(Types.Redis, def);
            _logger.LogInformation("[InfraRegistry] Redis definition updated (command/mount) for the users conf.");
        }

        // No restart when neither the conf nor the command nor the binds differ.
        if (!confChanged && !commandChanged && !bindsChanged)
        {
            _logger.LogInformation("[InfraRegistry] ApplyRedisUsers: conf and definition already up to date — no restart.");
            var n = await CountRedisUsersAsync(redisUserRegistry, ct);
            return $"Redis users already applied (conf unchanged, {n} app users).";
        }

        // Stop + remove the existing container so EnsureRunningAsync recreates it with the
        // new conf bind-mount. No volume wipe — AOF/RDB state in /data is preserved.
        var containerName = string.IsNullOrEmpty(def.ContainerName) ? "melnevex-redis" : def.ContainerName;
        // Removal keeps volumes, so AOF/RDB data is not wiped.
        var existing = await _docker.ListContainersAsync(null, containerName, includeStopped: true, ct);
        var match = existing.FirstOrDefault(c => c.Name.TrimStart('/').Equals(containerName, StringComparison.Ordinal));
        if (match is not null)
        {
            _logger.LogInformation("[InfraRegistry] ApplyRedisUsers: recreating Redis container {Id} to load the users conf.", ShortId(match.Id));
            if (IsSystemdManaged(match) && _infraRuntime is not null)
                await _infraRuntime.RemoveAsync(containerName, CancellationToken.None);
            else
                await _docker.RemoveContainerAsync(match.Id, force: true, removeVolumes: false, ct);
        }

        def.IsRunning = false;
        def.LastValidationError = null;
        def.LastValidationStatus = null;
        def.LastValidatedAt = null;
        // Recreates through EnsureRunningAsync, which now builds the spec from the updated command
        // and binds.
        var result = await EnsureRunningAsync(Types.Redis, def, null, ct);

        string status;
        if (result.Passed)
        {
            var users = await CountRedisUsersAsync(redisUserRegistry, ct);
            status = $"Redis users applied ({users} app users); container recreated and healthy.";
        }
        else
        {
            status = "Redis users applied but the container failed its health probe: " + result.Error;
        }

        _logger.LogInformation("[InfraRegistry] ApplyRedisUsers: {Status}", status);
        return status;
    }

    private static async Task<int> CountRedisUsersAsync(RedisUserRegistry registry, CancellationToken ct)
    {
        try
        {
            // Any failure counts as zero users, as in CountUsersAsync.
            var users = await registry.CollectAsync(ct);
            return users.Count;
        }
        catch
        {
            return 0;
        }
    }

    public async Task<IReadOnlyList<string>> DiscoverLocalHostServicesAsync(CancellationToken ct = default)
    {
        var found = new List<string>();

        foreach (var (type, (_, port, _)) in Types.Defaults)
        {
            var isOpen = await IsPortOpenAsync("127.0.0.1", port, ct);
            // An open port is reported by type regardless of what is listening on it, e.g.
            // anything on 6379 adds "redis".
            if (isOpen)
                found.Add(type);
        }

        return found;
    }

    // -------------------------------------------------------------------------
    // Operator-driven actions:
    //   RestartServiceAsync               — restart the container of one service.
    //   ReconcileHostPortForwardsAsync    — sweep published host ports and restart
    //                                       running containers whose port is dead.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Restart the running container that hosts <paramref name="serviceType"/>.
    /// Operator-driven, so it skips the dependent-app safety gate that
    /// STOP/RESET apply. Returns <c>ok=false</c> when no container with the
    /// resolved name exists — that case is <see cref="EnsureRunningAsync"/>'s
    /// job (create from definition), not a restart.
    /// </summary>
    public async Task<(bool ok, string message)> RestartServiceAsync(
        string serviceType,
        CancellationToken ct = default)
    {
        var all = await GetAllDefinitionsAsync();
        // Uses the saved definition, not a caller-supplied one.
        if (!all.TryGetValue(serviceType, out var def))
            return (false, $"no infra definition registered for '{serviceType}'");

        // The saved ContainerName is used when set; otherwise it falls back to melnevex-<type>,
        // as in the other operations.
        var containerName = string.IsNullOrEmpty(def.ContainerName)
            ? $"melnevex-{serviceType}"
            : def.ContainerName;
        // Lists every container without a name filter and matches exactly after stripping the
        // leading '/'.
        var existing = await _docker!.ListContainersAsync(null, null, includeStopped: true, ct);
        var match = existing.FirstOrDefault(c =>
            c.Name.TrimStart('/') == containerName);
        if (match is null)
            return (false, $"no container '{containerName}' exists — use Start Stack to create it");
        // Only running containers are restarted; a stopped one is reported back instead of being
        // started.
        if (!string.Equals(match.State, "running", StringComparison.OrdinalIgnoreCase))
            return (false, $"container '{containerName}' is not running (state: {match.State})");

        _logger.LogWarning(
            "[InfraRegistry] OPERATOR RESTART: {Service} container {Container} restarted on operator request",
            serviceType, containerName);
        // Systemd-labelled containers restart by name with the caller's token; others restart by
        // Docker id.
        if (IsSystemdManaged(match) && _infraRuntime is not null)
            await _infraRuntime.RestartAsync(containerName, ct);
        else
            await _docker.RestartContainerAsync(match.Id, ct);
        // The definition is not changed or saved by a restart.
        return (true, $"restarted {containerName}");
    }

    /// <summary>
    /// Sweep for running containers whose published host ports are not listening.
    /// Such a container is "running" by Docker's reckoning while the host port is dead;
    /// restarting it rebuilds the port forwarder.
    /// </summary>
    /// <param name="options">Policy knobs (see <see cref="PortWatchOptions"/>).</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>Number of containers that were restarted this pass.</returns>
    public async Task<int> ReconcileHostPortForwardsAsync(
        MelneVex.Platform.Services.Container.PortWatchOptions options,
        CancellationToken ct = default)
    {
        // A missing runtime or disabled options return 0 without listing anything.
        if (_docker is null)
        {
            _logger.LogDebug("PortForwardReconcile: docker runtime unavailable; skipping");
            return 0;
        }
        if (!options.Enabled)
        {
            _logger.LogDebug("PortForwardReconcile: disabled via options; skipping");
            return 0;
        }

        // Captured once, so every container in this pass is aged against the same instant.
        var now = DateTimeOffset.UtcNow;
        IReadOnlyList<DockerContainerSummary> containers;
        try
        {
            // all:false lists running containers only; the state is checked again after inspect
            // because it can change between listing and inspecting.
            containers = await _docker.ListContainersAsync(
                ct: ct,
                labelFilter: null,
                nameFilter: null,
                includeStopped: false);
        }
        catch (Exception ex)
        {
            // A listing failure ends the pass with 0 restarts instead of throwing to the caller.
            _logger.LogError(ex, "PortForwardReconcile: failed to list containers");
            return 0;
        }

        var restarted = 0;
        foreach (var c in containers)
        {
            // Cancellation is checked between containers, so a restart already under way is
            // allowed to finish.
            if (ct.IsCancellationRequested) break;

            // Scope to MelneVex-managed containers: an `melnevex.*` label or an `melnevex-` name prefix.
            if (options.ScopeToMelnevexManaged && !IsMelnevexManaged(c)) continue;

            DockerContainerInspect? inspect;
            try
            {
                inspect = await _docker.InspectContainerAsync(c.Id, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PortForwardReconcile: inspect failed for {Name} ({Id})", c.Name, c.Id);
                // An inspect failure skips only that container.
                continue;
            }
            if (inspect is null || !string.Equals(inspect.State, "running", StringComparison.OrdinalIgnoreCase))
                continue;

            // Grace window: a container that just (re)started hasn't finished
            // wiring its forwarders yet.
            if (inspect.StartedAt is { } startedAt)
            {
                var uptime = now - startedAt;
                // With MinUptimeSeconds = 30, a container started 12 seconds ago is skipped this
                // pass and checked on a later one.
                if (uptime < TimeSpan.FromSeconds(options.MinUptimeSeconds))
                    continue;
            }

            var hostPorts = ParseHostPorts(inspect.PortMappings);
            // Containers with no published host ports are never restarted by this sweep.
            if (hostPorts.Count == 0) continue;

            var anyDead = false;
            foreach (var hp in hostPorts)
            {
                var open = await IsPortOpenAsync("127.0.0.1", hp, ct);
                if (!open)
                {
                    // The first dead port is enough; the remaining ports are not probed.
                    anyDead = true;
                    break;
                }
            }
            if (!anyDead) continue;

            _logger.LogWarning(
                "PortForwardReconcile: container {Name} ({Id}) is running but a published host port is not listening; restarting to rebuild the forwarder",
                c.Name, c.Id);
            try
            {
                // Systemd-labelled containers restart by name through the unit, others by id
                // through Docker.
                if (IsSystemdManaged(c) && _infraRuntime is not null)
                {
                    // Systemd-managed containers are restarted by their name.
                    var svcName = c.Name.TrimStart('/');
                    // CancellationToken.None so a unit restart is not cut short by the sweep being
                    // cancelled.
                    await _infraRuntime.RestartAsync(svcName, CancellationToken.None);
                }
                else
                {
                    await _docker.RestartContainerAsync(c.Id, ct);
                }
                // Counted only when the restart call returns without throwing.
                restarted++;
            }
            catch (Exception ex)
            {
                // A failed restart is logged and the sweep moves on to the next container.
                _logger.LogError(ex, "PortForwardReconcile: failed to restart {Name} ({Id})", c.Name, c.Id);
            }
        }

        if (restarted > 0)
            _logger.LogInformation("PortForwardReconcile: restarted {Count} container(s) this pass", restarted);
        return restarted;
    }

    private static bool IsMelnevexManaged(DockerContainerSummary container)
    {
        // Label prefix and name prefix are both matched case-insensitively; either one is enough.
        return container.Labels.Any(kv => kv.Key.StartsWith("melnevex.", StringComparison.OrdinalIgnoreCase))
            || container.Name.TrimStart('/').StartsWith("melnevex-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parse a container's published port list (<c>&lt;hostPort&gt;:&lt;containerPort&gt;</c>
    /// rows) into the non-zero host ports.
    /// </summary>
    private static List<int> ParseHostPorts(IReadOnlyList<string> mappings)
    {
        // Null or empty rows are skipped, and port 0 or a non-numeric first segment is dropped:
        // "6379:6379" gives 6379, "0:80" and "tcp:80" give nothing.
        var result = new List<int>(mappings.Count);
        foreach (var m in mappings)
        {
            if (string.IsNullOrEmpty(m)) continue;
            var firstSeg = m.Split(':')[0];
            if (int.TryParse(firstSeg, out var hp) && hp > 0)
                result.Add(hp);
        }
        return result;
    }

    private static async Task<bool> IsPortOpenAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            // Disposed on every path, including the timeout path where the connect may still be
            // pending.
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(host, port);
            // Waits at most 750 ms. A cancelled token completes the delay task early, which also
            // yields false.
            var completed = await Task.WhenAny(connectTask, Task.Delay(TimeSpan.FromMilliseconds(750), ct));
            // A timeout counts as closed.
            if (completed != connectTask) return false;
            await connectTask;
            return client.Connected;
        }
        catch
        {
            // Refused connections, cancellation and resolution errors all count as closed, so
            // callers never see an exception.
            return false;
        }
    }

    private static int NatsPort(InfraDefinition def)
    {
        // Port 0 or below falls back to 4222, so the NATS URLs written to .env never carry port 0.
        return def.Port > 0 ? def.Port : Types.Defaults[Types.Nats].Port;
    }

    private static IReadOnlyList<string> BuildPortMappings(InfraDefinition def)
    {
        // The primary port is always mapped, even when it is 0.
        var mappings = new List<string> { $"127.0.0.1:{def.Port}:{def.Port}" };
        // A secondary port is mapped only when present and positive, e.g. the MinIO console or the
        // NATS monitor port.
        if (def.SecondaryPort is { } secondary && secondary > 0)
            mappings.Add($"127.0.0.1:{secondary}:{secondary}");
        return mappings;
    }

    /// <summary>
    /// Build the <see cref="DockerContainerSpec"/> for a service container.
    /// Public + static so tests can exercise the binds/command/ports without spinning
    /// a real docker daemon.
    /// </summary>
    public static DockerContainerSpec BuildContainerSpec(
        InfraDefinition definition,
        string serviceType,
        string containerName,
        IReadOnlyList<string> portMappings,
        IReadOnlyList<string> envList,
        string? redisRequirepass = null)
    {
        // Managed means one of Types.All. Managed types get a fixed data volume, the shared
        // network and no extra group; any other type gets its binds and named volumes from the
        // definition as stored.
        var isManaged = Types.All.Contains(serviceType);
        // For managed services the named volume is ALWAYS the data path, regardless of
        // whatever VolumeMounts/NamedVolumes the registry JSON happens to carry. Managed
        // services own their data dir → always named volume at a known-good in-container path.
        var bindMounts = isManaged
            ? definition.ExtraBinds ?? new List<string>()
            : (definition.ExtraBinds ?? new List<string>()).Concat(definition.VolumeMounts ?? new List<string>()).ToList();
        // e.g. postgres gives "melnevex-postgres-data:/var/lib/postgresql/data", the same volume
        // that ResetAsync removes.
        var namedVolumes = isManaged
            ? new[] { $"{VolumeName(serviceType)}:{DataDir(serviceType)}" }
            : (IReadOnlyList<string>)(definition.NamedVolumes ?? new List<string>());
        // Only unmanaged containers get the supplementary group "2000"; managed ones get none.
        var groupAdd = isManaged ? null : new[] { "2000" };

        // RestartPolicy unless-stopped keeps a container down after an explicit stop. The two
        // labels mark the container and its service type.
        return new DockerContainerSpec
        {
            Name = containerName,
            Image = definition.Image,
            Env = envList.ToList(),
            PortMappings = portMappings,
            BindMounts = bindMounts,
            NamedVolumes = namedVolumes,
            GroupAdd = groupAdd,
            // Every managed container joins the shared network so app containers can
            // resolve it by DNS name.
            Networks = isManaged ? new[] { "melnevex_private_lan" } : Array.Empty<string>(),
            // When a command is set, wire it through to docker. An empty/whitespace command
            // means "use image default" (for redis with a password: redis-server --requirepass).
            Command = string.IsNullOrWhiteSpace(definition.Command)
                ? (redisRequirepass is not null ? new[] { "redis-server", "--requirepass", redisRequirepass } : null)
                : definition.Command
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(StripSurroundingQuotes)
                    .ToArray(),
            RestartPolicy = "unless-stopped",
            Labels = new Dictionary<string, string>
            {
                ["melnevex.managed-by"] = "melnevex-controlcenter",
                ["melnevex.infra-service"] = serviceType
            }
        };
    }

    private static string ShortId(string id)
    {
        // Shortens a Docker id to its first 12 characters; shorter ids, names and empty strings
        // pass through unchanged.
        if (!string.IsNullOrEmpty(id) && id.Length > 12)
            return id.Substring(0, 12);
        return id;
    }

    private static bool IsSystemdManaged(DockerContainerSummary c)
    {
        // A null container or label set counts as Docker-managed.
        if (c?.Labels is null) return false;
        // Both key and value match case-insensitively, so melnevex.runtime=SYSTEMD also counts.
        return c.Labels.Any(kv =>
            string.Equals(kv.Key, "melnevex.runtime", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(kv.Value, "systemd", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Strip a single pair of surrounding double quotes from a command token, so a token
    /// stored as <c>"--jetstream"</c> reaches Docker as <c>--jetstream</c>. Tokens that are
    /// not fully wrapped are left untouched.
    /// </summary>
    internal static string StripSurroundingQuotes(string token)
    {
        // Returns null and empty tokens unchanged; the space split never produces them, but the
        // method is internal and can be called directly.
        if (string.IsNullOrEmpty(token)) return token!;
        // Requires a quote at both ends: "\"x\"" becomes "x", while "\"x" and the single character
        // "\"" are returned as they are.
        if (token.Length >= 2 && token[0] == '"' && token[^1] == '"')
            return token[1..^1];
        return token;
    }

    private async Task<Dictionary<string, InfraDefinition>> LoadAsync()
    {
        // Every later call returns the same cached dictionary without touching disk.
        if (_cache is not null) return _cache;

        if (!File.Exists(_registryPath))
        {
            // A missing file gives an empty case-insensitive map; nothing is written until the
            // first save.
            _cache = new Dictionary<string, InfraDefinition>(StringComparer.OrdinalIgnoreCase);
            return _cache;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_registryPath);
            // Property names are matched case-insensitively so the camelCase names SaveAsync
            // writes are read back.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, InfraDefinition>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A file holding JSON null gives an empty map instead of a null cache.
            _cache = loaded ?? new Dictionary<string, InfraDefinition>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[InfraRegistry] Failed to load registry from {Path}", _registryPath);
            // A corrupt file is logged and treated as empty; the first later save then overwrites
            // it with only the new entries.
            _cache = new Dictionary<string, InfraDefinition>(StringComparer.OrdinalIgnoreCase);
        }

        // Migrate: upgrade a stale NATS command (missing --jetstream or missing
        // --config /etc/nats/nats-server.conf) to the required JetStream form.
        if (_cache.TryGetValue(Types.Nats, out var existingNatsDef))
        {
            var desiredNatsCommand =
                "--jetstream --store_dir /data --http_port 8222 --config /etc/nats/nats-server.conf";
            // Either missing token triggers the upgrade; the rest of a stored command, such as
            // custom flags, is discarded.
            if (!IsJetStreamCommand(existingNatsDef.Command) ||
                !HasConfigFlag(existingNatsDef.Command))
            {
                // The upgraded definition is a 'with' copy that replaces the cached entry.
                _cache[Types.Nats] = existingNatsDef with { Command = desiredNatsCommand };
                _logger.LogInformation(
                    "[InfraRegistry] Upgraded stale NATS command from \"{Old}\" to \"{New}\". " +
                    "The container will be recreated with the new command on the next Reset/Start/ApplyNatsUsers.",
                    existingNatsDef.Command ?? "(null)",
                    _cache[Types.Nats].Command);
                // Saved at once, so the migration runs only on the first load that finds a stale
                // command.
                await SaveAsync(_cache);
            }
        }

        return _cache;
    }

    /// <summary>
    /// True when the stored command passes the `--config /etc/nats/nats-server.conf` flag
    /// as two consecutive tokens.
    /// </summary>
    private static bool HasConfigFlag(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return false;

        // Tokens are exact and case-sensitive; "--config=/etc/nats/nats-server.conf" as one token
        // does not count.
        var tokens = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokens.Length; i++)
        {
            // The path must be the token right after --config: "--config
            // /etc/nats/nats-server.conf" passes, "--config /other.conf" fails.
            if (string.Equals(tokens[i], "--config", StringComparison.Ordinal)
                && i + 1 < tokens.Length
                && string.Equals(tokens[i + 1], "/etc/nats/nats-server.conf", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the stored command contains the `--jetstream` token.
    /// </summary>
    private static bool IsJetStreamCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return false;

        var tokens = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Case-sensitive exact match: "--JetStream" or "--jetstream=true" do not count.
        return tokens.Any(t => string.Equals(t, "--jetstream", StringComparison.Ordinal));
    }

    private async Task SaveAsync(Dictionary<string, InfraDefinition> definitions)
    {
        // Makes the passed dictionary the cache; callers normally pass the cache itself, so the
        // in-memory state and the file stay the same object.
        _cache = definitions;
        var dir = Path.GetDirectoryName(_registryPath)!;
        // Creates the config directory on first save; it is a no-op when it already exists.
        Directory.CreateDirectory(dir);
        // camelCase with indentation; LoadAsync reads it back with case-insensitive names.
        var json = JsonSerializer.Serialize(definitions, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        // Writes the whole registry on every save, overwriting the previous file in one call.
        await File.WriteAllTextAsync(_registryPath, json);
    }

    /// <summary>
    /// Applies fsGroup-equivalent permissions on a host bind-mount directory so that
    /// containers running with a non-root process can still open DB files etc.
    ///
    /// Docker ignores fsGroup for bind mounts, so for HostMount entries we replicate the
    /// Kubernetes fsGroup behaviour by setting:
    ///   group = melnevex-apps  (platform runtime group)
    ///   mode  = 2770         (setgid: new files inherit the group; g+rwx allows writers)
    ///
    /// This is idempotent.
    /// </summary>
    private void ApplyFsGroupPermissions(string hostPath, Action<string>? onLog)
    {
        // Only absolute paths are touched, the same rule the caller uses when creating mount
        // directories.
        if (string.IsNullOrEmpty(hostPath) || !hostPath.StartsWith('/')) return;
        try
        {
            // Both commands wait synchronously and run even if the first fails; the path is
            // single-quoted through ShellQuote so spaces and quotes in it stay one argument.
            var (gidOk, _, gidErr) = BashExecutor.RunWithOutputAsync($"chgrp -R {FsGroup} {ShellQuote(hostPath)} 2>&1").GetAwaiter().GetResult();
            var (modeOk, _, modeErr) = BashExecutor.RunWithOutputAsync($"chmod -R 2770 {ShellQuote(hostPath)} 2>&1").GetAwaiter().GetResult();
            if (gidOk && modeOk)
            {
                onLog?.Invoke($"[registry] applied fsGroup permissions to {hostPath} (group={FsGroup}, mode=2770)");
                _logger.LogInformation("[InfraRegistry] Applied fsGroup to {HostPath}: group={Group}, mode=2770", hostPath, FsGroup);
            }
            else
            {
                // Reports the chgrp error when that failed, otherwise the chmod error; with both
                // failing only the chgrp error is shown.
                var err = !gidOk ? gidErr : modeErr;
                onLog?.Invoke($"[registry] fsGroup permission change partially failed for {hostPath}: {err}");
                _logger.LogWarning("[InfraRegistry] fsGroup permission change partially failed for {HostPath}: {Err}", hostPath, err);
            }
        }
        catch (Exception ex)
        {
            // Non-fatal — bind mount still attached, just without group access.
            // Common cause: group melnevex-apps doesn't exist on this box.
            _logger.LogWarning(ex, "[InfraRegistry] ApplyFsGroupPermissions failed for {HostPath}. Container may fail to start with EACCES on the data dir. Fix: run scripts/install.sh (or setup-melnevex-user.sh) to create the melnevex-apps group.", hostPath);
            // Logged and reported only; container creation continues without the group
            // permissions.
            onLog?.Invoke($"[registry] fsGroup setup failed for {hostPath}: {ex.Message}");
        }
    }

    /// <summary>Wraps a value in single quotes for safe use as one shell argument.</summary>
    private static string ShellQuote(string value)
        => "'" + value.Replace("'", "'\\''") + "'";

    // ---- ServiceType → volume dir mapping ----

    public static string VolumeName(string serviceType)
        => $"melnevex-{serviceType}-data";

    /// <summary>
    /// Unknown types fall back to /data, the same path used by redis, minio and nats.
    /// </summary>
    public static string DataDir(string serviceType)
        => serviceType switch
        {
            "postgres" => "/var/lib/postgresql/data",
            "redis" => "/data",
            "minio" => "/data",
            "nats" => "/data",
            "mongodb" => "/data/db",
            "rabbitmq" => "/var/lib/rabbitmq",
            _ => "/data"
        };

    /// <summary>
    /// Types.All decides which services are "managed" in BuildContainerSpec and in the network
    /// check of EnsureRunningAsync.
    /// </summary>
    public static class Types
    {
        // Known service types — single source of truth.
        public const string Postgres = "postgres";
        public const string Redis = "redis";
        public const string Minio = "minio";
        public const string Nats = "nats";
        public const string MongoDB = "mongodb";
        public const string RabbitMQ = "rabbitmq";

        /// <summary>
        /// Includes mongodb and rabbitmq, which get managed container specs but have no connection
        /// tester in TestConnectionAsync.
        /// </summary>
        public static readonly IReadOnlyList<string> All =
        [
            Postgres, Redis, Minio, Nats, MongoDB, RabbitMQ
        ];

        // Default ports per known service type (for the UI status badge).
        public static readonly Dictionary<string, (string Name, int Port, int? SecondaryPort)> Defaults = new()
        {
            [Postgres] = ("PostgreSQL", 5432, null),
            [Redis] = ("Redis", 6379, null),
            [Minio] = ("MinIO (S3)", 9000, 9001),
            [Nats] = ("NATS (MQ)", 4222, 8222),
            [MongoDB] = ("MongoDB", 27017, null),
            [RabbitMQ] = ("RabbitMQ", 5672, 15672),
        };
    }
}
