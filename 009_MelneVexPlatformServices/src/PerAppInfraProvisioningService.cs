/*
 * Per-app resources on the shared infrastructure: a PostgreSQL database and role per declared slot
 * (through IPostgresService on its "default" instance), a MinIO bucket with its own service account
 * and bucket-scoped policy (through IMinIoAdminService), and the per-app Redis and NATS users whose
 * passwords live in the platform secret files (the install orchestrator stores them in the secret
 * catalog and re-renders the Redis and NATS user confs from there). Names and passwords are
 * derived from the app slug, so ComputeConnectionInfo gives the same block without provisioning
 * anything, and repeated provisioning converges on the same state.
 */
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>Provisions and removes an app's own slice of PostgreSQL, Redis, MinIO and NATS.</summary>
public sealed class PerAppInfraProvisioningService : IPerAppInfraProvisioningService
{
    /// <summary>IPostgresService instance that holds the app databases.</summary>
    public const string PostgresInstance = "default";

    /// <summary>
    /// Only PostgreSQL and MinIO are reached through clients here. Redis and NATS state is just the
    /// stored passwords, which PlatformSecrets resolves or deletes using _config.
    /// </summary>
    private readonly IPostgresService _postgres;
    private readonly IMinIoAdminService _minio;
    private readonly IConfiguration _config;
    private readonly ILogger<PerAppInfraProvisioningService> _logger;

