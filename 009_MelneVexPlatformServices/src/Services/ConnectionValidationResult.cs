/*
 * Holds the outcome of a connection check: success flag, latency, error text and resource.
 */
namespace MelneVex.Platform.Services.Services;

public sealed class ConnectionValidationResult
{
    public bool Ok { get; init; }
    public int LatencyMs { get; init; }
    public string? Error { get; init; }
    public string Resource { get; init; } = "";
}
