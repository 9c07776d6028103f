namespace MelneVex.Platform.Services.Services
{
    /// <summary>
    /// Immutable snapshot of an install's outcome.
    /// </summary>
    public sealed record InstallResult(
        bool Success,
        string? Error,
        string? Domain = null,
        int Port = 0,
        string? PrimaryContainerName = null,
        bool PrimaryContainerNameResolvedFromCompose = false,
        string? RenderedCompose = null,
        string? SsoClientId = null,
        string? InstanceId = null,
        bool KeepResources = false);
}
