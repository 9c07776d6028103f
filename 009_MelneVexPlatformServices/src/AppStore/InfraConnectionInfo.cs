/*
 * Holds connection settings for Postgres, Redis, MinIO and NATS as settable values with defaults.
 * The Postgres and Redis connection strings are derived from the current property values on each
 * read, so they follow any later change. MinioEndpoint and NatsUrl, by contrast, are separate
 * stored strings that do not follow changes to their host and port properties.
 */
using MelneVex.Platform.Services.Domain;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Canonical infrastructure connection info for an app.
/// </summary>
public sealed class InfraConnectionInfo
{
    public string AppSlug { get; set; } = "";

    // PostgreSQL
    public string PgHost { get; set; } = "postgres";
    public int PgPort { get; set; } = 5432;
    public string PgDatabase { get; set; } = "";
    public string PgUser { get; set; } = "";
    public PostgresPassword PgPassword { get; set; } = new("default-password-changeme123");

    /// <summary>
    /// v4 multi-DB: pre-provisioned Postgres slots by name. Each slot carries
    /// its own host/port/db/user/password.
    ///
    /// Empty for legacy v3 apps that used `"postgres": true` — those paths
    /// use the singular <see cref="PgConnectionString"/>.
    /// </summary>
    public Dictionary<string, PgSlot> PgSlots { get; set; } = [];

    /// <summary>
    /// Built only from the single-database fields; PgSlots is not consulted, and each PgSlot has
    /// its own ConnectionString.
    /// </summary>
    public string PgConnectionString =>
        $"Host={PgHost};Port={PgPort};Database={PgDatabase};Username={PgUser};Password={PgPassword}";

    // Redis
    public string RedisHost { get; set; } = "redis";
    public int RedisPort { get; set; } = 6379;
    public string RedisPassword { get; set; } = "";
    public string RedisUser { get; set; } = "";
    public int RedisDb { get; set; }

    /// <summary>
    /// Redis URL that includes the per-app database index.
    /// </summary>
    public string RedisUrl
    {
        get
        {
            if (string.IsNullOrEmpty(RedisPassword))
                return $"redis://{RedisHost}:{RedisPort}/{RedisDb}";
            return string.IsNullOrEmpty(RedisUser) || RedisUser == "default"
                ? $"redis://:{RedisPassword}@{RedisHost}:{RedisPort}/{RedisDb}"
                : $"redis://{RedisUser}:{RedisPassword}@{RedisHost}:{RedisPort}/{RedisDb}";
        }
    }

    /// <summary>
    /// StackExchange.Redis connection string including the database index.
    /// </summary>
    public string RedisConfigurationString
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"{RedisHost}:{RedisPort}");
            // The user "default" is left out here as well, matching RedisUrl.
            if (!string.IsNullOrEmpty(RedisUser) && RedisUser != "default")
                sb.Append($",user={RedisUser}");
            if (!string.IsNullOrEmpty(RedisPassword))
                sb.Append($",password={RedisPassword}");
            sb.Append($",defaultDatabase={RedisDb}");
            // abortConnect=false makes StackExchange.Redis keep retrying in the background instead
            // of failing when the first connection attempt does not succeed.
            sb.Append(",abortConnect=false");
            return sb.ToString();
        }
    }

    // MinIO
    public string MinioHost { get; set; } = "minio";
    public int MinioPort { get; set; } = 9000;
    public string MinioEndpoint { get; set; } = "http://minio:9000";
    public string MinioBucket { get; set; } = "";
    public string MinioAccessKey { get; set; } = "";
    public string MinioSecretKey { get; set; } = "";

    /// <summary>
    /// Records the outcome of bucket setup; MinioBucketError stays null unless a message is
    /// assigned.
    /// </summary>
    public bool MinioBucketCreated { get; set; }
    public string? MinioBucketError { get; set; }

    // NATS
    public string NatsUrl { get; set; } = "nats://nats:4222";
    public string NatsHost { get; set; } = "nats";
    public int NatsPort { get; set; } = 4222;
    public string NatsSubjectPrefix { get; set; } = "";
    /// <summary>NATS auth: shared username. Empty when the platform runs without auth.</summary>
    public string NatsUser { get; set; } = "";
    /// <summary>
    /// NATS auth: per-app password. Empty in unauthenticated mode.
    /// </summary>
    public string NatsPassword { get; set; } = "";
    /// <summary>
    /// Legacy NATS token, retained for existing readers.
    /// New apps should read <see cref="NatsUser"/> + <see cref="NatsPassword"/>.
    /// </summary>
    public string? NatsToken { get; set; }
}
