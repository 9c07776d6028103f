/*
 * Checks a contract-based app package before install, adding critical findings to the shared
 * report instead of throwing. CheckAsync runs in a fixed order. It skips packages without a
 * contract path and requires capabilities. It reads the contract and copies the reader's issues
 * into the report. It then tests each required var against schema fields or the platform catalog,
 * parses the compose template as YAML, flags `${VAR}` references the contract doesn't require, and
 * flags reserved-prefix names. A missing contract, or a compose file that is empty or won't parse,
 * ends the check early, so later steps never see that input.
 */
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Logging;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using System.Text.RegularExpressions;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Validates the compose.contract.json
/// against the compose.yaml + capabilities the platform currently provides.
///
/// The check fails-closed: every contract env var must be either
/// (a) the app's own schema field, or
/// (b) actually provided by a capability the platform currently has.
/// In addition, every `${PLATFORM_VAR}` referenced in compose.yaml must
/// appear in the contract's env.required list, so package authors are
/// forced to declare what they consume.
///
/// This is intentionally separate from <see cref="LegacyPreflightChecks.EnvVarSchemaCheck"/>
/// — the legacy check is the V1 / shared-Postgres path; this one is
/// contract-path-only (V2). They coexist during the migration window.
/// </summary>
public sealed class ContractPreflightCheck : IOrderedPreflightCheck
{
    private readonly ComposeContractReader _reader;
    private readonly ILogger<ContractPreflightCheck> _logger;

    public string Name => "Contract";

    /// <summary>
    /// Place after the existing EnvVarSchemaCheck (250) so legacy packages
    /// short-circuit before we run the strict gate. Within 250–350 we share
    /// the lane with the legacy check; whichever fires first decides.
    /// </summary>
    public int Order => 299;

