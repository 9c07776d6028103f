namespace MelneVex.Platform.Domain.Interfaces;

public interface IFileHandler
{
    Task<string> ReadFileAsync(string path);
    Task WriteFileAsync(string path, string content);
    Task<bool> BackupFileAsync(string path);
    Task<string> ReadBackupAsync(string path);
    Task<bool> FileExistsAsync(string path);
}
