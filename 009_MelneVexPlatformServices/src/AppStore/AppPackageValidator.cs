/*
 * Checks an extracted app package (manifest, config schema, compose template) before it is stored
 * or installed, collecting every error and warning in one pass: required manifest fields, id and
 * version formats, the internal port and subdomain, unique and well-formed schema fields, and the
 * compose template's YAML structure through TemplateStructureValidator.
 */
using System.Text.RegularExpressions;
using MelneVex.Platform.Services.AppStore;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Validates app packages; <see cref="Validate"/> never throws and reports all problems at once.
/// </summary>
public sealed class AppPackageValidator
{
    /// <summary>
    /// Anchored pattern of 1 to 63 characters whose first character is a lowercase letter or digit;
    /// without IgnoreCase, "my-app" passes while "My-App" and "-app" fail.
    /// </summary>
    private static readonly Regex AppIdPattern = new("^[a-z0-9][a-z0-9-]{0,62}$", RegexOptions.Compiled);
    /// <summary>
    /// Needs exactly three numeric parts plus an optional suffix led by '-' or '+', so
    /// "1.2.3-beta.1" passes and "1.2" fails.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^\d+\.\d+\.\d+([-+][0-9A-Za-z.-]+)?$", RegexOptions.Compiled);
    /// <summary>
    /// A DNS label of 1 to 63 characters that cannot start or end with '-': "a" and "my-app" pass,
    /// "app-" fails.
    /// </summary>
    private static readonly Regex SubdomainPattern = new("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.Compiled);
    /// <summary>
    /// Compared ignoring case, so "String" is accepted; an unknown type only produces a warning.
    /// </summary>
    private static readonly HashSet<string> FieldTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "string", "text", "password", "secret", "number", "integer", "boolean", "bool", "select", "email", "url",
    };

    private readonly TemplateStructureValidator _structure;

    public AppPackageValidator(TemplateStructureValidator structure)
    {
        _structure = structure;
    }

    public PackageValidationResult Validate(ExtractedAppPackage package)
    {
        // Every check appends to this result instead of returning early, so one call reports all
        // problems.
        var result = new PackageValidationResult();
        var manifest = package.Manifest;
        // Without a manifest, only the manifest checks are skipped; the schema and template are
        // still checked.
        if (manifest is null)
        {
            result.Errors.Add("manifest.json is missing.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(manifest.AppId))
                result.Errors.Add("manifest.appId is required.");
            else if (!AppIdPattern.IsMatch(manifest.AppId))
                result.Errors.Add($"manifest.appId '{manifest.AppId}' must be lowercase letters, digits and '-', starting with a letter or digit (max 63).");

            if (string.IsNullOrWhiteSpace(manifest.Name))
                result.Errors.Add("manifest.name is required.");

            if (string.IsNullOrWhiteSpace(manifest.Version))
                result.Errors.Add("manifest.version is required.");
            else if (!VersionPattern.IsMatch(manifest.Version))
                result.Errors.Add($"manifest.version '{manifest.Version}' is not a semantic version (e.g. 1.2.3).");

            // Ports are optional and checked only when present: a bad internal port is an error, a
            // null or other protocol only a warning.
            if (manifest.Ports is { } ports)
            {
                if (ports.Internal is < 1 or > 65535)
                    result.Errors.Add($"manifest.ports.internal {ports.Internal} is outside 1-65535.");
                if (!string.Equals(ports.Protocol, "http", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(ports.Protocol, "https", StringComparison.OrdinalIgnoreCase))
                    result.Warnings.Add($"manifest.ports.protocol '{ports.Protocol}' is neither http nor https.");
            }

            var subdomain = manifest.Routing?.Subdomain;
            // Only null or "" takes the warning path; a whitespace subdomain such as " " reaches
            // the pattern and becomes an error.
            if (string.IsNullOrEmpty(subdomain))
                result.Warnings.Add("manifest.routing.subdomain is empty; the app id will be used.");
            else if (!SubdomainPattern.IsMatch(subdomain))
                result.Errors.Add($"manifest.routing.subdomain '{subdomain}' is not a valid DNS label.");
        }

        var schema = package.ConfigSchema;
        if (schema is null)
        {
            result.Errors.Add("config-schema.json is missing.");
        }
        else
        {
            // Compared case-sensitively and only when both ids are non-empty; a difference is a
            // warning, not an error.
            if (manifest is not null && !string.IsNullOrEmpty(schema.AppId) && !string.IsNullOrEmpty(manifest.AppId)
                && schema.AppId != manifest.AppId)
                result.Warnings.Add($"config-schema appId '{schema.AppId}' differs from manifest appId '{manifest.AppId}'.");

            // Case-insensitive, so "Port" after "port" counts as a duplicate; "a", "A", "a" yields
            // two errors.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in schema.Fields ?? new List<ConfigField>())
            {
                if (string.IsNullOrWhiteSpace(field.Name))
                {
                    result.Errors.Add("config-schema has a field without a name.");
                    // A nameless field skips its type checks, since their messages need the name.
                    continue;
                }
                if (!names.Add(field.Name))
                    result.Errors.Add($"config-schema field '{field.Name}' is declared more than once.");
                // A null type becomes "", which is not in the set, so it is warned about as
                // unknown.
                if (!FieldTypes.Contains(field.Type ?? ""))
                    result.Warnings.Add($"config-schema field '{field.Name}' has unknown type '{field.Type}'.");
                if (string.Equals(field.Type, "select", StringComparison.OrdinalIgnoreCase) && (field.Options is null || field.Options.Count == 0))
                    result.Errors.Add($"config-schema field '{field.Name}' is a select without options.");
            }

            // Only an SSO section with Enabled true is checked here.
            if (schema.Sso is { Enabled: true } sso && string.IsNullOrWhiteSpace(sso.RedirectUriPattern))
                result.Warnings.Add("sso is enabled but sso.redirectUriPattern is empty; the platform default will be used.");
        }

        if (string.IsNullOrWhiteSpace(package.ComposeTemplate))
        {
            result.Errors.Add("The compose template is missing or empty.");
        }
        else
        {
            // Error-severity issues become errors; any other severity becomes a warning.
            foreach (var issue in _structure.Validate(package.ComposeTemplate, "compose.yaml.template"))
            {
                var line = $"compose L{issue.Line}:C{issue.Column} {issue.Code}: {issue.Message}";
                if (issue.Severity == TemplateStructureSeverity.Error) result.Errors.Add(line);
                else result.Warnings.Add(line);
            }
        }

        // Valid depends only on Errors, so a package with warnings alone is still valid.
        return result;
    }
}
