/*
 * Collects app metadata and platform settings in settable properties and flattens them into one
 * case-insensitive string dictionary of template variables through GetAllReserved. Each call
 * builds a fresh dictionary in three layers. First come flat camelCase keys that are always
 * present. Then come dotted `platform.*` and `infra.*` aliases, added only when their source value
 * is non-empty or positive. Last comes an optional `ports.internal`. The dictionary is a snapshot,
 * so later property changes don't reach it. When Infra is null, no backing-service keys of either
 * kind appear.
 */
using System.Collections.Generic;

namespace MelneVex.Platform.Services.AppStore
{
    /// <summary>
    /// The {{}} placeholder bag every template render pulls from, combining app metadata
    /// with platform settings. <see cref="Infra"/> exposes connection info for
    /// platform-relevant services (Postgres, Redis, MinIO, NATS), so templates use the
    /// same keys whatever infrastructure backs them.
    /// </summary>
    public sealed class PlatformContext
    {
        /// <summary>
        /// Platform-relevant cross-app service connection info. Typed properties
        /// (PgHost, RedisUrl, MinioEndpoint, ...) are provider-agnostic so templates
        /// stay platform-owned and values are swappable per deployment mode.
        /// </summary>
        public InfraConnectionInfo Infra { get; set; }

        /// <summary>
        /// Returns a new dictionary containing ALL reserved template variables with string values,
        /// ready to be passed to TemplateManager.Render().
        /// </summary>
        public Dictionary<string, string> GetAllReserved()
        {
            // OrdinalIgnoreCase so keys resolve in either spelling — `dependencyEndpoint`
            // (camelCase) and `DependencyEndpoint` (PascalCase) give the same value.
            var dict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["baseDomain"] = BaseDomain,
                ["hostIp"] = HostIp,
                ["appId"] = AppId,
                ["subdomain"] = Subdomain,
                ["image"] = Image,
                ["dataPath"] = DataPath,
                ["trustedCaPath"] = TrustedCaPath,
                ["trustedCaHostPath"] = TrustedCaHostPath,   // host path to extracted CA cert dir
                ["ssoAuthority"] = SsoAuthority,
                ["ssoInternalUrl"] = SsoInternalUrl,
                ["ssoClientId"] = SsoClientId,
                ["ssoClientSecret"] = SsoClientSecret,
            };

            // Infrastructure variables — expose all named service connection strings
            // as reserved variables so any app's template can reference them.
            if (Infra != null)
            {
                // With Infra set, every flat service key is written whatever its value, so an
                // empty host still yields a present key, unlike the dotted aliases below, which
                // are skipped when empty.
                dict["pgHost"]             = Infra.PgHost;
                // Numeric fields are always turned into text here, so a port of 0 becomes "0",
                // while the dotted form leaves out non-positive ports.
                dict["pgPort"]             = Infra.PgPort.ToString();
                dict["pgDatabase"]         = Infra.PgDatabase;
                dict["pgUser"]             = Infra.PgUser;
                // PgPassword goes through an explicit string cast here and again in the dotted
                // block, so both keys hold the same converted text.
                dict["pgPassword"]         = (string)Infra.PgPassword;
                dict["pgConnectionString"] = Infra.PgConnectionString;
                dict["redisHost"]          = Infra.RedisHost;
                dict["redisPort"]          = Infra.RedisPort.ToString();
                dict["redisDb"]            = Infra.RedisDb.ToString();
                dict["redisPassword"]      = Infra.RedisPassword;
                dict["redisUrl"]           = Infra.RedisUrl;
                dict["minioEndpoint"]      = Infra.MinioEndpoint;
                dict["minioBucket"]        = Infra.MinioBucket;
                dict["minioAccessKey"]     = Infra.MinioAccessKey;
                dict["minioSecretKey"]     = Infra.MinioSecretKey;
                dict["natsUrl"]            = Infra.NatsUrl;
                dict["natsSubjectPrefix"]  = Infra.NatsSubjectPrefix;
            }

            // Dotted-name aliases under the reserved namespaces:
            //   `platform.*` — platform runtime behaviour (SSO, CA mount, etc.)
            //   `infra.*`    — backing-service connection info (Postgres/Redis/MinIO/NATS)
            // Only set when the underlying value is present.
            if (!string.IsNullOrEmpty(SsoAuthority))
            {
                // The baseDomain alias is set separately below, so it does not depend on
                // SSO being configured.
                dict["platform.sso.authority"]   = SsoAuthority;
            }
            if (!string.IsNullOrEmpty(BaseDomain)) dict["platform.domain.baseDomain"] = BaseDomain;
            // Each SSO alias checks its own value, so a client id without a secret yields
            // `platform.sso.clientId` but no `platform.sso.clientSecret`.
            if (!string.IsNullOrEmpty(SsoClientId)) dict["platform.sso.clientId"]     = SsoClientId;
            if (!string.IsNullOrEmpty(SsoClientSecret)) dict["platform.sso.clientSecret"] = SsoClientSecret;
            if (!string.IsNullOrEmpty(SsoInternalUrl)) dict["platform.sso.internalUrl"]   = SsoInternalUrl;
            // TrustedCaPath has a non-empty default, so this alias is present unless a caller
            // clears the path; TrustedCaHostPath has no dotted alias.
            if (!string.IsNullOrEmpty(TrustedCaPath)) dict["platform.trustedca.path"]   = TrustedCaPath;

