/*
 * Catalog of the environment variable names the platform itself provides to contract-based apps
 * (the names PlatformEnvProvider writes), each with the capability it depends on. It answers
 * whether a name is platform-known and whether the platform can provide it under a given set of
 * PackageCapabilities, including PostgreSQL slot names of the form PG_{SLOT}_{FIELD}.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// The platform-provided environment variable names and what each one needs.
/// </summary>
public static class PlatformEnvVarCatalog
{
    /// <summary>What a platform variable depends on.</summary>
    public enum Category
    {
        /// <summary>Always provided (instance, domain, paths).</summary>
        Platform,
        Postgres,
        Redis,
        Minio,
        Nats,
        Sso,
    }

    private static readonly string[] PlatformVars =
    {
        "MELNEVEX_BASE_DOMAIN", "MELNEVEX_SUBDOMAIN", "MELNEVEX_DATA_DIR",
        "MELNEVEX_TRUSTED_CA_PATH", "MELNEVEX_TRUSTED_CA_HOST_PATH", "MELNEVEX_APP_ID",
        "MELNEVEX_LICENSE_STATUS_URL", "MELNEVEX_BACKUP_PRE_COMMAND", "MELNEVEX_BACKUP_POST_COMMAND",
        "MELNEVEX_BACKUP_ENDPOINT", "MELNEVEX_INFRA_PROVIDED",
        "APP_ID", "APP_DATA_DIR", "LAN_DOMAIN", "HOST_IP", "TRUSTED_CA_PATH", "TRUSTED_CA_HOST_PATH",
    };

    /// <summary>Field names written for the default database and for each slot.</summary>
    private static readonly string[] PgFields = { "HOST", "PORT", "DATABASE", "USER", "PASSWORD", "CONNECTION_STRING" };
    private static readonly string[] RedisFields = { "CONFIGURATION_STRING", "URL", "HOST", "PORT", "DB", "PASSWORD", "USER" };
    private static readonly string[] MinioFields = { "ENDPOINT", "HOST", "PORT", "BUCKET", "ACCESS_KEY", "SECRET_KEY", "PUBLIC_ENDPOINT" };
    private static readonly string[] NatsFields = { "URL", "HOST", "PORT", "SUBJECT_PREFIX", "USER", "PASSWORD", "TOKEN" };

    private static readonly string[] SsoVars =
    {
        "MELNEVEX_OIDC_AUTHORITY", "MELNEVEX_OIDC_API_AUDIENCE", "MELNEVEX_OIDC_AUDIENCE",
        "MELNEVEX_OIDC_REDIRECT_URI", "MELNEVEX_OIDC_POST_LOGOUT_REDIRECT_URI",
    };

    /// <summary>Every fixed name with its category; both the single and the double underscore
    /// spelling of each infrastructure key is listed.</summary>
    private static readonly Dictionary<string, Category> Known = Build();

    private static Dictionary<string, Category> Build()
    {
        var map = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in PlatformVars) map[v] = Category.Platform;
        foreach (var v in SsoVars) map[v] = Category.Sso;
        void AddInfra(string prefix, string[] fields, Category category)
        {
            foreach (var f in fields)
            {
                map[$"{prefix}_{f}"] = category;
                map[$"{prefix}__{f}"] = category;
            }
        }
        AddInfra("PG", PgFields, Category.Postgres);
        AddInfra("REDIS", RedisFields, Category.Redis);
        AddInfra("MINIO", MinioFields, Category.Minio);
        AddInfra("NATS", NatsFields, Category.Nats);
        return map;
    }

    /// <summary>Every fixed platform-provided name (slot names excluded).</summary>
    public static IEnumerable<string> AllKnownVarNames() => Known.Keys;

    /// <summary>True when the platform provides a variable of this name (fixed or slot form).</summary>
    public static bool IsKnown(string name) =>
        Known.ContainsKey(name) || TryParsePgSlotVar(name, out _);

    /// <summary>
    /// True when the platform can provide <paramref name="name"/> with the given capabilities;
    /// otherwise <paramref name="why"/> says what is missing.
    /// </summary>
    public static bool IsProviderable(string name, PackageCapabilities? capabilities, out string why)
    {
        var caps = capabilities ?? PackageCapabilities.None;
        if (Known.TryGetValue(name, out var category))
        {
            var available = category switch
            {
                Category.Platform => true,
                Category.Postgres => caps.Postgres,
                Category.Redis => caps.Redis,
                Category.Minio => caps.Minio,
                Category.Nats => caps.Nats,
                Category.Sso => caps.Sso,
                _ => false,
            };
            why = available ? "" : $"it needs the {category} capability, which the package does not declare";
            return available;
        }

        if (TryParsePgSlotVar(name, out var suffix))
        {
            if (caps.HasSlot(Category.Postgres, suffix))
            {
                why = "";
                return true;
            }
            why = $"no PostgreSQL slot with env suffix \"{suffix}\" is declared";
            return false;
        }

        why = "it is not a platform-provided variable";
        return false;
    }

    /// <summary>Recognises PG_{SLOT}_{FIELD} and PG__{SLOT}_{FIELD}; returns the slot suffix.</summary>
    private static bool TryParsePgSlotVar(string name, out string suffix)
    {
        suffix = "";
        string rest;
        if (name.StartsWith("PG__", StringComparison.OrdinalIgnoreCase)) rest = name[4..];
        else if (name.StartsWith("PG_", StringComparison.OrdinalIgnoreCase)) rest = name[3..];
        else return false;
        // The longest field that ends the name wins, so _CONNECTION_STRING is not read as _STRING.
        foreach (var field in PgFields.OrderByDescending(f => f.Length))
        {
            var tail = "_" + field;
            if (rest.Length > tail.Length && rest.EndsWith(tail, StringComparison.OrdinalIgnoreCase))
            {
                suffix = rest[..^tail.Length].ToUpperInvariant();
                return suffix.Length > 0;
            }
        }
        return false;
    }
}
