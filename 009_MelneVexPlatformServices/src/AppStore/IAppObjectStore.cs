using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Stores app packages with versioned object keys. The same app can have
/// multiple versions retained simultaneously so the admin can roll back by
/// installing a prior version.
/// </summary>
public interface IAppObjectStore
{
    /// <summary>Initialize the bucket if it does not exist. Safe to call on every startup.</summary>
    Task EnsureBucketAsync(CancellationToken ct = default);

    /// <summary>Upload a new app version.</summary>
    Task<AppPackage> UploadAsync(Stream tarball, string uploadedBy, string source, CancellationToken ct = default);

    /// <summary>Stream a specific version for install/verification. Caller disposes the stream.</summary>
    Task<Stream> DownloadVersionAsync(string appId, string version, CancellationToken ct = default);

    /// <summary>Stream the current version.</summary>
    Task<Stream> DownloadCurrentAsync(string appId, CancellationToken ct = default);

    /// <summary>Metadata for one version without downloading the blob.</summary>
    Task<AppPackage?> GetVersionAsync(string appId, string version, CancellationToken ct = default);

    /// <summary>Current version for an app, or null when the app has no packages yet.</summary>
    Task<AppPackage?> GetCurrentAsync(string appId, CancellationToken ct = default);

    /// <summary>All packages for an app.</summary>
    Task<IReadOnlyList<AppPackage>> ListVersionsAsync(string appId, CancellationToken ct = default);

    /// <summary>Catalog of every app with at least one uploaded version.</summary>
    Task<IReadOnlyList<AppSummary>> ListAppsAsync(CancellationToken ct = default);

    /// <summary>Remove every version of an app.</summary>
    Task<DeleteAppResult> DeleteAppAsync(string appId, CancellationToken ct = default);

    /// <summary>Remove a single specific version.</summary>
    Task<bool> DeleteVersionAsync(string appId, string version, CancellationToken ct = default);

    /// <summary>Icon bytes + content type of the application's icon.</summary>
    Task<(Stream Content, string ContentType)> GetIconAsync(string appId, CancellationToken ct = default);

    /// <summary>Upload/replace the application's icon.</summary>
    Task SetIconAsync(string appId, Stream content, long sizeBytes, string contentType, CancellationToken ct = default);

    /// <summary>Remove any uploaded icon for the application.</summary>
    Task<bool> RemoveIconAsync(string appId, CancellationToken ct = default);
}