            if (Infra != null)
            {
                // Host and port each get both an `infra.postgres.*` and a `platform.postgres.*`
                // alias, while the other Postgres fields exist only under `infra.*`, with PgUser
                // exposed as `username`.
                if (!string.IsNullOrEmpty(Infra.PgHost))     { dict["infra.postgres.host"]             = Infra.PgHost;             dict["platform.postgres.host"]  = Infra.PgHost;  }
                // Only positive ports are aliased: PgPort 5432 gives "5432" under both names,
                // while 0 or a negative value leaves both aliases out.
                if (Infra.PgPort > 0)                        { dict["infra.postgres.port"]             = Infra.PgPort.ToString();  dict["platform.postgres.port"]  = Infra.PgPort.ToString(); }
                if (!string.IsNullOrEmpty(Infra.PgDatabase)) dict["infra.postgres.database"]           = Infra.PgDatabase;
                if (!string.IsNullOrEmpty(Infra.PgUser))     dict["infra.postgres.username"]           = Infra.PgUser;
                if (!string.IsNullOrEmpty((string)Infra.PgPassword)) dict["infra.postgres.password"]   = (string)Infra.PgPassword;
                if (!string.IsNullOrEmpty(Infra.PgConnectionString)) dict["infra.postgres.connectionString"] = Infra.PgConnectionString;
                if (!string.IsNullOrEmpty(Infra.RedisUrl))   dict["infra.redis.url"]                   = Infra.RedisUrl;
                if (!string.IsNullOrEmpty(Infra.RedisHost))  dict["infra.redis.host"]                  = Infra.RedisHost;
                if (Infra.RedisPort > 0)                     dict["infra.redis.port"]                  = Infra.RedisPort.ToString();
                // The db alias is written only when the db is non-zero or a password is set: db 0
                // with password "x" gives `infra.redis.db` = "0", db 0 with no password gives no
                // key, and db 2 gives "2".
                if (Infra.RedisDb > 0 || !string.IsNullOrEmpty(Infra.RedisPassword))
                                                              dict["infra.redis.db"]                    = Infra.RedisDb.ToString();
                if (!string.IsNullOrEmpty(Infra.RedisPassword)) dict["infra.redis.password"]            = Infra.RedisPassword;
                if (!string.IsNullOrEmpty(Infra.MinioEndpoint)) dict["infra.minio.endpoint"]            = Infra.MinioEndpoint;
                // A non-empty bucket also sets the extra flat key `minioBucketName`, which, unlike
                // `minioBucket`, is absent when the bucket is empty.
                if (!string.IsNullOrEmpty(Infra.MinioBucket))   { dict["infra.minio.bucket"]            = Infra.MinioBucket;        dict["minioBucketName"]         = Infra.MinioBucket; }
                if (!string.IsNullOrEmpty(Infra.MinioAccessKey)) dict["infra.minio.accessKey"]          = Infra.MinioAccessKey;
                if (!string.IsNullOrEmpty(Infra.MinioSecretKey)) dict["infra.minio.secretKey"]          = Infra.MinioSecretKey;
                if (!string.IsNullOrEmpty(Infra.NatsUrl))        dict["infra.nats.url"]                 = Infra.NatsUrl;
                if (!string.IsNullOrEmpty(Infra.NatsSubjectPrefix)) dict["infra.nats.subjectPrefix"]    = Infra.NatsSubjectPrefix;
                // NatsUser, NatsPassword and NatsToken have no flat key above, so templates can
                // reach them only through these dotted names.
                if (!string.IsNullOrEmpty(Infra.NatsUser))         dict["infra.nats.user"]             = Infra.NatsUser;
                if (!string.IsNullOrEmpty(Infra.NatsPassword))     dict["infra.nats.password"]         = Infra.NatsPassword;
                if (!string.IsNullOrEmpty(Infra.NatsToken))        dict["infra.nats.token"]            = Infra.NatsToken;
            }

            // ports.internal — lets templates reference the app's internal listen port
            // as {{ports.internal}}.
            if (Ports.Internal > 0)
            {
                // Set only for a positive port: Internal 8080 gives "8080", and with 0 the key is
                // absent from the dictionary.
                dict["ports.internal"] = Ports.Internal.ToString();
            }

            // A new dictionary is built on every call, so callers may add or overwrite entries
            // without affecting later calls.
            return dict;
        }

        /// <summary>
        /// BaseDomain defaults to a non-empty domain, so `baseDomain` is empty only if a caller
        /// overrides it; the other strings here default to empty rather than null.
        /// </summary>
        public string BaseDomain { get; set; } = "mylan.test";
        public string HostIp { get; set; } = "";
        public string AppId { get; set; } = "";
        public string Subdomain { get; set; } = "";
        public string Image { get; set; } = "";
        public string DataPath { get; set; } = "";
        public string TrustedCaPath     { get; set; } = "/etc/ssl/certs/melnevex-root-ca.crt";
        public string TrustedCaHostPath { get; set; } = "/data/certs/root-ca.crt";  // host path for mounting into containers
        public string SsoAuthority { get; set; } = "";
        public string SsoInternalUrl { get; set; } = "";
        public string SsoClientId  { get; set; } = "";
        public string SsoClientSecret { get; set; } = "";
        /// <summary>
        /// Ports starts as an empty PlatformPorts, so GetAllReserved can read Ports.Internal
        /// without a null check as long as no caller assigns null.
        /// </summary>
        public PlatformPorts Ports { get; set; } = new();
    }

    /// <summary>
    /// Holds the app's internal listen port; the default of 0 means unset and keeps
    /// `ports.internal` out of the dictionary.
    /// </summary>
    public sealed class PlatformPorts
    {
        public int Internal { get; set; }
    }
}
