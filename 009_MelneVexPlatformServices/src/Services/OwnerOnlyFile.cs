/*
 * Opens a file for writing so that a file it creates is owner read/write (0600) from the moment it
 * exists, outside Windows. A file that is already there keeps its mode, so callers that overwrite
 * one still narrow it afterwards. Used for files that hold secrets.
 */
namespace MelneVex.Platform.Services.Services;

public static class OwnerOnlyFile
{
    /// <summary>
    /// Opens <paramref name="path"/> for writing with <paramref name="mode"/>; a file that this
    /// creates gets mode 0600 outside Windows.
    /// </summary>
    public static FileStream Open(string path, FileMode mode) => new(path, new FileStreamOptions
    {
        Mode = mode,
        Access = FileAccess.Write,
        UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
    });
}
