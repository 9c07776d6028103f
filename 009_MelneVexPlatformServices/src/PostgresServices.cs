/*
 * Positional records that carry PostgreSQL admin inputs as plain values, with no checks of their
 * own.
 */
namespace MelneVex.Platform.Services;

public record PostgresGrantRequest(string DatabaseName, string Privilege);
/// <summary>
/// MaxRows is nullable, so a caller can omit the row cap.
/// </summary>
public record PostgresQueryRequest(string Sql, int? MaxRows);
public record PostgresRestoreRequest(string BackupFilePath);

public record AppDatabaseCreateRequest(string AppName, string AppSlug);
