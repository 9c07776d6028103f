using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Connection helper for the App Store's local control-plane tables.
/// Supports a durable SQLite file/volume for Hub-local relationships
/// and keeps PostgreSQL connection strings usable by the same call sites.
/// It does not move the broader app registry or junction tables.
/// </summary>
public static class ControlPlaneDatabase
{
    /// <summary>
    /// "Data Source=/data/cp.db" is treated as SQLite, while "Host=db;Data Source=x" is not,
    /// because any "Host=" forces PostgreSQL.
    /// </summary>
    public static bool IsSqlite(string connectionString) =>
        connectionString.Contains("Data Source=", StringComparison.OrdinalIgnoreCase)
        && !connectionString.Contains("Host=", StringComparison.OrdinalIgnoreCase);

    public static async Task<DbConnection> OpenAsync(string connectionString, CancellationToken ct = default)
    {
        DbConnection connection = IsSqlite(connectionString)
            ? new SqliteConnection(connectionString)
            : new NpgsqlConnection(connectionString);
        await connection.OpenAsync(ct);

        if (connection is SqliteConnection)
        {
            // busy_timeout and synchronous are per-connection settings in SQLite, so they are
            // applied on every open rather than once per file.
            await using var pragma = connection.CreateCommand();
            pragma.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA busy_timeout=5000;
                PRAGMA synchronous=NORMAL;
                """;
            await pragma.ExecuteNonQueryAsync(ct);
        }

        return connection;
    }
}

public static class ControlPlaneCommandExtensions
{
    public static DbParameter AddWithValue(this DbCommand command, string parameterName, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = parameterName;
        // ADO.NET providers represent SQL NULL as DBNull.Value, so a C# null is converted before
        // binding.
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
        return parameter;
    }
}
