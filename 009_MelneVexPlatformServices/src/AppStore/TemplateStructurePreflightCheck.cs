using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Wraps <see cref="TemplateStructureValidator"/> in the dispatcher's check
/// interface. Catches the long-tail authoring bugs reported by the
/// validator; errors become critical findings, warnings stay warnings.
/// </summary>
public sealed class TemplateStructurePreflightCheck : IOrderedPreflightCheck
{
    public string Name => "TemplateStructure";
    public int Order => PreflightOrders.Structure;

    private readonly TemplateStructureValidator _structure;
    private readonly ILogger<TemplateStructurePreflightCheck> _logger;

    public TemplateStructurePreflightCheck(
        TemplateStructureValidator structure,
        ILogger<TemplateStructurePreflightCheck> logger)
    {
        _structure = structure;
        _logger = logger;
    }

    public Task CheckAsync(PreflightContext context, PreflightReport report, CancellationToken ct)
    {
        // The file name label is always "compose.yaml.template", whatever the package is.
        var issues = _structure.Validate(context.RawTemplate, "compose.yaml.template");
        // All errors are added before any warnings. Issues with a severity other than Error or
        // Warning are not reported.
        foreach (var issue in issues.Where(i => i.Severity == TemplateStructureSeverity.Error))
            report.Add("critical", issue.Code, $"Line {issue.Line}: {issue.Message}", issue.Fix);
        foreach (var issue in issues.Where(i => i.Severity == TemplateStructureSeverity.Warning))
            report.Add("warning", issue.Code, $"Line {issue.Line}: {issue.Message}", issue.Fix);
        return Task.CompletedTask;
    }
}
