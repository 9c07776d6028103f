/*
 * Declares records for a deploy job, its image tags, past deploys and an instance's deploy status;
 * no logic runs here.
 */
namespace MelneVex.Platform.Services.Services;

public sealed record DeployHistoryEntry(string Tag, string ImageId, long JobId, DateTime DeployedAtUtc);

public sealed record DeployJobPayload(
    string InstanceId,
    string TarballPath,
    string Dockerfile,
    string Tag,
    string Action);

public sealed record DeployTags(string ImmutableTag, string CurrentTag);

/// <summary>
/// The nullable members may be missing, such as an instance with no domain or no last deploy.
/// </summary>
public sealed record DeployStatus(
    string InstanceId,
    string AppId,
    string? Domain,
    string State,
    string? CurrentImage,
    DeployHistoryEntry? LastDeploy,
    long? LatestJobId,
    string? LatestJobStatus);
