/*
 * Holds small status and constant types for app packages: the per-app result of a bundle import,
 * image keywords for shared infrastructure, the detected archive format of a package, and template
 * finding severities.
 */
namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Per-app outcome of a bundle import.
/// </summary>
public enum BundleAppStatus
{
    Imported,
    Skipped,
    Failed,
}

/// <summary>
/// Kind of a shared-infrastructure container, matched by image string only.
/// </summary>
public static class SharedInfraKindValues
{
    public const string Postgres = "postgres";
    public const string Redis = "redis";
    public const string Minio = "minio";
    public const string Nats = "nats";
}

/// <summary>
/// Archive format of an app package.
/// </summary>
public enum PackageArchiveFormat
{
    /// <summary>Format not known.</summary>
    Unknown,

    /// <summary>ZIP archive. Magic: <c>PK\x03\x04</c>.</summary>
    Zip,

    /// <summary>Gzip-compressed tar. Magic: <c>\x1f\x8b\x08</c>.</summary>
    GzippedTar,

    /// <summary>Uncompressed tar. Magic: ustar at offset 257.</summary>
    PlainTar,
}

/// <summary>
/// Severity ordering for template structure findings.
/// </summary>
public enum TemplateStructureSeverity
{
    /// <summary>
    /// Declared in rising order, so Info is 0 and Error is 2, and numeric comparison follows
    /// severity.
    /// </summary>
    Info,

    Warning,

    Error,
}
