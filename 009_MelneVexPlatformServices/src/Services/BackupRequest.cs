namespace MelneVex.Platform.Services.Services
{
    /// <summary>
    /// Represents a request to perform a backup operation.
    /// </summary>
    /// <remarks>Use this class to specify the files and directories to include in the backup, as well as
    /// optional tags and exclusion patterns.</remarks>
    public record BackupRequest(
        List<string> Paths,
        List<string>? Tags,
        string? ExcludeFile
    );
}
