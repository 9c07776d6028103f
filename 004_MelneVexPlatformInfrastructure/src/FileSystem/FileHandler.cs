/*
 * Reads and writes whole text files and keeps one backup copy beside each file, at the file's path
 * with ".bak" appended.
 */
using MelneVex.Platform.Domain.Interfaces;

namespace MelneVex.Platform.Infrastructure.FileSystem;

public class FileHandler : IFileHandler
{
    public async Task<string?> ReadFileAsync(string path)
    {
        // A missing file throws here rather than returning null, even though the return type
        // allows null.
        if (!File.Exists(path))
            throw new FileNotFoundException($"File not found: {path}");

        return await File.ReadAllTextAsync(path);
    }

    public async Task WriteFileAsync(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        // Missing parent folders are created. A bare file name has no folder part and is written
        // relative to the current directory.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        await File.WriteAllTextAsync(path, content);
    }

    public async Task<bool> BackupFileAsync(string path)
    {
        if (!File.Exists(path))
            return false;

        // Example: "conf/app.json" backs up to "conf/app.json.bak", overwriting any earlier
        // backup, so only the latest copy is kept.
        var backupPath = path + ".bak";
        var content = await File.ReadAllTextAsync(path);
        await File.WriteAllTextAsync(backupPath, content);
        return true;
    }

    public async Task<string?> ReadBackupAsync(string path)
    {
        var backupPath = path + ".bak";
        // A missing backup gives null, unlike ReadFileAsync, which throws.
        if (!File.Exists(backupPath))
            return null;

        return await File.ReadAllTextAsync(backupPath);
    }

    public Task<bool> FileExistsAsync(string path) => Task.FromResult(File.Exists(path));
}
