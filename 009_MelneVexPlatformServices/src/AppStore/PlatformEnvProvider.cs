/*
 * Assembles the flat key/value map of settings that an application receives at install time.
 * CollectAsync is the single entry point. It first resolves the storage root and the host address.
 * It then writes instance, certificate and backup-hook keys, optional infrastructure credentials
 * through MergeInfra, optional SSO endpoints through MergeSso, and finally the package's own form
 * fields. The package's contract flag decides the key naming: contract packages get
 * MELNEVEX_-prefixed upper-case keys, with infrastructure keys in both single- and double-underscore
 * forms, while others get camelCase infrastructure and SSO keys. All steps write into one
 * case-insensitive dictionary, so later writes replace earlier ones. ToContractEnvVars reuses
 * MergeInfra to produce the infrastructure part alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Holds only read-only dependencies set in the constructor, and each CollectAsync call builds its
/// own dictionary, so calls share no mutable state inside this class.
/// </summary>
public sealed class PlatformEnvProvider
{
    private readonly ILogger<PlatformEnvProvider> _logger;
    private readonly SystemConfigService _configService;
    private readonly StorageService _storageService;
    private readonly IHostAddressResolver _hostAddressResolver;
    /// <summary>
    /// Stays null when no Docker options were supplied. The only setting read is UseNamedVolumes,
    /// and a null here is treated the same as false.
    /// </summary>
    private readonly Container.DockerOptions? _dockerOptions;

    public PlatformEnvProvider(
        ILogger<PlatformEnvProvider> logger,
        SystemConfigService configService,
        StorageService storageService,
        IHostAddressResolver hostAddressResolver,
        IOptions<Container.DockerOptions>? dockerOptions = null)
    {
        _logger = logger;
        _configService = configService;
        _storageService = storageService;
        _hostAddressResolver = hostAddressResolver;
        // The null-conditional keeps an absent options object from throwing, leaving
        // _dockerOptions null.
        _dockerOptions = dockerOptions?.Value;
    }

    /// <summary>
    /// 收集应用安装所需的所有配置值。
    /// 根据应用是否契约化自动选择注入命名空间：
    /// - 契约化应用（IsContractBased=true）：SCREAMING_SNAKE_CASE + 双下划线（MELNEVEX_ 前缀 / PG__ / REDIS__ 等）
    /// - 传统应用：camelCase
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> CollectAsync(
        PlatformAppDefinition package,
        InstallRequest request,
        InfraConnectionInfo? infraInfo,
        InstanceContext instance,
        CancellationToken ct = default)
    {
        // Keys compare case-insensitively, so a custom field named app_id overwrites APP_ID
        // instead of adding a second entry.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var isContractBased = package.IsContractBased;

        // The storage root is awaited before any key is written because the host-side certificate
        // path is built from it.
        var storageRoot = await _configService.GetDefaultStorageRoot();
        // Fixed in-container path of the root certificate. The same value is written under
        // MELNEVEX_TRUSTED_CA_PATH and TRUSTED_CA_PATH.
        var trustedCaContainerPath = "/etc/ssl/certs/melnevex-root-ca.crt";
        // Path.Combine keeps the .. segment as text, so a root of /data/storage gives
        // /data/storage/../certs/root-ca.crt, not a normalized path.
        var trustedCaHostPath = Path.Combine(storageRoot, "..", "certs", "root-ca.crt");
        // Written as HOST_IP for every package, whether or not it is contract based.
        var hostAddress = _hostAddressResolver.GetContainerReachableHostAddress();

        // ── 契约化注入（MELNEVEX_ + __ 双下划线 + SCREAMING_SNAKE_CASE）─────────────
        SetIfContract(values, isContractBased, "MELNEVEX_BASE_DOMAIN", instance.BaseDomain);
        SetIfContract(values, isContractBased, "MELNEVEX_SUBDOMAIN", instance.Subdomain);
        // With named volumes enabled, the contract data dir is a volume name from
        // StorageService.AppVolumeName instead of a host path. APP_DATA_DIR below still always
        // receives instance.DataDir.
        var dataDir = _dockerOptions?.UseNamedVolumes == true
            ? StorageService.AppVolumeName(instance.InstanceId)
            : instance.DataDir;
        SetIfContract(values, isContractBased, "MELNEVEX_DATA_DIR", dataDir);
        SetIfContract(values, isContractBased, "MELNEVEX_TRUSTED_CA_PATH", trustedCaContainerPath);
        SetIfContract(values, isContractBased, "MELNEVEX_TRUSTED_CA_HOST_PATH", trustedCaHostPath);
        SetIfContract(values, isContractBased, "MELNEVEX_APP_ID", instance.AppId);
        SetIfContract(values, isContractBased, $"MELNEVEX_{"LICENSE"}_{"STATUS"}_URL",
            $"https://sso.{instance.BaseDomain}{"/"}infra{"/"}license{"/"}status");
        // 备份钩子
        var backupHook = package.Schema.Backup.Hooks?.PreCommand;
        // Missing hooks or a missing endpoint become empty strings, so contract packages always
        // see all three backup keys even when the backup schema defines none.
        SetIfContract(values, isContractBased, "MELNEVEX_BACKUP_PRE_COMMAND", backupHook ?? "");
        var backupPostHook = package.Schema.Backup.Hooks?.PostCommand;
        SetIfContract(values, isContractBased, "MELNEVEX_BACKUP_POST_COMMAND", backupPostHook ?? "");
        var backupEndpoint = package.Schema.Backup.Endpoint;
        SetIfContract(values, isContractBased, "MELNEVEX_BACKUP_ENDPOINT", backupEndpoint ?? "");

        // ── 非契约注入（SCREAMING_SNAKE_CASE）──────────────────────
        values["APP_ID"] = instance.AppId;
        values["APP_DATA_DIR"] = instance.DataDir;
        values["LAN_DOMAIN"] = instance.BaseDomain;
        values["HOST_IP"] = hostAddress;
        values["TRUSTED_CA_PATH"] = trustedCaContainerPath;
        values["TRUSTED_CA_HOST_PATH"] = trustedCaHostPath;
        // 镜像引用
        if (!string.IsNullOrEmpty(request.ImageRef))
            values["image"] = request.ImageRef;

        // ── 基础设施凭据 ──────────────────────────────────────────────────────────
        if (infraInfo != null)
        {
            // Infrastructure keys are merged before SSO and custom fields, so either of those can
            // overwrite a clashing name.
            MergeInfra(values, infraInfo, isContractBased);
            // 注入 MELNEVEX_INFRA_PROVIDED 摘要
            var infraProvided = BuildInfraSummary(infraInfo);
            // The summary lists only services whose host is set. An empty result therefore means
            // no service had a host, and the key is then left out entirely.
            if (!string.IsNullOrEmpty(infraProvided))
                values["MELNEVEX_INFRA_PROVIDED"] = infraProvided;
        }

        // ── SSO 凭据 ──────────────────────────────────────────────────────────────
        if (package.Schema?.Sso?.Enabled == true)
        {
            // Uses request.BaseDomain and the manifest AppId, whereas the instance keys above use
            // instance.BaseDomain and instance.AppId.
            MergeSso(values, request.BaseDomain, package.Manifest.AppId, isContractBased, instance.Subdomain);
        }

        // MinIO 公网端点（契约化应用，与 API 端点 MINIO__ENDPOINT 分离）
        if (isContractBased)
        {
            var minioPublicEndpoint = $"https{":"}{"/"}{"/"}minio.{instance.BaseDomain}";
            values["MINIO_PUBLIC_ENDPOINT"] = minioPublicEndpoint;
            values["MINIO__PUBLIC_ENDPOINT"] = minioPublicEndpoint;
        }

        // 自定义字段
        var fields = package.Schema?.Fields;
        if (fields != null)
        {
            // Each field resolves in this order: a non-blank user value (trimmed), else the schema
            // default, else a generated secret for a required secret or password field. The result
            // overwrites any earlier key of the same name.
            foreach (var field in fields)
            {
                // Fields with InjectFrom set are skipped entirely and receive nothing from this
                // loop.
                if (!string.IsNullOrEmpty(field.InjectFrom))
                    continue;

                // A field without a name has no key to write under, so it is ignored.
                if (string.IsNullOrEmpty(field.Name))
                    continue;

                string value;
                // A whitespace-only submission counts as not provided and falls through to the
                // default, so a value like three spaces never reaches the map.
                if (request.FieldValues != null
                    && request.FieldValues.TryGetValue(field.Name, out var provided)
                    && !string.IsNullOrWhiteSpace(provided))
                {
                    value = provided.Trim();
                }
                else
                {
                    // When AsString yields an empty string, the field can still be filled by the
                    // secret step below.
                    value = ConfigFieldValue.AsString(field.DefaultValue);
                }

                // Only required fields typed exactly secret or password get a generated value. The
                // type comparison is case-sensitive. An optional empty password, or a required
                // empty text field, is written as an empty string.
                var needsAutoSecret = string.IsNullOrEmpty(value) && field.Required &&
                    (field.Type == "secret" || field.Type == "password");
                if (needsAutoSecret)
                    value = GenerateSecret();

                // Written last, so a field named like a built-in key, say HOST_IP, replaces the
                // platform value.
                values[field.Name] = value;
            }
        }

        // The log records only the count and flags, never any collected value.
        _logger.LogInformation(
            "Collected {Count} values for {AppId} (contract={Contract}, infra={HasInfra}, sso={HasSso})",
            values.Count,
            package.Manifest.AppId,
            isContractBased,
            infraInfo != null,
            package.Schema?.Sso?.Enabled == true);

        return values;
    }

    /// <summary>契约化应用时才写入值（__ 双下划线 / SCREAMING_SNAKE_CASE）。</summary>
    private static void SetIfContract(
        IDictionary<string, string> values,
        bool isContractBased,
        string name,
        string value)
    {
        // When the flag is false the call does nothing, so non-contract packages get none of the
        // MELNEVEX_ keys routed through this helper.
        if (isContractBased)
            values[name] = value;
    }

    /// <summary>
    /// 将 InfraConnectionInfo 中的基础设施连接信息写入 values 字典。
    /// 契约化应用（isContractBased=true）：SCREAMING_SNAKE_CASE + 双下划线
    /// 传统应用（isContractBased=false）：camelCase
    /// </summary>
    private static void MergeInfra(IDictionary<string, string> values, InfraConnectionInfo info, bool isContractBased)
    {
        // Contract mode writes a service only when its gating field (host, endpoint or URL) is
        // non-empty. Every key is written twice with identical values, once with a single
        // underscore and once with a double underscore after the prefix.
        if (isContractBased)
        {
            // ── PostgreSQL（双下划线）──────────────────────────────────────────────
            if (!string.IsNullOrEmpty(info.PgHost))
            {
                values["PG_HOST"] = info.PgHost;
                values["PG_PORT"] = info.PgPort.ToString();
                values["PG_DATABASE"] = info.PgDatabase;
                values["PG_USER"] = info.PgUser;
                values["PG_PASSWORD"] = info.PgPassword;
                values["PG_CONNECTION_STRING"] = info.PgConnectionString;
                // 双下划线格式（.NET 兼容）
                values["PG__HOST"] = info.PgHost;
                values["PG__PORT"] = info.PgPort.ToString();
                values["PG__DATABASE"] = info.PgDatabase;
                values["PG__USER"] = info.PgUser;
                values["PG__PASSWORD"] = info.PgPassword;
                values["PG__CONNECTION_STRING"] = info.PgConnectionString;
            }

            // ── PostgreSQL 具名分槽（PG_<SLOT>_DATABASE、PG_<SLOT>_CONNECTION_STRING 等）────────
            foreach (var (natsSlot, pgSlot) in info.PgSlots)
            {
                // Slots with no database name are skipped before any key is built.
                if (string.IsNullOrEmpty(pgSlot.Database)) continue;
                var envSuffix = InfraSlotName.ToEnvVarSuffix(natsSlot);
                // An empty suffix would turn PG_{suffix}_HOST into PG__HOST and overwrite the
                // default database's keys, so such slots are skipped.
                if (string.IsNullOrEmpty(envSuffix)) continue;

                // With a suffix of REPORTS this writes PG_REPORTS_HOST and PG__REPORTS_HOST. The
                // double underscore appears only after PG, not before the field name.
                values[$"PG_{envSuffix}_HOST"] = pgSlot.Host;
                values[$"PG_{envSuffix}_PORT"] = pgSlot.Port.ToString();
                values[$"PG_{envSuffix}_DATABASE"] = pgSlot.Database;
                values[$"PG_{envSuffix}_USER"] = pgSlot.User;
                values[$"PG_{envSuffix}_PASSWORD"] = pgSlot.Password;
                values[$"PG_{envSuffix}_CONNECTION_STRING"] = pgSlot.ConnectionString;
                // 双下划线格式（.NET 兼容）
                values[$"PG__{envSuffix}_HOST"] = pgSlot.Host;
                values[$"PG__{envSuffix}_PORT"] = pgSlot.Port.ToString();
                values[$"PG__{envSuffix}_DATABASE"] = pgSlot.Database;
                values[$"PG__{envSuffix}_USER"] = pgSlot.User;
                values[$"PG__{envSuffix}_PASSWORD"] = pgSlot.Password;
                values[$"PG__{envSuffix}_CONNECTION_STRING"] = pgSlot.ConnectionString;
            }

            // ── Redis（双下划线 + SCREAMING_SNAKE_CASE）────────────────────────────
            if (!string.IsNullOrEmpty(info.RedisHost))
            {
                values["REDIS_CONFIGURATION_STRING"] = info.RedisConfigurationString;
                values["REDIS_URL"] = info.RedisUrl;
                values["REDIS_HOST"] = info.RedisHost;
                values["REDIS_PORT"] = info.RedisPort.ToString();
                values["REDIS_DB"] = info.RedisDb.ToString();
                values["REDIS_PASSWORD"] = info.RedisPassword;
                // A null RedisUser becomes an empty string, so both user keys are always present
                // once RedisHost is set.
                values["REDIS_USER"] = info.RedisUser ?? "";
                // 双下划线格式（.NET 兼容）
                values["REDIS__CONFIGURATION_STRING"] = info.RedisConfigurationString;
                values["REDIS__URL"] = info.RedisUrl;
                values["REDIS__HOST"] = info.RedisHost;
                values["REDIS__PORT"] = info.RedisPort.ToString();
                values["REDIS__DB"] = info.RedisDb.ToString();
                values["REDIS__PASSWORD"] = info.RedisPassword;
                values["REDIS__USER"] = info.RedisUser ?? "";
            }

            // ── MinIO（双下划线 + SCREAMING_SNAKE_CASE）─────────────────────────────
            if (!string.IsNullOrEmpty(info.MinioEndpoint))
            {
                // This block is gated on MinioEndpoint, whereas the summary's minio entry depends
                // on MinioHost.
                values["MINIO_ENDPOINT"] = info.MinioEndpoint;
                values["MINIO_HOST"] = info.MinioHost;
                values["MINIO_PORT"] = info.MinioPort.ToString();
                values["MINIO_BUCKET"] = info.MinioBucket;
                values["MINIO_ACCESS_KEY"] = info.MinioAccessKey;
                values["MINIO_SECRET_KEY"] = info.MinioSecretKey;
                // 双下划线格式（.NET 兼容）
                values["MINIO__ENDPOINT"] = info.MinioEndpoint;
                values["MINIO__HOST"] = info.MinioHost;
                values["MINIO__PORT"] = info.MinioPort.ToString();
                values["MINIO__BUCKET"] = info.MinioBucket;
                values["MINIO__ACCESS_KEY"] = info.MinioAccessKey;
                values["MINIO__SECRET_KEY"] = info.MinioSecretKey;
            }

            // ── NATS（双下划线 + SCREAMING_SNAKE_CASE）─────────────────────────────
            if (!string.IsNullOrEmpty(info.NatsUrl))
            {
                // NatsHost, user, password and token fall back to empty strings, so all seven keys
                // in each form are present once NatsUrl is set.
                values["NATS_URL"] = info.NatsUrl;
                values["NATS_HOST"] = info.NatsHost ?? "";
                values["NATS_PORT"] = info.NatsPort.ToString();
                values["NATS_SUBJECT_PREFIX"] = info.NatsSubjectPrefix;
                values["NATS_USER"] = info.NatsUser ?? "";
                values["NATS_PASSWORD"] = info.NatsPassword ?? "";
                values["NATS_TOKEN"] = info.NatsToken ?? "";
                // 双下划线格式（.NET 兼容）
                values["NATS__URL"] = info.NatsUrl;
                values["NATS__HOST"] = info.NatsHost ?? "";
                values["NATS__PORT"] = info.NatsPort.ToString();
                values["NATS__SUBJECT_PREFIX"] = info.NatsSubjectPrefix;
                values["NATS__USER"] = info.NatsUser ?? "";
                values["NATS__PASSWORD"] = info.NatsPassword ?? "";
                values["NATS__TOKEN"] = info.NatsToken ?? "";
            }
        }
        else
        {
            // ── camelCase 格式 ─────────────────────────────────────────────
            values["pgHost"] = info.PgHost;
            values["pgPort"] = info.PgPort.ToString();
            values["pgDatabase"] = info.PgDatabase;
            values["pgUser"] = info.PgUser;
            values["pgPassword"] = info.PgPassword;
            values["pgConnectionString"] = info.PgConnectionString;

            values["redisHost"] = info.RedisHost;
            values["redisPort"] = info.RedisPort.ToString();
            values["redisDb"] = info.RedisDb.ToString();
            values["redisUser"] = info.RedisUser;
            values["redisPassword"] = info.RedisPassword;
            values["redisUrl"] = info.RedisUrl;

            values["minioEndpoint"] = info.MinioEndpoint;
            values["minioHost"] = info.MinioHost;
            values["minioPort"] = info.MinioPort.ToString();
            values["minioBucket"] = info.MinioBucket;
            values["minioAccessKey"] = info.MinioAccessKey;
            values["minioSecretKey"] = info.MinioSecretKey;

            values["natsUrl"] = info.NatsUrl;
            values["natsSubjectPrefix"] = info.NatsSubjectPrefix;
            values["natsUser"] = info.NatsUser ?? "";
            values["natsPassword"] = info.NatsPassword ?? "";
            values["natsToken"] = info.NatsToken ?? "";
        }
    }

    /// <summary>仅契约化应用使用（__ 双下划线格式）。</summary>
    public static Dictionary<string, string> ToContractEnvVars(InfraConnectionInfo info)
    {
        // Uses ordinal comparison, unlike CollectAsync's case-insensitive map, so keys keep their
        // exact case. Only MergeInfra output is included, without MELNEVEX_INFRA_PROVIDED or
        // instance keys.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        MergeInfra(values, info, isContractBased: true);
        return values;
    }

    private static void MergeSso(
        IDictionary<string, string> values,
        string baseDomain,
        string appId,
        bool isContractBased,
        string subdomain)
    {
        var authority = "https" + ":" + "//" + "sso." + baseDomain;
        // The app id with -api appended, so notes gives notes-api. Contract packages receive this
        // value under both audience keys.
        var ssoAudience = appId + "-api";
        // redirect_uri 指向应用域名，而非 SSO 域名
        var ssoRedirectUri = $"https{":"}{"/"}{"/"}{subdomain}.{baseDomain}/signin-oidc";
        var postLogoutRedirectUri = $"https{":"}{"/"}{"/"}{subdomain}.{baseDomain}/signout-callback-oidc";

        if (isContractBased)
        {
            values["MELNEVEX_OIDC_AUTHORITY"] = authority;
            values["MELNEVEX_OIDC_API_AUDIENCE"] = ssoAudience;
            values["MELNEVEX_OIDC_AUDIENCE"] = ssoAudience;
            values["MELNEVEX_OIDC_REDIRECT_URI"] = ssoRedirectUri;
            values["MELNEVEX_OIDC_POST_LOGOUT_REDIRECT_URI"] = postLogoutRedirectUri;
        }
        else
        {
            values["ssoAuthority"] = authority;
            values["ssoAudience"] = ssoAudience;
            values["ssoRedirectUri"] = ssoRedirectUri;
            values["ssoPostLogoutRedirectUri"] = postLogoutRedirectUri;
        }
    }

    /// <summary>
    /// 构建 MELNEVEX_INFRA_PROVIDED 摘要字符串：
    /// e.g. "postgres=postgres:5432,redis=redis:6379,minio=minio:9000,nats=nats:4222"
    /// </summary>
    private static string BuildInfraSummary(InfraConnectionInfo info)
    {
        // Capacity 4 matches the four possible entries, which always appear in the order postgres,
        // redis, minio, nats.
        var parts = new System.Collections.Generic.List<string>(4);
        if (!string.IsNullOrEmpty(info.PgHost)) parts.Add($"postgres={info.PgHost}:{info.PgPort}");
        if (!string.IsNullOrEmpty(info.RedisHost)) parts.Add($"redis={info.RedisHost}:{info.RedisPort}");
        if (!string.IsNullOrEmpty(info.MinioHost)) parts.Add($"minio={info.MinioHost}:{info.MinioPort}");
        if (!string.IsNullOrEmpty(info.NatsHost)) parts.Add($"nats={info.NatsHost}:{info.NatsPort}");
        // With only Postgres at db:5432 and Redis at cache:6379 set, the result is
        // postgres=db:5432,redis=cache:6379. With no hosts set it is an empty string.
        return string.Join(",", parts);
    }

    private static string GenerateSecret()
    {
        // Thirty-two bytes from the cryptographic random generator give 256 bits of randomness.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Base64 of 32 bytes is 44 characters ending in one = pad. Trimming the pad and mapping +
        // and / to - and _ leaves a 43-character URL-safe string.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
