/*
 * Signals a failed restic run; Stderr holds its last error line.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>restic invocation failure, carrying the last stderr line.</summary>
public sealed class ResticException(string message) : Exception(message)
{
    public string Stderr { get; init; } = "";
}
