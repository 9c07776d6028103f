/*
 * Fills {{ NAME | filter }} placeholders in a template from a merged, case-insensitive value table
 * and reports what it could not fill. Render builds the table from the platform context's reserved
 * values and lets user values override them. It then rewrites each regex match, leaving malformed
 * or unresolved blocks visible in the output and listing them in the result. FindPlaceholders and
 * FindInvalidExpressions reuse the same regex and name check without rendering, so lint results
 * line up with what Render would flag.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Result of rendering a template: the rendered text plus the placeholders we couldn't resolve.
/// </summary>
public sealed record TemplateRenderResult(
    string Rendered,
    IReadOnlyList<string> MissingPlaceholders,
    IReadOnlyList<string> InvalidSyntaxExpressions)
{
    /// <summary>
    /// With this constructor InvalidSyntaxExpressions is an empty array, so Ok depends on missing
    /// placeholders alone.
    /// </summary>
    public TemplateRenderResult(string rendered, IReadOnlyList<string> missing)
        : this(rendered, missing, Array.Empty<string>()) { }

    /// <summary>True when every {{ }} expression resolved (no missing, no invalid-syntax).</summary>
    public bool Ok => MissingPlaceholders.Count == 0 && InvalidSyntaxExpressions.Count == 0;
}

/// <summary>
/// ElriTor Template Engine — Handlebars-style with a {{ Name | filter }} grammar.
///
/// Supported filters:
///   {{ VAR }}                        — interpolate value (no transform)
///   {{ VAR | quote }}                — wrap in double quotes unless the value is a plain token (YAML safety)
///   {{ VAR | default "fallback" }}   — use fallback when VAR is missing
///   {{ VAR | quote | default "x" }}  — chained filters left-to-right
///
/// Variables available to templates: all userValues (user input from form) + all PlatformContext
/// reserved placeholders ({INSTANCE_NAME}, {ROOT_DOMAIN}, {INT1..5}, {HTTPS1..5}, {TRUST_DOMAIN_NAME}).
///
/// Behaviours:
///   - Blocks whose name is not a valid identifier ({{2}}, {{(2)}}) pass through as literal text
///     and are reported as invalid syntax.
///   - Missing user values for known syntax raise lint warnings so admins see what they need to fill.
/// </summary>
public sealed class TemplateRenderer
{
    /// <summary>
    /// Match {{ ... }} blocks; group "expr" is the inner expression.
    /// Identifier-with-filters (e.g. {{ INSTANCE_NAME }}, {{ VAR | quote | default "x" }})
    /// is resolved. A match whose identifier is invalid (e.g. {{ 123x }} or {{2}})
    /// is caught in the replace step and raises a lint warning.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(
        @"\{\{\s*(?<expr>[^}]+?)\s*\}\}",
        RegexOptions.Compiled);

    private readonly ILogger<TemplateRenderer> _logger;

    public TemplateRenderer(ILogger<TemplateRenderer> logger)
    {
        _logger = logger;
    }

    public TemplateRenderResult Render(
        string template,
        IReadOnlyDictionary<string, string> userValues,
        PlatformContext ctx)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (k, v) in ctx.GetAllReserved())
        {
            // Reserved entries with null or empty values are skipped, so a default filter can
            // still supply them. User values are copied without that check and replace reserved
            // ones, so an empty user value resolves to an empty string instead of falling back to
            // a default.
            if (!string.IsNullOrEmpty(v)) values[k] = v;
        }
        foreach (var (k, v) in userValues)
        {
            values[k] = v;
        }

        var missing = new List<string>();
        var invalidSyntax = new List<string>();

        // The inner expression stops at the first closing brace, so {{ a}b }} does not match and
        // is left untouched and unreported.
        var rendered = PlaceholderRegex.Replace(template, match =>
        {
            var expr = match.Groups["expr"].Value.Trim();
            // The first pipe-separated segment is the name and every later segment is treated as a
            // filter.
            var filters = expr.Split('|').Select(f => f.Trim()).ToArray();
            var name = filters[0];
            var filterChain = filters.Skip(1).ToArray();

            if (!IsValidPlaceholderName(name))
            {
                // Name shape is invalid — e.g. {{ 123x }}. Leave as-is so broken input
                // doesn't silently become a placeholder for the admin to wonder about.
                invalidSyntax.Add(match.Value);
                return match.Value;
            }

            string? resolved = null;
            if (values.TryGetValue(name, out var raw))
            {
                resolved = raw;
            }
            else
            {
                // No explicit default filter and no value → record a missing-placeholder warning.
                var defaultFilter = filterChain.FirstOrDefault(f =>
                    f.StartsWith("default", StringComparison.OrdinalIgnoreCase));
                if (defaultFilter != null)
                {
                    // Only a fallback in double quotes is accepted: default "8080" yields 8080,
                    // while default 8080 leaves resolved null, and the name is then reported
                    // missing.
                    var m = Regex.Match(defaultFilter, @"default\s+""([^""]*)""");
                    if (m.Success) resolved = m.Groups[1].Value;
                }
                if (resolved == null)
                {
                    missing.Add(name);
                    // The reinserted block is normalised to {{name}}, dropping spaces and filters,
                    // so {{ PORT | quote }} with no value becomes {{PORT}}.
                    return "{{" + name + "}}"; // leave placeholder in place so admin can see what's missing
                }
            }

            // Only quote changes the value, and it is applied wherever it stands in the chain,
            // even after a default; unrecognised filters are ignored.
            foreach (var filter in filterChain)
            {
                if (filter.StartsWith("default", StringComparison.OrdinalIgnoreCase)) continue;
                if (filter.Equals("quote", StringComparison.OrdinalIgnoreCase))
                    resolved = QuoteYaml(resolved);
            }

            return resolved;
        });

        // Distinct here uses the default case-sensitive comparer, unlike the value lookup, so
        // names differing only in case are listed separately.
        return new TemplateRenderResult(rendered, missing.Distinct().ToList(), invalidSyntax.Distinct().ToList());
    }

    /// <summary>
    /// Shape check for placeholder identifiers. C-style naming: letter or underscore
    /// start followed by letters / digits / underscores / dots (namespaces).
    /// </summary>
    private static bool IsValidPlaceholderName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // char.IsLetter accepts any Unicode letter, not only ASCII. Dots are allowed after the
        // first character, so db.host passes while .host and 2x fail.
        if (!char.IsLetter(name[0]) && name[0] != '_') return false;
        foreach (var c in name)
        {
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.') return false;
        }
        return true;
    }

    /// <summary>
    /// Values made only of ASCII letters, digits and _ - . / : stay bare; anything else, the empty
    /// string included, is wrapped in double quotes. Backslashes are escaped before quotes so the
    /// added escapes are not doubled: a"b becomes "a\"b".
    /// </summary>
    private static string QuoteYaml(string value)
    {
        if (value == null) return "\"\"";
        if (Regex.IsMatch(value, @"^[A-Za-z0-9_\-./:]+$"))
        {
            // simple no-quote-needed values
            return value;
        }
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Find placeholders in a template. Used by the lint / preflight endpoint to
    /// surface admin-visible warnings before install. Only blocks whose name passes
    /// <see cref="IsValidPlaceholderName"/> are returned; the rest are exposed by
    /// <see cref="FindInvalidExpressions"/>.
    /// </summary>
    public List<string> FindPlaceholders(string template)
    {
        // The set is case-insensitive, so NAME and name collapse to whichever appeared first, and
        // the returned list carries no guaranteed order.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in PlaceholderRegex.Matches(template))
        {
            var expr = m.Groups["expr"].Value.Trim();
            var name = expr.Split('|')[0].Trim();
            // Only surface placeholders that look like real ElriTor ones —
            // hides Nginx {{2}} test-variables and similar math/symbol content from
            // this list.
            if (IsValidPlaceholderName(name)) found.Add(name);
        }
        return found.ToList();
    }

    /// <summary>
    /// Find all {{ ... }} blocks whose identifier is malformed — e.g. {{ 123x }},
    /// {{ has spaces }}, {{2}} or {{1+1}}. Lint uses this to surface admin-visible
    /// warnings for typos.
    /// </summary>
    public List<string> FindInvalidExpressions(string template)
    {
        // Returns whole blocks rather than names, deduplicated case-insensitively, in the same
        // block-text form that Render records as invalid syntax.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in PlaceholderRegex.Matches(template))
        {
            var expr = m.Groups["expr"].Value.Trim();
            var name = expr.Split('|')[0].Trim();
            if (!IsValidPlaceholderName(name)) found.Add(m.Value);
        }
        return found.ToList();
    }
}
