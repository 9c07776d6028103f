/*
 * Holds the backup settings for one installed application: which PostgreSQL databases to back up
 * and the role slot and user for each, which object-storage buckets to back up with their endpoint
 * and credentials, and optional commands and an endpoint for the backup. The type only carries
 * values. Nothing shown here reads or parses a file.
 */
using System.Data.Common;
using System.Text.Json;
using Minio;
using Minio.DataModel.Args;
using Npgsql;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Reads settings written by the app install BACKUP (.env) array.
/// Files look like:
///   KEY=value
///   PG_DATABASE_PRIMARY=db1
///   PG_DATABASE_BACKUP_API=dbx
///   PG_USER_PRIMARY=admin
///   PG_USER_PRIMARY_PASSWORD=pass
///   MINIO_BACKUP=true
///   MINIO_BUCKET=bucketname
///   MINIO_BUCKET_IMAGES=images
///   MINIO_BUCKET_DOCUMENTS=documents
///   MINIO_ENDPOINT=host
///   MINIO_ACCESS_KEY=admin
///   MINIO_SECRET_KEY=pass
///   BACKUP_PRE_COMMAND=/path/to/pre-script.sh
///   BACKUP_POST_COMMAND=/path/to/post-script.sh
///   RESTORE_PRE_COMMAND=/path/to/restore-pre.sh
///   RESTORE_POST_COMMAND=/path/to/restore-post.sh
///   BACKUP_ENDPOINT=http://host:port/path
/// </summary>
public sealed class AppBackupEnvFile
{
    /// <summary>
    /// Names of the databases to back up. Each is expected to be a key in PgSlotByDatabase.
    /// </summary>
    public List<string> PgDatabases { get; set; } = [];
    /// <summary>Database name → role slot (PRIMARY, WORKER, API, …), from PG_USER_* / PG_DATABASE_*.</summary>
    public Dictionary<string, string> PgSlotByDatabase { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Role slot (uppercase) → database username from PG_USER_&lt;slot&gt;.</summary>
    public Dictionary<string, string> PgUserBySlot { get; set; } = [];
    /// <summary>
    /// Bucket names to back up, all reached through the single endpoint and credential pair below.
    /// </summary>
    public List<string> MinioBuckets { get; set; } = [];
    public string MinioEndpoint { get; set; } = "";
    public string MinioAccessKey { get; set; } = "";
    public string MinioSecretKey { get; set; } = "";
    /// <summary>
    /// Null means the setting is not given. The pre and post commands are independent, so either
    /// can be set alone.
    /// </summary>
    public string? BackupPreCommand { get; set; }
    public string? BackupPostCommand { get; set; }
    public string? BackupEndpoint { get; set; }
}
