/*
 * Creates the app_packages table and its three indexes on either Postgres or SQLite. The table DDL
 * is chosen by whether ControlPlaneDatabase.IsSqlite reports a SQLite connection string. Every
 * statement uses IF NOT EXISTS, so repeated runs leave an existing schema unchanged. All four
 * statements run in order through one command on one opened connection.
 */
using System.Data.Common;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Idempotent schema bootstrap for the <c>app_packages</c> table.
///
/// Works against Postgres and SQLite; the table DDL is picked per provider.
/// </summary>
public static class AppPackageSchema
{
    /// <summary>
    /// Create the <c>app_packages</c> table + the unique and is_current
    /// indexes if they don't exist. Safe to run on every boot.
    /// </summary>
    public static async Task EnsureSchemaAsync(string connectionString, ILogger logger, CancellationToken ct = default)
    {
        // A blank or whitespace-only connection string logs a warning and returns before any
        // connection is opened.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            logger.LogWarning("[AppPackageSchema] no connection string; skipping bootstrap");
            return;
        }

        var isSqlite = ControlPlaneDatabase.IsSqlite(connectionString);

        await using var conn = await ControlPlaneDatabase.OpenAsync(connectionString, ct);

        // Postgres uses BIGSERIAL + JSONB + BOOLEAN + TIMESTAMPTZ; SQLite needs
        // a separate shape (no JSONB, INT identity, INTEGER booleans).
        var pgDdl = @"
            CREATE TABLE IF NOT EXISTS app_packages (
                id            BIGSERIAL PRIMARY KEY,
                app_id        TEXT NOT NULL,
                version       TEXT NOT NULL,
                sha256        TEXT NOT NULL,
                size_bytes    BIGINT NOT NULL,
                manifest      JSONB,
                is_current    BOOLEAN NOT NULL DEFAULT false,
                minio_key     TEXT NOT NULL,
                source        TEXT NOT NULL,
                uploaded_by   TEXT NOT NULL,
                uploaded_at   TIMESTAMPTZ NOT NULL DEFAULT now()
            );";

        // The SQLite shape stores the manifest as plain TEXT, is_current as an integer 0 or 1, and
        // uploaded_at as text filled by datetime('now').
        var sqliteDdl = @"
            CREATE TABLE IF NOT EXISTS app_packages (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                app_id        TEXT NOT NULL,
                version       TEXT NOT NULL,
                sha256        TEXT NOT NULL,
                size_bytes    INTEGER NOT NULL,
                manifest      TEXT,
                is_current    INTEGER NOT NULL DEFAULT 0,
                minio_key     TEXT NOT NULL,
                source        TEXT NOT NULL,
                uploaded_by   TEXT NOT NULL,
                uploaded_at   TEXT NOT NULL DEFAULT (datetime('now'))
            );";

        var ddl = isSqlite ? sqliteDdl : pgDdl;

        // Allows at most one row for each pair of app and version.
        var createAppVersionUnique = @"
            CREATE UNIQUE INDEX IF NOT EXISTS ix_app_packages_app_version
                ON app_packages (app_id, version);";

        // This is a partial unique index: each app may have at most one row with is_current set.
        // Any number of non-current rows are unrestricted.
        var createCurrentUnique = @"
            CREATE UNIQUE INDEX IF NOT EXISTS ix_app_packages_current
                ON app_packages (app_id)
                WHERE is_current = true;";

        // Orders each app's rows newest upload first for history lookups.
        var createAppHistory = @"
            CREATE INDEX IF NOT EXISTS ix_app_packages_history
                ON app_packages (app_id, uploaded_at DESC);";

        // The table statement must run before the index statements, because each index references
        // app_packages. The one command is reused by swapping CommandText between executions.
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = ddl;
        await cmd.ExecuteNonQueryAsync(ct);

        cmd.CommandText = createAppVersionUnique;
        await cmd.ExecuteNonQueryAsync(ct);

        cmd.CommandText = createCurrentUnique;
        await cmd.ExecuteNonQueryAsync(ct);

        cmd.CommandText = createAppHistory;
        await cmd.ExecuteNonQueryAsync(ct);

        logger.LogInformation("[AppPackageSchema] app_packages + indexes ready");
    }
}
