namespace MelneVex.Platform.Services.Container;

/// <summary>Result of an <c>EnsureRunningAsync</c> call: success plus the reported error when not.</summary>
/// <param name="Success">True when the container reached a running state.</param>
/// <param name="ContainerName">
/// Container name assigned to the run. Null when the start failed.
/// </param>
/// <param name="Diagnostic">Error details when <paramref name="Success"/> is false; null on success.</param>
public sealed record ContainerStartResult(
    bool Success,
    string? ContainerName,
    string? Diagnostic);
