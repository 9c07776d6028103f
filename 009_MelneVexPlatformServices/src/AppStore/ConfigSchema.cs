/*
 * Contract model deserialised with System.Text.Json, with each property bound by its explicit
 * JsonPropertyName. Every nested block has a non-null default instance, so a contract that omits
 * fields, sso, events, infra, backup or imageSource still yields usable objects holding the
 * defaults shown. Infra service entries go through InfraServiceRequirementConverter, which accepts
 * either a boolean or an array of slot names. When writing, the converter emits whichever of the
 * two forms the value holds. Implicit conversions between bool and InfraServiceRequirement let
 * code assign or test a requirement as a plain boolean.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Top-level contract schema model. One ConfigSchema per installed app.
/// </summary>
public sealed class ConfigSchema
{
    /// <summary>
    /// Defaults to "1.0" when the contract omits it, and this type does not validate the value.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "";

    /// <summary>
    /// A contract with no fields key gives an empty list rather than null.
    /// </summary>
    [JsonPropertyName("fields")]
    public List<ConfigField> Fields { get; set; } = [];

    [JsonPropertyName("sso")]
    public SsoConfig Sso { get; set; } = new();

    [JsonPropertyName("events")]
    public EventsConfig Events { get; set; } = new();

    [JsonPropertyName("infra")]
    public InfraRequirements Infra { get; set; } = new();

    // Backup hooks and endpoint (optional).
    [JsonPropertyName("backup")]
    public BackupRequirements Backup { get; set; } = new();

    // Optional hints for the install page's Image Source picker.
    [JsonPropertyName("imageSource")]
    public ImageSourceConfig ImageSource { get; set; } = new();
}

public sealed class EventsConfig
{
    /// <summary>
    /// Absent subscriptions give an empty list.
    /// </summary>
    [JsonPropertyName("subscriptions")]
    public List<EventSubscriptionDecl> Subscriptions { get; set; } = [];
}

public sealed class EventSubscriptionDecl
{
    [JsonPropertyName("sourceAppId")]
    public string SourceAppId { get; set; } = "";

    /// <summary>
    /// An omitted eventType defaults to "*", while an omitted sourceAppId stays empty.
    /// </summary>
    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = "*";
}

/// <summary>
/// Identifies which OIDC fields the platform manages for an app.
/// When Enabled is false, the platform does nothing SSO-related — the app
/// handles OIDC setup itself.
/// </summary>
public sealed class SsoConfig
{
    /// <summary>
    /// True when the platform should auto-register an OpenIddict client for this app.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// When true, platform lifecycle operations will create/delete the OIDC client
    /// with the container. When false, the admin must register the client manually.
    /// </summary>
    [JsonPropertyName("autoRegister")]
    public bool AutoRegister { get; set; } = true;

    /// <summary>
    /// Optional override of the client_name given to the created client.
    /// </summary>
    [JsonPropertyName("clientName")]
    public string ClientName { get; set; } = "";

    /// <summary>
    /// Callback URL template.
    /// </summary>
    [JsonPropertyName("redirectUriPattern")]
    public string RedirectUriPattern { get; set; } = "";

    /// <summary>
    /// Post-logout redirect URI template.
    /// </summary>
    [JsonPropertyName("postLogoutUriPattern")]
    public string PostLogoutUriPattern { get; set; } = "";

    /// <summary>
    /// OAuth2 scopes requested by the client. "openid" is mandatory for OIDC flows.
    /// </summary>
    [JsonPropertyName("scopes")]
    public List<string> Scopes { get; set; } = ["openid", "profile", "email"];

    /// <summary>
    /// Supported grant types. "authorization_code" is the standard authorization_code + PKCE flow.
    /// "refresh_token" enables silent token renewal.
    /// </summary>
    [JsonPropertyName("grantTypes")]
    public List<string> GrantTypes { get; set; } = ["authorization_code", "refresh_token"];

    /// <summary>
    /// Client authentication method.
    /// </summary>
    [JsonPropertyName("clientAuthMethod")]
    public string ClientAuthMethod { get; set; } = "client_secret_post";
}

public sealed class InfraRequirements
{
    /// <summary>
    /// Defaults to "per-app". Only a value equal to "shared", ignoring case, turns IsSharedMode on,
    /// so any other string, including a misspelling, behaves as per-app.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "per-app";

    /// <summary>
    /// True when <see cref="Mode"/> is "shared" (case-insensitive).
    /// </summary>
    public bool IsSharedMode =>
        string.Equals(Mode, "shared", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// `"postgres": true` (legacy single-database slot) or
    /// `"postgres": ["slot1", "slot2"]` (named slots, one per DB).
    /// </summary>
    [JsonPropertyName("postgres")]
    public InfraServiceRequirement Postgres { get; set; } = new();

    /// <summary>
    /// Redis slot requirement. Same wire-format rules as <see cref="Postgres"/>.
    /// </summary>
    [JsonPropertyName("redis")]
    public InfraServiceRequirement Redis { get; set; } = new();

    /// <summary>
    /// Uses the same bool-or-array converter as Postgres and Redis, through the attribute on
    /// InfraServiceRequirement.
    /// </summary>
    [JsonPropertyName("minio")]
    public InfraServiceRequirement Minio { get; set; } = new();

    [JsonPropertyName("nats")]
    public InfraServiceRequirement Nats { get; set; } = new();
}

/// <summary>
/// Backup requirements declared by an app.
/// </summary>
public sealed class BackupRequirements
{
    /// <summary>
    /// Null when the contract has no hooks object; Endpoint is likewise null when omitted.
    /// </summary>
    [JsonPropertyName("hooks")]
    public BackupHooks? Hooks { get; set; }

    [JsonPropertyName("endpoint")]
    public string? Endpoint { get; set; }
}

/// <summary>
/// Commands run before and after a backup.
/// </summary>
public sealed class BackupHooks
{
    [JsonPropertyName("preCommand")]
    public string? PreCommand { get; set; }

    [JsonPropertyName("postCommand")]
    public string? PostCommand { get; set; }
}

/// <summary>
/// Per-service infra requirement. Supports BOTH v3 and v4 wire formats:
///   - bool: <c>"postgres": true</c>  → legacy single slot
///   - list: <c>"postgres": ["a", "b"]</c>  → named slots
///
/// The custom JsonConverter below keeps the wire format flexible while
/// giving callers a strongly-typed property to query.
/// </summary>
[JsonConverter(typeof(InfraServiceRequirementConverter))]
public sealed class InfraServiceRequirement
{
    /// <summary>True when the service should be provisioned (either v3 bool or
    /// v4 list with at least one slot name).</summary>
    public bool Enabled { get; set; }

    /// <summary>Named slots declared by the app (e.g. ["pgv", "tv"]).
    /// Empty when the service was declared as a legacy v3 bool.</summary>
    public List<string> Slots { get; set; } = [];

    /// <summary>True if the app used the v4 array format with named slots.</summary>
    [JsonIgnore]
    public bool HasNamedSlots => Slots.Count > 0;

    /// <summary>True if the app used the v3 bool format (legacy, single slot).</summary>
    [JsonIgnore]
    public bool IsLegacySingle => Enabled && Slots.Count == 0;

    /// <summary>Legacy v3 constructor — `true` maps here.</summary>
    public static InfraServiceRequirement Legacy() =>
        new() { Enabled = true };

    /// <summary>Service disabled - also the default state before a contract is loaded.</summary>
    public static InfraServiceRequirement Disabled() => new();

    /// <summary>v4 constructor — array of slot name strings.</summary>
    public static InfraServiceRequirement WithSlots(IEnumerable<string> slots) =>
        new() { Enabled = true, Slots = slots.ToList() };

    // Implicit conversions keep v3 callers compiling.

    public static implicit operator InfraServiceRequirement(bool enabled) =>
        enabled ? Legacy() : Disabled();

    /// <summary>
    /// Converting to bool reads Enabled only, so a requirement with named slots tests true exactly
    /// like the legacy form.
    /// </summary>
    public static implicit operator bool(InfraServiceRequirement r) => r.Enabled;
}

/// <summary>
/// JsonConverter that handles both bool and array<string> for infra service blocks.
/// </summary>
public sealed class InfraServiceRequirementConverter : JsonConverter<InfraServiceRequirement>
{
    /// <summary>
    /// Reads the value at the current token; only true, false, null and an array are accepted.
    /// </summary>
    public override InfraServiceRequirement Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return InfraServiceRequirement.Legacy();

            case JsonTokenType.False:
                return InfraServiceRequirement.Disabled();

            // JSON null is treated the same as false.
            case JsonTokenType.Null:
                return InfraServiceRequirement.Disabled();

            case JsonTokenType.StartArray:
            {
                // Deserialising the list consumes the array up to its end token, which leaves the
                // reader where the serializer expects a converter to stop. A non-string element
                // makes this call throw a JsonException.
                var arr = JsonSerializer.Deserialize<List<string>>(ref reader, options) ?? [];
                var cleaned = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in arr)
                {
                    // Blank entries are dropped and the rest are trimmed. Duplicates are removed
                    // ignoring case, with the first spelling kept: ["pg", " PG ", "", "tv"]
                    // becomes ["pg", "tv"].
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    var trimmed = s.Trim();
                    if (seen.Add(trimmed)) cleaned.Add(trimmed);
                }
                // WithSlots marks the requirement enabled even when the cleaned list is empty, so
                // [] or [""] reads as enabled with no slots, and IsLegacySingle then reports true.
                return InfraServiceRequirement.WithSlots(cleaned);
            }

            default:
                // Strings, numbers and objects end here with a JsonException naming the token
                // type.
                throw new JsonException(
                    $"infra.{{service}} must be true, false, or an array of slot-name strings. " +
                    $"Got token type {reader.TokenType}.");
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        InfraServiceRequirement value,
        JsonSerializerOptions options)
    {
        // Writer preserves the original format the app used.
        if (value.HasNamedSlots)
        {
            JsonSerializer.Serialize(writer, value.Slots, options);
        }
        else
        {
            // Without slots only Enabled is written, so an empty array read earlier comes back as
            // true, while legacy and disabled values round-trip unchanged.
            writer.WriteBooleanValue(value.Enabled);
        }
    }
}
