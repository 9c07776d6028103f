namespace MelneVex.Platform.Services.AppStore;

/// <summary>Result of a bundle import.</summary>
public sealed record BundleImportResult(
    int Total,
    int Imported,
    int Skipped,
    int Failed,
    IReadOnlyList<BundleAppOutcome> Outcomes)
{
    /// <summary>True when every manifest was either imported or deliberately skipped (no failures).</summary>
    public bool AllImportedOrSkipped => Failed == 0;
}
