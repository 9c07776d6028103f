/*
 * Holds every credential issued to one app instance: SSO client details and PostgreSQL, Redis,
 * MinIO and NATS connection values. It turns them into labelled groups for display. SecretGroups
 * is rebuilt on every read. A service's group appears only when its key field is set, and blank
 * values are dropped within a group. SecretGroup and SecretEntry are the records it returns, with
 * Secret true only for passwords, secret keys, tokens and the client secret.
 */
namespace MelneVex.Platform.Services.Models;

public class AppSecretRecord
{
    public string InstanceId { get; set; } = "";
    public string AppId { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Domain { get; set; } = "";

    public string SsoClientId { get; set; } = "";
    public string SsoClientSecret { get; set; } = "";
    public string SsoAuthority { get; set; } = "";
    public string SsoRedirectUri { get; set; } = "";
    public string SsoScopes { get; set; } = "";

    public string PgHost { get; set; } = "";
    public int PgPort { get; set; }
    public string PgDatabase { get; set; } = "";
    public string PgUser { get; set; } = "";
    public string PgPassword { get; set; } = "";

    public string RedisHost { get; set; } = "";
    public int RedisPort { get; set; }
    public int RedisDb { get; set; }
    public string RedisUser { get; set; } = "";
    public string RedisPassword { get; set; } = "";

    public string MinioEndpoint { get; set; } = "";
    public string MinioBucket { get; set; } = "";
    public string MinioAccessKey { get; set; } = "";
    public string MinioSecretKey { get; set; } = "";

    public string NatsUrl { get; set; } = "";
    public string NatsUser { get; set; } = "";
    public string NatsPassword { get; set; } = "";
    public string? NatsToken { get; set; }

    /// <summary>
    /// Both timestamps take the UTC time at construction; nothing in this class updates UpdatedAt
    /// afterwards.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // ── smart display helpers ─────────────────────────────

    public IReadOnlyList<SecretGroup> SecretGroups
    {
        get
        {
            // A new list is built on each access, so no result is cached. Groups come out in fixed
            // order: SSO, PostgreSQL, Redis, MinIO, NATS. A record with no SSO id or secret, host,
            // endpoint or URL gives an empty list.
            var groups = new List<SecretGroup>();

            // Either the client id or the secret is enough to show the group; blank Authority or
            // Redirect URI entries are then removed by the filter below.
            if (!string.IsNullOrEmpty(SsoClientId) || !string.IsNullOrEmpty(SsoClientSecret))
            {
                var ssoEntries = new List<SecretEntry>
                {
                    new("Client ID", SsoClientId, false),
                    new("Client Secret", SsoClientSecret, true),
                    new("Authority", SsoAuthority, false),
                    new("Redirect URI", SsoRedirectUri, false)
                };

                if (!string.IsNullOrEmpty(SsoScopes))
                    ssoEntries.Add(new("Scopes", SsoScopes, false));

                // The Where is deferred, but each entry already holds its string, so later
                // enumeration shows the values as they were at this call.
                groups.Add(new SecretGroup("SSO / OIDC", ssoEntries.Where(e => !string.IsNullOrEmpty(e.Value))));
            }

            // The group depends on PgHost alone. Port always survives the filter because int text
            // is never empty, so an unset port shows as "0". Example: host and database set, user
            // and password blank gives Host, Port and Database.
            if (!string.IsNullOrEmpty(PgHost))
            {
                groups.Add(new SecretGroup("PostgreSQL", new[]
                {
                    new SecretEntry("Host", PgHost, false),
                    new SecretEntry("Port", PgPort.ToString(), false),
                    new SecretEntry("Database", PgDatabase, false),
                    new SecretEntry("User", PgUser, false),
                    new SecretEntry("Password", PgPassword, true),
                }.Where(e => !string.IsNullOrEmpty(e.Value))));
            }

            // Port and DB are kept even when zero, for the same reason as the PostgreSQL port.
            if (!string.IsNullOrEmpty(RedisHost))
            {
                groups.Add(new SecretGroup("Redis", new[]
                {
                    new SecretEntry("Host", RedisHost, false),
                    new SecretEntry("Port", RedisPort.ToString(), false),
                    new SecretEntry("DB", RedisDb.ToString(), false),
                    new SecretEntry("User", RedisUser, false),
                    new SecretEntry("Password", RedisPassword, true),
                }.Where(e => !string.IsNullOrEmpty(e.Value))));
            }

            // Only the endpoint gates this group; bucket and keys are shown when non-empty.
            if (!string.IsNullOrEmpty(MinioEndpoint))
            {
                groups.Add(new SecretGroup("MinIO", new[]
                {
                    new SecretEntry("Endpoint", MinioEndpoint, false),
                    new SecretEntry("Bucket", MinioBucket, false),
                    new SecretEntry("Access Key", MinioAccessKey, false),
                    new SecretEntry("Secret Key", MinioSecretKey, true),
                }.Where(e => !string.IsNullOrEmpty(e.Value))));
            }

            // NATS adds entries by explicit checks instead of a filter. The guard makes the URL
            // entry non-empty, so a URL-only record yields a group with one entry.
            if (!string.IsNullOrEmpty(NatsUrl))
            {
                var natsEntries = new List<SecretEntry> { new SecretEntry("URL", NatsUrl, false) };
                if (!string.IsNullOrEmpty(NatsUser)) natsEntries.Add(new SecretEntry("User", NatsUser, false));
                if (!string.IsNullOrEmpty(NatsPassword)) natsEntries.Add(new SecretEntry("Password", NatsPassword, true));
                // IsNullOrEmpty has ruled out null, so the ! only silences the nullable warning.
                if (!string.IsNullOrEmpty(NatsToken)) natsEntries.Add(new SecretEntry("Token", NatsToken!, true));
                groups.Add(new SecretGroup("NATS", natsEntries));
            }

            return groups;
        }
    }
}

/// <summary>
/// In the SSO, PostgreSQL, Redis and MinIO groups, Entries is a lazy query, so each enumeration
/// runs the filter again.
/// </summary>
public record SecretGroup(string Title, IEnumerable<SecretEntry> Entries);
public record SecretEntry(string Label, string Value, bool Secret);
