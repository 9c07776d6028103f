namespace BradeTro.Web.Components.Shared;

/// <summary>Outcome of loading an image tarball.</summary>
public sealed record ImageTarballLoadResult(
    IReadOnlyList<string> LoadedTags,
    string ComputedSha256Hex,
    bool DigestMismatch);