    public PerAppInfraProvisioningService(
        IPostgresService postgres,
        IMinIoAdminService minio,
        IConfiguration config,
        ILogger<PerAppInfraProvisioningService> logger)
    {
        _postgres = postgres;
        _minio = minio;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// The result is derived from the slug, the spec and configuration alone, with no PostgreSQL or
    /// MinIO call. Callers can therefore get the same connection block with or without
    /// provisioning.
    /// </summary>
    public InfraConnectionInfo ComputeConnectionInfo(string appId, string instanceId, string appSlug, InfrastructureSpec spec)
    {
        // Every name below is built from the canonical slug, not the raw argument.
        // DeprovisionAsync and ReProvisionAsync normalize the same way, so all three address the
        // same database, role, bucket and users.
        var slug = new CanonicalSlug(appSlug).Value;
        var info = new InfraConnectionInfo { AppSlug = slug };
        if (spec.Postgres)
        {
            info.PgHost = _config["Infra:PostgresHost"] ?? "melnevex-postgres";
            // The slotless database and role (slot null) exist whenever PostgreSQL is requested;
            // declared slots are added beside them, not instead of them.
            info.PgDatabase = CanonicalSlug.DatabaseNameFor(slug, null);
            info.PgUser = CanonicalSlug.RoleNameFor(slug, null);
            info.PgPassword = PlatformSecrets.ResolvePostgresAppPassword(_config, slug, _logger);
            if (spec.PostgresHasSlots)
            {
                foreach (var slot in spec.PostgresSlots)
                {
                    // Slot names are normalized before they become dictionary keys. Two declared
                    // slots that normalize to the same name collapse into one entry, and both
                    // compute identical values.
                    var name = CanonicalSlug.NormalizeSlotName(slot);
                    info.PgSlots[name] = new PgSlot
                    {
                        Name = name,
                        Host = info.PgHost,
                        Port = info.PgPort,
                        Database = CanonicalSlug.DatabaseNameFor(slug, name),
                        User = CanonicalSlug.RoleNameFor(slug, name),
                        Password = PlatformSecrets.ResolvePostgresAppPassword(_config, slug, name, _logger),
                    };
                }
            }
        }
        if (spec.Redis)
        {
            info.RedisHost = _config["Infra:RedisHost"] ?? "melnevex-redis";
            info.RedisUser = PlatformSecrets.RedisAppUserName(slug);
            info.RedisPassword = PlatformSecrets.ResolveRedisAppPassword(_config, slug, _logger);
        }
        if (spec.Minio)
        {
            info.MinioHost = _config["Infra:MinioHost"] ?? "melnevex-minio";
            // The endpoint is likewise built from the MinioPort already held by the info object.
            info.MinioEndpoint = $"http://{info.MinioHost}:{info.MinioPort}";
            info.MinioBucket = BucketName(slug);
            info.MinioAccessKey = ServiceAccountName(slug);
            info.MinioSecretKey = PlatformSecrets.ResolveMinioAppSecret(_config, slug, _logger);
        }
        if (spec.Nats)
        {
            info.NatsHost = _config["Infra:NatsHost"] ?? "melnevex-nats";
            info.NatsUrl = $"nats://{info.NatsHost}:{info.NatsPort}";
            // The subject prefix uses appId, unlike the slug-based names elsewhere: appId "notes"
            // gives "app.events.notes".
            info.NatsSubjectPrefix = $"app.events.{appId}";
            info.NatsUser = PlatformSecrets.NatsAppUserName(slug);
            info.NatsPassword = PlatformSecrets.ResolveNatsAppPassword(_config, slug, _logger);
        }
        return info;
    }

    public async Task<ProvisionResult> ProvisionAsync(string appId, string instanceId, string appSlug, InfrastructureSpec spec, CancellationToken ct = default)
    {
        // Connection info is computed first. The steps below then take the slug, bucket, access
        // key and secret from it, so the returned block matches what was provisioned.
        var info = ComputeConnectionInfo(appId, instanceId, appSlug, spec);
        var outcomes = new Dictionary<string, ProvisionOutcome>(StringComparer.Ordinal);
        var warnings = new List<string>();

        if (spec.Postgres)
        {
            // Each database goes through TryAsync, which turns an exception into a failed outcome.
            // The remaining slots and services still run after one fails.
            outcomes["PostgreSQL"] = await TryAsync("PostgreSQL", () =>
                _postgres.CreateAppDatabaseAsync(PostgresInstance, appId, info.AppSlug, null));
            foreach (var slot in info.PgSlots.Keys)
            {
                // Slot outcomes are keyed by the normalized slot name, e.g. "PostgreSQL[reports]".
                outcomes[$"PostgreSQL[{slot}]"] = await TryAsync($"PostgreSQL[{slot}]", () =>
                    _postgres.CreateAppDatabaseAsync(PostgresInstance, appId, info.AppSlug, slot));
            }
        }
        if (spec.Redis)
        {
            // The user exists once its password is persisted; the orchestrator renders the ACL.
            outcomes["Redis"] = new ProvisionOutcome("Redis", true, !string.IsNullOrEmpty(info.RedisPassword), null);
        }
        if (spec.Minio)
        {
            var minio = await ProvisionMinioAsync(info, ct);
            outcomes["MinIO"] = minio;
            // The MinIO outcome is copied into the connection block, and a failure is also added
            // to the warnings.
            info.MinioBucketCreated = minio.Created;
            info.MinioBucketError = minio.Error;
            if (!minio.Created) warnings.Add($"MinIO bucket {info.MinioBucket}: {minio.Error}");
        }
        if (spec.Nats)
        {
            outcomes["NATS"] = new ProvisionOutcome("NATS", true, !string.IsNullOrEmpty(info.NatsPassword), null);
        }

        // The summary prints "ok" or the error for each resource, e.g. "PostgreSQL=ok,
        // MinIO=<error>".
        _logger.LogInformation("[PerAppInfra] {App} ({Slug}): {Outcomes}", appId, info.AppSlug,
            string.Join(", ", outcomes.Values.Select(o => $"{o.Resource}={(o.Created ? "ok" : o.Error)}")));
        // The result is built with ProvisionResult.Success in every case. Individual failures
        // reach the caller only through the outcomes and the warnings.
        return ProvisionResult.Success(info, outcomes, warnings);
    }

    public async Task DeprovisionAsync(string appId, string instanceId, string appSlug, InfrastructureSpec spec, CancellationToken ct = default)
    {
        var slug = new CanonicalSlug(appSlug).Value;
        if (spec.Postgres)
        {
            // Drops are best effort and their outcomes are discarded. The stored password is
            // deleted after them whether or not they succeeded.
            await TryAsync("PostgreSQL", () => _postgres.DropDatabaseAsync(PostgresInstance, CanonicalSlug.DatabaseNameFor(slug, null)));
            // Slot names are normalized the same way as in ComputeConnectionInfo, so the dropped
            // names match the created ones.
            foreach (var slot in spec.PostgresHasSlots ? spec.PostgresSlots : new List<string>())
                await TryAsync("PostgreSQL", () => _postgres.DropDatabaseAsync(PostgresInstance, CanonicalSlug.DatabaseNameFor(slug, CanonicalSlug.NormalizeSlotName(slot))));
            PlatformSecrets.DeletePostgresAppPassword(_config, slug, _logger);
        }
        if (spec.Minio)
        {
            // A single call removes the user, the policy and the bucket. MinIoAdminService reports
            // failure only when all of those steps failed, so a partial cleanup logs nothing.
            var removed = await _minio.RemoveServiceAccountAsync(ServiceAccountName(slug), PolicyName(slug), BucketName(slug), ct);
            if (!removed.Success) _logger.LogWarning("[PerAppInfra] MinIO cleanup for {Slug}: {Error}", slug, removed.Error);
        }
        // Redis and NATS cleanup consists only of deleting the stored password.
        if (spec.Redis) PlatformSecrets.DeleteRedisAppPassword(_config, slug, _logger);
        if (spec.Nats) PlatformSecrets.DeleteNatsAppPassword(_config, slug, _logger);
        _logger.LogInformation("[PerAppInfra] deprovisioned {App} ({Slug})", appId, slug);
    }

    public async Task<(bool changed, string message)> ReProvisionAsync(string appSlug, string serviceType, string? instanceId = null, CancellationToken ct = default)
    {
        var slug = new CanonicalSlug(appSlug).Value;
        // The service type is matched case-insensitively: "PostgreSQL" and "postgres" both reach
        // the first case.
        switch (serviceType.ToLowerInvariant())
        {
            case "postgres" or "postgresql":
                // The canonical slug is passed as the app id too, since no app id is available
                // here.
                var pg = await TryAsync("PostgreSQL", () => _postgres.CreateAppDatabaseAsync(PostgresInstance, slug, slug, null));
                return (pg.Created, pg.Created ? "PostgreSQL role password re-applied" : pg.Error ?? "failed");
            case "minio":
                // A spec with only Minio set keeps the other secrets from being resolved. The
                // instance id falls back to the slug.
                var info = ComputeConnectionInfo(slug, instanceId ?? slug, slug, new InfrastructureSpec { Minio = true });
                var minio = await ProvisionMinioAsync(info, ct);
                return (minio.Created, minio.Created ? "MinIO service account re-applied" : minio.Error ?? "failed");
            case "redis":
                // Redis and NATS only report whether a password is stored. They always return
                // changed true and never re-apply anything.
                return (true, $"Redis user {PlatformSecrets.RedisAppUserName(slug)} password is {(string.IsNullOrEmpty(PlatformSecrets.ResolveRedisAppPassword(_config, slug, _logger)) ? "missing" : "in place")}");
            case "nats":
                return (true, $"NATS user {PlatformSecrets.NatsAppUserName(slug)} password is {(string.IsNullOrEmpty(PlatformSecrets.ResolveNatsAppPassword(_config, slug, _logger)) ? "missing" : "in place")}");
            default:
                // An unrecognized type is the only case reported as unchanged without calling
                // anything.
                return (false, $"unknown service type '{serviceType}'");
        }
    }

    /// <summary>Bucket, bucket-scoped policy, service account and the policy attachment.</summary>
    private async Task<ProvisionOutcome> ProvisionMinioAsync(InfraConnectionInfo info, CancellationToken ct)
    {
        // Steps run in order and stop at the first failure. Attaching needs both the policy and
        // the user made by the two steps before it. MakeBucketAsync passes --ignore-existing, so a
        // rerun does not fail on an existing bucket.
        var slug = info.AppSlug;
        var steps = new Func<Task<MinIoAdminResult>>[]
        {
            () => _minio.MakeBucketAsync(info.MinioBucket, ct),
            () => _minio.ApplyPolicyAsync(PolicyName(slug), BucketPolicyJson(info.MinioBucket), ct),
            () => _minio.CreateServiceAccountAsync(info.MinioAccessKey, info.MinioSecretKey, ct),
            () => _minio.AttachPolicyAsync(PolicyName(slug), info.MinioAccessKey, ct),
        };
        foreach (var step in steps)
        {
            var result = await step();
            // When the result carries no Error, the command output serves as the error text.
            if (!result.Success) return new ProvisionOutcome("MinIO", true, false, result.Error ?? result.Output);
        }
        return new ProvisionOutcome("MinIO", true, true, null);
    }

    /// <summary>
    /// Cancellation propagates to the caller; any other exception is logged and becomes a failed
    /// outcome with its message.
    /// </summary>
    private async Task<ProvisionOutcome> TryAsync(string resource, Func<Task> action)
    {
        try
        {
            await action();
            return new ProvisionOutcome(resource, true, true, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[PerAppInfra] {Resource} failed", resource);
            return new ProvisionOutcome(resource, true, false, ex.Message);
        }
    }

    /// <summary>S3 bucket name for an app: the slug with '_' as '-', at least three characters.</summary>
    internal static string BucketName(string slug)
    {
        // Hyphens are trimmed after underscores are replaced: "a_b" gives "a-b", which is kept at
        // three characters, while "_x_" becomes "x" and then "app-x".
        var name = slug.ToLowerInvariant().Replace('_', '-').Trim('-');
        return name.Length >= 3 ? name : $"app-{name}";
    }

    /// <summary>
    /// Unlike the bucket, this name keeps the canonical slug as is, underscores included;
    /// PolicyName does the same.
    /// </summary>
    internal static string ServiceAccountName(string slug) => $"{slug}-svc";

    internal static string PolicyName(string slug) => $"{slug}-rw";

    /// <summary>Read/write access to one bucket and its objects, nothing else.</summary>
    internal static string BucketPolicyJson(string bucket) => $$"""
        {"Version":"2012-10-17","Statement":[{"Effect":"Allow","Action":["s3:*"],"Resource":["arn:aws:s3:::{{bucket}}","arn:aws:s3:::{{bucket}}/*"]}]}
        """;
}
