/*
 * Immutable records for a restore: the request, its final outcome with the steps taken, and
 * progress while it runs.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Only Mode is required; the other four fields may be null.
/// </summary>
public record RestoreJobRequest(
    string Mode,
    string? SnapshotId,
    string? AppSlug,
    List<string>? IncludePaths,
    string? TargetPath);

public record RestoreResult(
    bool Success,
    string Message,
    List<string> Steps);

public record RestoreProgress(
    bool IsRunning,
    string? CurrentStep,
    int CompletedSteps,
    int TotalSteps,
    List<string> CompletedStepNames,
    string? Error);
