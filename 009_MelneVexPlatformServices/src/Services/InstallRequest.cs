using MelneVex.Platform.Services.AppStore;

namespace MelneVex.Platform.Services.Services
{
    /// <summary>
    /// Parameters for installing a <see cref="PlatformAppDefinition"/>.
    /// Use <c>with</c> expressions for variants (e.g. <c>request with { Reinstall = true }</c>).
    /// </summary>
    public sealed record InstallRequest(
        PlatformAppDefinition Package,
        string ImageRef,
        string Subdomain,
        string BaseDomain,
        string? InstanceId = null,
        bool Reinstall = false,
        IReadOnlyDictionary<string, string>? FieldValues = null,
        bool KeepOnFailure = false,
        bool KeepData = false);
}
