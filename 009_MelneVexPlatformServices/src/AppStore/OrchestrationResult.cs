namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Outcome of running one or more compose services under a project's namespace.
/// </summary>
public sealed record OrchestrationResult(
    bool Success,
    string? FailedService,
    string? Error,
    IReadOnlyList<string> CreatedContainerIds,
    IReadOnlyList<string> VolumeOwnershipWarnings);
