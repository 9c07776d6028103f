/*
 * One stored version of an app package: a row of the app_packages table (see AppPackageSchema)
 * describing the blob held in the object store under MinioKey.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Metadata of one uploaded app package version.
/// </summary>
public sealed record AppPackage(
    long Id,
    string AppId,
    string Version,
    string Sha256,
    long SizeBytes,
    string? ManifestJson,
    bool IsCurrent,
    string MinioKey,
    string Source,
    string UploadedBy,
    DateTimeOffset UploadedAt);
