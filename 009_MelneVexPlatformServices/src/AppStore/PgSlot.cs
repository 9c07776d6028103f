/*
 * Models one named Postgres database slot and builds its connection string, refusing to do so
 * while the password still holds its initial value. InfraSlotName turns a slot name into the
 * suffix used when naming per-slot environment variables.
 */
using System.Text;
using System.Text.Json.Serialization;
using MelneVex.Platform.Services.Domain;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// A single named Postgres slot with its own connection details.
/// </summary>
public sealed class PgSlot
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "melnevex-postgres";
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = "";
    public string User { get; set; } = "";
    public PostgresPassword Password { get; set; } = new("placeholder-not-set-yet-XX");

    /// <summary>
    /// Connection string for this slot. Throws when the password is still the placeholder.
    /// </summary>
    public string ConnectionString
    {
        get
        {
            // The initial Password value begins with "placeholder-", so reading this on a slot
            // whose password was never assigned throws instead of returning a connection string.
            // The check is ordinal and applies to any password with that prefix.
            if (Password.Value.StartsWith("placeholder-", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "PgSlot '" + Name + "': Password was not set before ConnectionString was read. " +
                    "PopulateDefaults / TryEnhancePostgresAsync must set Password from " +
                    "PlatformSecrets.ResolvePostgresAppPassword before this slot is exposed to PlatformEnvProvider.");
            return $"Host={Host};Port={Port};Database={Database};Username={User};Password={Password}";
        }
    }

    /// <summary>Upper-case env var suffix derived from <see cref="Name"/>.</summary>
    [JsonIgnore]
    public string EnvVarSuffix => InfraSlotName.ToEnvVarSuffix(Name);
}

/// <summary>
/// Helpers for infra slot names.
/// </summary>
public static class InfraSlotName
{
    /// <summary>
    /// Upper-cases ASCII letters, keeps digits and replaces everything else with '_'.
    /// </summary>
    public static string ToEnvVarSuffix(string name)
    {
        // Null or empty names give an empty suffix.
        if (string.IsNullOrEmpty(name)) return "";

        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            // Only ASCII letters and digits are kept: "pg-v2" gives "PG_V2", "tv.main" gives
            // "TV_MAIN", and a non-ASCII letter such as "é" becomes '_'.
            if (c >= 'A' && c <= 'Z')
                sb.Append(c);
            else if (c >= '0' && c <= '9')
                sb.Append(c);
            else if (c >= 'a' && c <= 'z')
                sb.Append((char)(c - 'a' + 'A'));
            else
                sb.Append('_');
        }
        return sb.ToString();
    }
}
