namespace MelneVex.Platform.Services.AppStore
{
    /// <summary>
    /// One archived version of an installed app package, with the path of its archive and
    /// whether it is the current version.
    /// </summary>
    public sealed record ArchivedVersion(
        string Version,
        DateTimeOffset ArchivedAt,
        string ArchivePath,
        bool IsCurrent);
}
