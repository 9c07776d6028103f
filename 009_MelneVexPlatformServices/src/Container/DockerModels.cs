namespace MelneVex.Platform.Services.Container;

/// <summary>One image summary.</summary>
public sealed record DockerImageSummary(
    string Id,
    IReadOnlyList<string> RepoTags,
    long SizeBytes,
    string CreatedAt);

/// <summary>One progress event during an image build.</summary>
public sealed record DockerBuildProgress(
    int? Step,
    string? Instruction,
    string? Message);

/// <summary>Result of a Dockerfile build invocation. On
/// <see cref="DockerBuildResult.Success"/> = false the caller surfaces
/// <see cref="DockerBuildResult.Diagnostic"/> + last progress events.</summary>
public sealed record DockerBuildResult(
    bool Success,
    IReadOnlyList<string> Tags,
    string? ImageId,
    string? Diagnostic,
    IReadOnlyList<DockerBuildProgress> Progress);

/// <summary>One image's full inspect detail, including its create date and
/// build history.</summary>
public sealed class DockerImageInspect
{
    /// <summary>Full image Id (<c>sha256:…</c>) as returned by Docker.</summary>
    public required string Id { get; init; }

    /// <summary>Friendly tags (<c>name:tag</c>). Empty for a dangling /
    /// untagged image (referenced only by its <see cref="Id"/>).</summary>
    public required IReadOnlyList<string> RepoTags { get; init; }

    /// <summary>Registry digests (<c>name@sha256:…</c>) when the image was
    /// pulled from a registry; empty for a purely locally-built image.</summary>
    public required IReadOnlyList<string> RepoDigests { get; init; }

    /// <summary>Uncompressed on-disk size (Docker's <c>Size</c>) in bytes.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Virtual size (the apparent size when shared layers are
    /// counted in full).</summary>
    public required long VirtualSizeBytes { get; init; }

    /// <summary>Image create date.</summary>
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>CPU architecture the image targets (<c>amd64</c> /
    /// <c>arm64</c> / …), or null when the daemon didn't report it.</summary>
    public string? Architecture { get; init; }

    /// <summary>Operating system the image targets (<c>linux</c> /
    /// <c>windows</c>), or null when the daemon didn't report it.</summary>
    public string? OperatingSystem { get; init; }

    /// <summary>User-defined metadata labels (key = value).</summary>
    public required IReadOnlyDictionary<string, string> Labels { get; init; }

    /// <summary>The image's build history — its layer/command build log.</summary>
    public IReadOnlyList<DockerImageHistoryEntry> History { get; init; }

    /// <summary>User the image runs as.</summary>
    public string? User { get; init; }
}

/// <summary>One build-history entry — a layer's creating command, when it
/// was built, its size, and any attached comment.</summary>
public sealed record DockerImageHistoryEntry(
    string Id,
    DateTimeOffset CreatedAt,
    string? CreatedBy,
    long SizeBytes,
    string? Comment);

/// <summary>Result of an image-tarball load: success flag, the loaded
/// image tags, and a diagnostic on failure.</summary>
public sealed record DockerLoadResult(
    bool Success,
    IReadOnlyList<string> LoadedTags,
    string? Diagnostic);
