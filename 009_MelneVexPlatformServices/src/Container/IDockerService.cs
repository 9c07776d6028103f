/*
 * Result records for the Docker service: a creation outcome with diagnostic text, a network
 * endpoint, and a one-line container listing with labels and creation time.
 */
namespace MelneVex.Platform.Services.Container;

public sealed record DockerCreateResult(bool Success, string ContainerId, string Diagnostic);

public sealed record DockerNetworkEndpoint(string Name, string Id, string IpAddress);

public sealed record DockerContainerSummary(
    string Id,
    string Name,
    string Image,
    string State,
    string Status,
    IReadOnlyDictionary<string, string> Labels,
    DateTimeOffset CreatedAt);
