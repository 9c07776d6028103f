/*
 * Scans the raw template for placeholder problems and reports up to two critical issues. The set
 * of known names is the platform-reserved names plus the caller's KnownVariableNames, all compared
 * without regard to case. TemplateRenderer lists the placeholders in the template, and every name
 * not in the known set is collected into a single unresolved_placeholders issue. A second,
 * independent renderer scan finds expressions that do not lex as placeholders and reports them all
 * together as invalid_syntax_expressions. Running at order 300, this is the last of the three
 * shown checks.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Catches two failure modes:
///
/// <list type="number">
/// <item><description>
/// <b>Unresolved {{var}}</b>: placeholders that resolve neither against the
/// platform-reserved names nor against the caller-supplied
/// knownVariableNames set; anything outside those is a typo
/// or a reference to a value the package didn't declare.
/// </description></item>
/// <item><description>
/// <b>Invalid template syntax</b>: <c>{{...}}</c> expressions that don't
/// lex as a recognized placeholder. The renderer passes these through
/// unchanged, so the rendered compose still LOOKS valid YAML — but they
/// usually mean the package's compose template contains
/// example/documentation markup that happens to use the
/// <c>{{ }}</c> delimiters (Scriban / OpenTemplater style), or a real
/// placeholder the renderer doesn't know how to evaluate.
/// </description></item>
/// </list>
/// </summary>
public sealed class PlaceholderPreflightCheck : IOrderedPreflightCheck
{
    public string Name => "Placeholder";
    public int Order => PreflightOrders.Placeholder;

    /// <summary>
    /// Platform-reserved placeholder names. These names are
    /// recognized by the platform's renderer, so they are never
    /// flagged as "unresolved". Lower-case dotted aliases
    /// (<c>infra.minio.endpoint</c>) live in this set too alongside the
    /// camelCase names (<c>minioEndpoint</c>).
    ///
    /// <para>Typed as <c>IReadOnlySet&lt;string&gt;</c> so no caller can
    /// mutate the set; the OrdinalIgnoreCase comparer means admins won't
    /// see "unresolved placeholder" findings just over case differences.</para>
    /// </summary>
    private static readonly IReadOnlySet<string> PlatformReservedNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // appId derivatives baked into the render context every package gets.
            "baseDomain", "hostIp", "appId", "subdomain", "image", "dataPath",
            // TLS/SSO/upload-size fields the renderer synthesizes from server config.
            "trustedCaPath", "trustedCaHostPath",
            "ssoAuthority", "ssoInternalUrl", "ssoClientId", "ssoClientSecret", "ssoAudience",
            "auditArchiveBucket", "maxUploadSizeMb",
            // Platform vendor + infra fields covered by the resolver context.
            // Both the unprefixed names and the namespaced platform.* / infra.*
            // aliases are accepted.
            "pgHost", "pgPort", "pgDatabase", "pgUser", "pgPassword", "pgConnectionString",
            "redisHost", "redisPort", "redisDb", "redisPassword", "redisUrl",
            "minioEndpoint", "minioBucket", "minioBucketName", "minioAccessKey", "minioSecretKey",
            "natsUrl", "natsSubjectPrefix",
            "platform.sso.authority", "platform.sso.clientId", "platform.sso.clientSecret",
            "platform.sso.internalUrl",
            "platform.trustedca.path", "platform.domain.baseDomain",
            "platform.postgres.host", "platform.postgres.port",
            "infra.postgres.host", "infra.postgres.port", "infra.postgres.database",
            "infra.postgres.username", "infra.postgres.password",
            "infra.postgres.connectionString",
            "infra.redis.url", "infra.redis.host", "infra.redis.port", "infra.redis.db",
            "infra.redis.password",
            "infra.minio.endpoint", "infra.minio.bucket",
            "infra.minio.accessKey", "infra.minio.secretKey",
            "infra.nats.url", "infra.nats.subjectPrefix",
            // Identifiers a template derives itself and references further down.
            "APP_ID", "HOST_PORT", "LAN_DOMAIN", "APP_DATA_DIR", "VOLUME_SUFFIX", "ports.internal",
        };

    /// <summary>
    /// The renderer built in CheckAsync gets this no-op logger, so anything it logs while scanning
    /// is discarded.
    /// </summary>
    private static readonly ILogger<TemplateRenderer> NullLogger = NullLogger<TemplateRenderer>.Instance;

    public Task CheckAsync(PreflightContext context, PreflightReport report, CancellationToken ct)
    {
        // Build the "is this placeholder known?" set from:
        //   - platform-reserved names (always)
        //   - the caller-supplied knownVariableNames (contract slots +
        //     declared vendor prefixes + auto-gens)
        var known = new HashSet<string>(PlatformReservedNames, StringComparer.OrdinalIgnoreCase);
        // Caller names are added to a fresh copy of the reserved set. Because of this,
        // PlatformReservedNames never changes and names from one run never carry over into
        // another.
        if (context.KnownVariableNames is not null)
            foreach (var n in context.KnownVariableNames) known.Add(n);

        // A new renderer is created on every call and is never shared between runs.
        var renderer = new TemplateRenderer(NullLogger);
        var placeholders = renderer.FindPlaceholders(context.RawTemplate);
        // The unknown set also ignores case, so "{{Foo}}" and "{{foo}}" are reported once, using
        // whichever spelling came first.
        var unknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ph in placeholders)
            if (!known.Contains(ph)) unknown.Add(ph);

        // All unknown names go into one issue rather than one issue per name.
        if (unknown.Count > 0)
        {
            // Each name is wrapped back in double braces. For example, an unknown dbHost is listed
            // as "{{dbHost}}".
            report.Add("critical", "unresolved_placeholders",
                "Compose has unresolved placeholders: " + string.Join(", ", unknown.Select(p => $"{{{{{p}}}}}")),
                fix: "These must be replaced before deploy. Check the Review step.");
        }

        // This scan runs whether or not unknown names were found, so a template can receive both
        // issues.
        var invalidExpressions = renderer.FindInvalidExpressions(context.RawTemplate);
        if (invalidExpressions.Count > 0)
        {
            // The issue is critical, so HasCritical becomes true even though the description says
            // the rendered compose stays valid. The expressions are listed exactly as the renderer
            // returned them.
            report.Add("critical", "invalid_syntax_expressions",
                "Compose template contains expressions that are not valid MelneVex placeholders: " +
                string.Join(", ", invalidExpressions) +
                ". These are usually YAML comments using `{{...}}` as a documentation example or " +
                "syntax from a different templating engine (Scriban, OpenTemplater, etc.). The " +
                "legacy template renderer leaves them in the output unchanged, so the rendered compose is still " +
                "valid, but they signal that the package needs to be cleaned up.",
                fix: "Either remove the offending lines from the package's compose.yaml.template, " +
                     "or migrate the package to the compose.contract.json format (no template rendering, no comment-vs-placeholder ambiguity).");
        }
        // The check does all its work synchronously and returns an already-completed task.
        return Task.CompletedTask;
    }
}
