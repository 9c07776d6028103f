/*
 * Maps each PackageArchiveFormat to the file extension and content type of its archive. Zip and
 * GzippedTar have their own arms, and every other value falls through the discard arm and is
 * treated as plain tar.
 */
namespace MelneVex.Platform.Services.AppStore;

public static class PackageArchiveFormatExtensions
{
    /// <summary>File extension including leading dot (e.g. ".zip", ".tar.gz", ".tar").</summary>
    public static string FileExtension(this PackageArchiveFormat format) => format switch
    {
        PackageArchiveFormat.Zip => ".zip",
        PackageArchiveFormat.GzippedTar => ".tar.gz",
        _ => ".tar"
    };

    /// <summary>MIME type for the archive body.</summary>
    public static string ContentType(this PackageArchiveFormat format) => format switch
    {
        PackageArchiveFormat.Zip => "application/zip",
        PackageArchiveFormat.GzippedTar => "application/gzip",
        _ => "application/x-tar"
    };
}