    public ContractPreflightCheck(ComposeContractReader reader, ILogger<ContractPreflightCheck> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    /// <summary>
    /// Every finding goes through report.Add; nothing here throws on a failed check, so one run can
    /// collect several critical entries.
    /// </summary>
    public async Task CheckAsync(PreflightContext context, PreflightReport report, CancellationToken ct)
    {
        // No contract path means the package is not contract-based, so the method adds nothing to
        // the report.
        if (string.IsNullOrEmpty(context.ContractPath))
        {
            // Legacy package — defer to EnvVarSchemaCheck.
            return;
        }

        if (context.Capabilities is null)
        {
            // Should never happen in practice (the install orchestrator populates
            // it). Treat as a hard error so we never install during a misconfiguration.
            report.Add(
                level: "critical",
                code: "contract_capabilities_missing",
                message: "Contract-based preflight was invoked without PackageCapabilities. " +
                         "This is a platform bug — please report it.",
                fix: "The install orchestrator must populate PreflightContext.Capabilities for contract-based packages.");
            return;
        }

        var schemaFieldNames = context.SchemaFieldNames;
        // Schema field names go to the reader as well as to the lookup below, and may be null; the
        // `?? Array.Empty` below covers that case for the lookup.
        var contractResult = await _reader.ReadAsync(context.ContractPath, ct, schemaFieldNames);

        // The reader's issues are copied even when it returns no contract, so the reason for a
        // missing contract still reaches the report.
        foreach (var issue in contractResult.Issues)
            report.Add(issue.Level, issue.Code, issue.Message, issue.Fix);

        // Without a parsed contract there is no env.required list to check, so the remaining
        // checks are skipped.
        if (contractResult.Contract is null) return;

        var contract = contractResult.Contract;

        // Build the declared-var lookup — schema fields are declared by the
        // package's own config schema; required entries are declared by the
        // contract itself.
        var declaredVars = new HashSet<string>(schemaFieldNames ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        // The required names are kept for the compose scan below; because the comparison ignores
        // case, `${db_host}` counts as declared when env.required lists DB_HOST.
        var requiredSet = new HashSet<string>(contract.Env.Required, StringComparer.OrdinalIgnoreCase);

        // ── Per-var provider check ──────────────────
        // Each contract env var must resolve, in order:
        //   1. The package's own declared schema field (any package), OR
        //   2. Something the platform can provide for it.
        // This prevents typos and capability regressions from sneaking
        // through the install gate.
        foreach (var varName in contract.Env.Required)
        {
            // A schema field wins outright, so the platform catalog is never consulted for it.
            if (declaredVars.Contains(varName)) continue; // 1 — app-own var

            // `why` is only used when this returns false; each failing var gets its own report
            // entry, so three bad names produce three entries.
            if (PlatformEnvVarCatalog.IsProviderable(varName, context.Capabilities, out var why))
                continue; // 2 — platform can resolve

            report.Add(
                level: "critical",
                code: "unproviderable_var",
                message: $"Contract env.required contains \"{varName}\" but the platform " +
                         $"cannot provide it: {why}",
                fix: $"Either remove \"{varName}\" from env.required, add it as a " +
                     $"config-schema field in config-schema.json, or update " +
                     $"config-schema.json to enable the corresponding infra/sso " +
                     $"declaration that would let the platform provide it.");
        }

        // ── compose.yaml YAML parse (defense-in-depth) ──────────────────────
        // Cheap parse so we surface broken composes early rather than at
        // docker-compose-up time. We don't do type-checking — Docker validates
        // the merged spec on its own when we exec it.
        try
        {
            // The YAML is parsed only to catch syntax errors; the loaded stream is discarded, and
            // the later scan works on the raw text.
            using var reader = new StringReader(context.RawTemplate);
            var stream = new YamlStream();
            stream.Load(reader);
            // Empty text loads without error but yields zero documents, so it needs its own check.
            if (stream.Documents.Count == 0)
            {
                report.Add("critical", "compose_empty",
                    "compose.yaml is empty (no YAML documents found).",
                    "The compose file must contain at least a `services:` section.");
                // Returning here also skips the undeclared-var and reserved-prefix checks for this
                // package.
                return;
            }
        }
        catch (YamlException ex)
        {
            report.Add("critical", "compose_yaml_parse_error",
                $"compose.yaml is not valid YAML: {ex.Message}",
                "Fix the YAML syntax error. The YamlDotNet error message includes the line/column where the parse failed.");
            return;
        }

        // ── compose.yaml undeclared-var defense-in-depth ────────────────────
        // Scan for ${VAR} references in compose.yaml. Any one NOT in
        // contract.env.required is reported — Docker will silently default
        // missing vars to empty, which masks bugs.
        var composeRefs = FindEnvVarReferences(context.RawTemplate);
        // Using a set means a var referenced many times in compose.yaml is listed once in the
        // message.
        var undeclared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var varName in composeRefs)
        {
            if (requiredSet.Contains(varName)) continue;
            // Allow Docker built-in vars; the user shouldn't have to declare these.
            if (DockerBuiltins.Contains(varName)) continue;
            undeclared.Add(varName);
        }

        // All undeclared names are combined into a single report entry, unlike the per-var entries
        // above.
        if (undeclared.Count > 0)
        {
            report.Add(
                level: "critical",
                code: "undeclared_compose_var",
                message: "compose.yaml references env vars that the contract does not declare as required: " +
                         string.Join(", ", undeclared.Select(n => "${" + n + "}")) +
                         ". Either add them to env.required in compose.contract.json (the platform will " +
                         "then provide them), or remove the references from compose.yaml.",
                fix: "Update the contract's env.required list to include every ${VAR} compose.yaml references " +
                     "that the platform should provide.");
        }

        // ── Reserved-prefix collision ───────────────────────────────────────
        foreach (var varName in contract.Env.Required)
        {
            // This prefix test uses Ordinal and so is case-sensitive, while the sets above ignore
            // case; each matching name adds its own entry.
            if (varName.StartsWith("MELNEVEX_INTERNAL_", StringComparison.Ordinal))
            {
                report.Add("critical", "reserved_var_name",
                    $"Contract env.required contains \"{varName}\" which is reserved for platform-internal use.",
                    "Rename the var to something app-specific (e.g. MELNEVEX_MYAPP_*).");
            }
        }
    }

    /// <summary>
    /// Names compose.yaml may reference without listing them in env.required; matching ignores
    /// case.
    /// </summary>
    private static readonly IReadOnlySet<string> DockerBuiltins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "PWD", "HOME", "USER", "HOSTNAME", "SHELL", "PATH", "LANG", "TERM",
    };

    /// <summary>
    /// Scan for <c>${VAR}</c> references in a compose.yaml file.
    /// Conservative — includes Docker built-ins (callers may filter via
    /// <see cref="DockerBuiltins"/>).
    ///
    /// Matches the curly-brace forms of Docker Compose's variable substitution:
    ///   ${VAR}, ${VAR:?msg}, ${VAR:-default}, ${VAR:?}, ${VAR?}
    /// </summary>
    private static IReadOnlySet<string> FindEnvVarReferences(string composeYaml)
    {
        // Compose's substitution grammar is greedy with `[A-Za-z_][A-Za-z0-9_]*`.
        // We match the `${NAME` prefix (any modifiers after the name are ignored);
        // the captured group holds the opening brace plus the name.
        var re = new Regex(@"\$(?<name>\{[A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);
        // Case-insensitive, so `${Foo}` and `${FOO}` give one entry.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For `image: ${REG:-x}/${APP}` the matches capture `{REG` and `{APP`, because the name
        // pattern stops at `:` and `}`; a bare `$APP` without braces is not matched at all.
        foreach (Match m in re.Matches(composeYaml))
        {
            // The captured group starts at the `{`; strip it.
            var raw = m.Groups["name"].Value;
            // Name characters can't include `{`, so this removes only the single leading brace the
            // capture group includes.
            var clean = raw.TrimStart('{');
            names.Add(clean);
        }
        return names;
    }
}
