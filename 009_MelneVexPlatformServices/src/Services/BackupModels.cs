/*
 * Two data-only positional records with value equality: a listed file entry, and backup repository
 * settings reached by path or S3.
 */
namespace MelneVex.Platform.Services.Services
{
    public record ResticFileInfo(string Path, string Type, long Size, string? ModTime);

    public record BackupRepositoryConfig(
        string Type,
        string? Path,
        string? S3Endpoint,
        string? S3AccessKey,
        string? S3SecretKey,
        string? S3Region,
        bool UsePathStyle,
        string? CaCertPath);
}
