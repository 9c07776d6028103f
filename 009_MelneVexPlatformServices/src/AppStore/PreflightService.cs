/*
 * Runs the preflight pipeline for one template. The dispatcher sorts its checks once at
 * construction. Each call then hands every check the same context and one shared report that all
 * checks append to. An empty template stops the run before any check executes. An exception thrown
 * by a check is logged and the loop moves on to the next check. PreflightReport stores issues with
 * plain-string severities and renders them as an indented text summary.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Dispatcher for the package-preflight pipeline. Constructed with a
/// collection of <see cref="IPreflightCheck"/> instances sorted by
/// <see cref="IOrderedPreflightCheck.Order"/>; iterates them in order and
/// hands them the same <see cref="PreflightContext"/> + <see cref="PreflightReport"/>.
///
/// <para>The YAML round-trip / placeholder / template-structure rules
/// live in their own check classes (<c>YamlParsePreflightCheck</c>,
/// <c>PlaceholderPreflightCheck</c>, <c>TemplateStructurePreflightCheck</c>)
/// so each one is independently unit-testable and DI can swap an
/// implementation without subclassing the checker.</para>
/// </summary>
public sealed class PreflightChecker : IPreflightChecker
{
    private readonly IReadOnlyList<IPreflightCheck> _checks;
    private readonly ILogger<PreflightChecker> _logger;

    /// <summary>
    /// OrderBy is a stable sort, so checks with equal Order keep their registration order. All
    /// unordered checks share int.MaxValue and so keep their relative order too. For the checks
    /// shown, the run order is TemplateStructure (100), then YamlParse (200), then Placeholder
    /// (300).
    /// </summary>
    public PreflightChecker(IEnumerable<IPreflightCheck> checks, ILogger<PreflightChecker> logger)
    {
        // Order once; IOrderedPreflightCheck.Order is the contractual
        // ordering primitive. Unordered implementations land at the end.
        _checks = checks.OrderBy(c => c is IOrderedPreflightCheck o ? o.Order : int.MaxValue).ToList();
        _logger = logger;
    }

    public async Task<PreflightReport> CheckAsync(string composeYaml,
        IReadOnlyList<string>? prePulledImages = null,
        IReadOnlyList<string>? knownVariableNames = null)
    {
        // Single-purpose entry. Builds a minimal context and forwards
        // to the context-driven path.
        var ctx = new PreflightContext(
            RawTemplate: composeYaml,
            PrePulledImages: prePulledImages ?? [],
            KnownVariableNames: knownVariableNames ?? []);
        // Null lists become empty arrays. ContractPath, Capabilities and SchemaFieldNames stay
        // null, so checks that depend on them get no information.
        return await CheckAsync(ctx);
    }

    public async Task<PreflightReport> CheckAsync(PreflightContext context)
    {
        var report = new PreflightReport();
        // A template made only of whitespace also counts as empty. In that case no check runs and
        // the report holds exactly one critical issue.
        if (string.IsNullOrWhiteSpace(context.RawTemplate))
        {
            report.Add("critical", "compose_empty", "Compose file is empty.",
                fix: "Re-upload the compose file or paste its content.");
            return report;
        }

        // Every check writes into the same report instance, so the order of issues in the output
        // follows check order.
        foreach (var check in _checks)
        {
            try
            {
                // CancellationToken.None is passed, so a run started from here cannot be cancelled
                // through the check interface.
                await check.CheckAsync(context, report, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Don't fail the whole report on a single check exception.
                // Log and continue — other rules may still produce actionable
                // findings. Treating it as a hard stop hides good data behind
                // a single bug in one rule.
                _logger.LogError(ex, "Preflight check {Check} threw", check.Name);
            }
        }

        // Any issues a check added before it threw stay in the report. The exception itself is
        // only logged and is never added as an issue.
        return report;
    }

    /// <summary>
    /// Static helper that forwards to
    /// <see cref="PreflightSentinels.PreRenderPlaceholdersForParse"/>.
    /// </summary>
    public static string PreRenderPlaceholdersForParse(string template) =>
        PreflightSentinels.PreRenderPlaceholdersForParse(template);
}

/// <summary>Aggregated preflight report. Add issues, then call ToHumanReadable.</summary>
public class PreflightReport
{
    /// <summary>
    /// The match is an exact ordinal comparison with the lowercase string "critical"; "Critical"
    /// would not count.
    /// </summary>
    public bool HasCritical => Issues.Any(i => i.Severity == "critical");

    public List<PreflightIssue> Issues { get; } = [];

    /// <summary>
    /// Severity is stored as given with no validation. Only the exact value "critical" affects
    /// HasCritical.
    /// </summary>
    public void Add(string level, string code, string message, string? fix = null)
    {
        Issues.Add(new PreflightIssue { Severity = level, Code = code, Description = message, Fix = fix });
    }

    public string ToHumanReadable()
    {
        // No issues produces this fixed sentence instead of a count line.
        if (Issues.Count == 0) return "All preflight checks passed.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Preflight found {Issues.Count} issue(s):");
        foreach (var issue in Issues)
        {
            // For example, this produces "  [CRITICAL] compose_empty: Compose file is empty."
            // ToUpper uses the current culture.
            sb.AppendLine($"  [{issue.Severity.ToUpper()}] {issue.Code}: {issue.Description}");
            // The Fix line is written only when a fix text is present; null and empty both omit
            // it.
            if (!string.IsNullOrEmpty(issue.Fix))
                sb.AppendLine($"    Fix: {issue.Fix}");
        }
        return sb.ToString();
    }
}

/// <summary>
/// An issue created directly without setting Severity defaults to "warning", so it never makes
/// HasCritical true.
/// </summary>
public class PreflightIssue
{
    public string Severity { get; set; } = "warning";
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Fix { get; set; }
}
