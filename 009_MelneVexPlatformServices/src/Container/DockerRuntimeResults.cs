/*
 * Result records of the container engine calls that IDockerRuntimeService declares: one image pull
 * progress frame, the outcome of refreshing an image, the result of a one-shot helper container,
 * a container's resource figures and one image removed by a prune.
 */
namespace MelneVex.Platform.Services.Container;

/// <summary>One progress frame of an image pull. <see cref="LayerId"/> is empty for frames that
/// only carry a status line.</summary>
public sealed record ImagePullProgress(
    string? LayerId,
    string? Status,
    long CurrentBytes,
    long TotalBytes);

/// <summary>Result of <c>EnsureLatestImageAsync</c>: the outcome plus the image ids before and
/// after the pull (null when unknown).</summary>
public sealed record EnsureLatestImageResult(
    EnsureLatestImageOutcome Outcome,
    string? PreviousImageId,
    string? CurrentImageId,
    string? Diagnostic);

/// <summary>Result of a one-shot helper container: exit code 0 is success; Output holds the
/// container's combined log.</summary>
public sealed record DockerRunOneShotResult(
    bool Success,
    long ExitCode,
    string Output);

/// <summary>A container's CPU share and memory use from one stats sample.</summary>
public sealed record DockerContainerStatsSummary(
    double CpuPercent,
    long MemoryUsageBytes,
    long MemoryLimitBytes);

/// <summary>One image removed by a prune, with the bytes it freed.</summary>
public sealed record PrunedImageRecord(
    string ImageId,
    long SizeBytes);
