/*
 * Holds the data that preflight checks read and one text helper they share. PreflightContext
 * carries the raw template, the pre-pulled images, the caller's known placeholder names and
 * optional extras, including a PackageCapabilities. PackageCapabilities pairs per-service on/off
 * flags with optional lists of named slots, and HasSlot answers slot lookups against those lists.
 * PreflightSentinels turns every double-brace placeholder into one fixed bare token so that the
 * template can be parsed as YAML without the placeholders getting in the way.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Capabilities the CTL is wired for at deploy time. Lets a preflight
/// check tell "package needs MinIO but CTL has no minio.endpoint
/// configured" apart from "package needs MinIO and CTL has it"
/// without baking special-case constructors into every check.
/// </summary>
/// <param name="Postgres">CTL-owned cluster configured.</param>
/// <param name="Redis">CTL-owned Redis configured.</param>
/// <param name="Minio">CTL-owned MinIO configured.</param>
/// <param name="Nats">CTL-owned NATS configured.</param>
/// <param name="Sso">Platform SSO authority + client secret configured.</param>
/// <param name="PostgresSlots">
/// Vendor-prefix slot names declared as PostgreSQL slots in
/// <c>vendor-prefixes.json</c> (e.g. <c>["primary"]</c>). Empty when the
/// package doesn't declare any vendor-prefix env vars or the file isn't
/// present. Drives per-slot env emission and the per-slot SQL credential
/// plane in <c>CompatConfigResolver</c> / <c>SqlProvisioningClient</c>.
/// </param>
/// <param name="RedisSlots">Same shape as <paramref name="PostgresSlots"/> but for Redis.</param>
/// <param name="MinioSlots">Same shape for MinIO. Each entry is its own bucket + IAM identity.</param>
/// <param name="NatsSlots">Same shape for NATS. Each entry is its own appId-scoped subject prefix.</param>
public sealed record PackageCapabilities(
    bool Postgres,
    bool Redis,
    bool Minio,
    bool Nats,
    bool Sso,
    IReadOnlyList<string>? PostgresSlots = null,
    IReadOnlyList<string>? RedisSlots = null,
    IReadOnlyList<string>? MinioSlots = null,
    IReadOnlyList<string>? NatsSlots = null)
{
    /// <summary>
    /// Every flag is false and no slot list is given, so HasSlot returns false for every category.
    /// </summary>
    public static PackageCapabilities None { get; } = new(
        Postgres: false, Redis: false, Minio: false, Nats: false, Sso: false,
        PostgresSlots: null, RedisSlots: null, MinioSlots: null, NatsSlots: null);

    /// <summary>
    /// Every flag is true, but the slot lists are still null, so HasSlot returns false here too;
    /// the flags and the slot lists are separate and neither implies the other.
    /// </summary>
    public static PackageCapabilities All { get; } = new(
        Postgres: true, Redis: true, Minio: true, Nats: true, Sso: true,
        PostgresSlots: null, RedisSlots: null, MinioSlots: null, NatsSlots: null);

    /// <summary>True if the named slot is declared for the given category.</summary>
    public bool HasSlot(PlatformEnvVarCatalog.Category category, string suffix)
    {
        // Only the four infrastructure categories map to a slot list. Any other category value
        // falls to null and is treated as having no slots.
        var slots = category switch
        {
            PlatformEnvVarCatalog.Category.Postgres => PostgresSlots,
            PlatformEnvVarCatalog.Category.Redis => RedisSlots,
            PlatformEnvVarCatalog.Category.Minio => MinioSlots,
            PlatformEnvVarCatalog.Category.Nats => NatsSlots,
            _ => null
        };
        // A null list and an empty list mean the same thing: no slot is declared.
        if (slots is null || slots.Count == 0) return false;
        foreach (var s in slots)
        {
            // Each declared slot name is first converted with InfraSlotName.ToEnvVarSuffix and
            // then compared with an ordinal, case-sensitive string equality. The caller must
            // therefore pass the suffix in that converted form, not the raw slot name.
            if (InfraSlotName.ToEnvVarSuffix(s) == suffix) return true;
        }
        return false;
    }
}

/// <summary>
/// Input bundle for <see cref="IPreflightChecker"/>. Providers populate
/// whichever fields they know about; checks tolerate null collections
/// (treat as "no info — skip the related checks").
///
/// <para>Comments are <b>not</b> stripped here. Conversion
/// to a YAML AST (which discards comments) happens inside the
/// <see cref="YamlParsePreflightCheck"/> only after placeholders have
/// been replaced with a neutral sentinel.</para>
/// </summary>
/// <param name="SchemaFieldNames">
/// Field names declared in the package's schema.json.
/// Null when the package has no schema or no fields.
/// </param>
public sealed record PreflightContext(
    string RawTemplate,
    IReadOnlyList<string> PrePulledImages,
    IReadOnlyList<string> KnownVariableNames,
    string? ContractPath = null,
    PackageCapabilities? Capabilities = null,
    IReadOnlyCollection<string>? SchemaFieldNames = null);

/// <summary>
/// Static helpers for preflight sentinel handling. Lives outside
/// <see cref="PreflightChecker"/> because the logic is pure and easier to
/// test as a free function.
///
/// <para>Used by
/// <see cref="YamlParsePreflightCheck"/> to strip placeholders before
/// parsing the rendered shape, and by the
/// <see cref="PreflightChecker.PreRenderPlaceholdersForParse"/> forwarder.</para>
/// </summary>
public static class PreflightSentinels
{
    /// <summary>
    /// The pattern needs at least one character that is not a closing brace between the delimiters.
    /// For example, "host: {{baseDomain}}" becomes "host: PLACEHOLDER_SENTINEL", but "{{}}" does
    /// not match and is left as it is. Surrounding text, including quotes, is kept, so a
    /// placeholder inside a quoted value stays quoted.
    /// </summary>
    public static string PreRenderPlaceholdersForParse(string template)
    {
        return System.Text.RegularExpressions.Regex.Replace(
            template, @"\{\{[^}]+\}\}", "PLACEHOLDER_SENTINEL");
    }
}
