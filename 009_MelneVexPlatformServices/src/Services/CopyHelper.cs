/*
 * Gives the backup and restore code two file helpers: CopyDirectory recursively merges one tree
 * into another, and WriteStreamToFile saves a stream to a file.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Small file/dir copy helpers used by the app-backup slice.
/// </summary>
public static class CopyHelper
{
    public static void CopyDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        // Only files are enumerated, so empty subfolders are not recreated at the destination.
        // Existing files are overwritten, and extra files are left alone.
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dest, Path.GetRelativePath(src, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    public static void WriteStreamToFile(Stream stream, string path)
    {
        using var fs = File.Create(path);
        stream.CopyTo(fs);
    }
}
