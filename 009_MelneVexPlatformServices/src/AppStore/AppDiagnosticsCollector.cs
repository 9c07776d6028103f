/*
 * Defines immutable records for an operator-facing diagnostic checklist. Each check pairs a short
 * title with a severity, an explanation and an optional fix, and a report groups one app's checks
 * with its domain, port and generation time.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// One probe-result in the diagnostic checklist. The
/// <see cref="Title"/> is short ("Container running"), and
/// <see cref="Description"/> is the longer "what does this mean
/// and what should I do about it" hint.
/// </summary>
public sealed record DiagnosticCheck
{
    public required string Title { get; init; }
    /// <summary>
    /// Only Critical entries count toward the report's HasCritical and FirstCritical.
    /// </summary>
    public required DiagnosticSeverity Severity { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Null when a check has no remedy to offer.
    /// </summary>
    public string? SuggestedFix { get; init; }
}

/// <summary>
/// Full diagnostic report for one App.
/// </summary>
public sealed record AppDiagnosticReport
{
    public required string AppId { get; init; }
    public required string Domain { get; init; }
    public required int Port { get; init; }
    public required DateTime GeneratedAtUtc { get; init; }
    /// <summary>
    /// List order matters, because FirstCritical returns the earliest critical entry.
    /// </summary>
    public required IReadOnlyList<DiagnosticCheck> Checks { get; init; }

    /// <summary>True when at least one check is <see cref="DiagnosticSeverity.Critical"/>.</summary>
    public bool HasCritical => Checks.Any(c => c.Severity == DiagnosticSeverity.Critical);

    /// <summary>First critical check (or null if none) so the UI can headline it.</summary>
    public DiagnosticCheck? FirstCritical => Checks.FirstOrDefault(c => c.Severity == DiagnosticSeverity.Critical);
}
