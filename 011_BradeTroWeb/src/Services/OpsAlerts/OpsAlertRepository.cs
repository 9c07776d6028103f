/*
 * Persists OpsAlert records in a Notifications table. Every public method first awaits
 * InitializeAsync, which creates the table and its indexes once per instance, and then opens its
 * own connection for its statements. SaveAsync writes one alert, and SaveBatchAsync upserts many
 * in a single all-or-nothing transaction. Reads return alerts newest first and rebuild them
 * through MapFromReader. Read and dismissed are separate flags, and "unread" means neither flag is
 * set.
 */
using MelneVex.Platform.Services.AppStore;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace BradeTro.Web.Services.OpsAlerts;

public class OpsAlertRepository
{
    /// <summary>
    /// Read once in the constructor; every call opens a fresh connection with it, so no connection
    /// is held between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Becomes true only after both schema commands succeed, so a failed attempt leaves it false
    /// and the next call retries the creation.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Admits one caller at a time into schema creation, so concurrent first calls do not run the
    /// DDL side by side.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public OpsAlertRepository(IConfiguration configuration)
    {
        // Fails at construction when the connection string is missing, rather than at the first
        // database call.
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
    }

    public async Task InitializeAsync()
    {
        // This fast path skips the lock once the schema exists.
        if (_initialized) return;
        await _initLock.WaitAsync();
        try
        {
            // Re-checked under the lock, so a caller that queued behind the first initializer
            // returns without repeating the DDL.
            if (_initialized) return;
            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);

            // IF NOT EXISTS keeps this harmless when the table already exists. The column order
            // matches the ordinals that MapFromReader reads.
            const string createTableSql = @"
                CREATE TABLE IF NOT EXISTS Notifications (
                    Id UUID PRIMARY KEY,
                    Title TEXT NOT NULL,
                    Message TEXT NOT NULL,
                    Type TEXT NOT NULL,
                    Severity TEXT NOT NULL,
                    Timestamp TIMESTAMPTZ NOT NULL,
                    IsRead BOOLEAN NOT NULL DEFAULT FALSE,
                    IsDismissed BOOLEAN NOT NULL DEFAULT FALSE
                )";
            await using (var cmd = connection.CreateCommand()) { cmd.CommandText = createTableSql; await cmd.ExecuteNonQueryAsync(); }

            // One command text carries three statements. The indexes cover the Timestamp ordering
            // and purge, and the IsRead and IsDismissed filters.
            const string indexSql = @"
                CREATE INDEX IF NOT EXISTS IX_Notifications_Timestamp ON Notifications(Timestamp);
                CREATE INDEX IF NOT EXISTS IX_Notifications_IsRead ON Notifications(IsRead);
                CREATE INDEX IF NOT EXISTS IX_Notifications_IsDismissed ON Notifications(IsDismissed)";
            await using (var idxCmd = connection.CreateCommand()) { idxCmd.CommandText = indexSql; await idxCmd.ExecuteNonQueryAsync(); }

            _initialized = true;
        }
        finally { _initLock.Release(); }
    }

    /// <summary>
    /// This is a plain insert, so an Id that already exists is rejected by the primary key and the
    /// exception propagates, unlike in SaveBatchAsync.
    /// </summary>
    public async Task SaveAsync(OpsAlert alert)
    {
        await InitializeAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        const string sql = @"
            INSERT INTO Notifications (Id, Title, Message, Type, Severity, Timestamp, IsRead, IsDismissed)
            VALUES (@Id, @Title, @Message, @Type, @Severity, @Timestamp, @IsRead, @IsDismissed)";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.AddWithValue("@Id", alert.Id);
        cmd.AddWithValue("@Title", alert.Title);
        cmd.AddWithValue("@Message", alert.Message);
        // Enums are stored by name, so OpsAlertSeverity.Info is written as "Info", which
        // MapFromReader parses back.
        cmd.AddWithValue("@Type", alert.Type.ToString());
        cmd.AddWithValue("@Severity", alert.Severity.ToString());
        cmd.AddWithValue("@Timestamp", alert.Timestamp);
        cmd.AddWithValue("@IsRead", alert.IsRead);
        cmd.AddWithValue("@IsDismissed", alert.IsDismissed);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A repeated Id overwrites every column of the existing row. Any failure rolls back the whole
    /// batch, so no alert from it is kept. An empty sequence commits with no writes.
    /// </summary>
    public async Task SaveBatchAsync(IEnumerable<OpsAlert> alerts)
    {
        await InitializeAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        using var transaction = await connection.BeginTransactionAsync();
        try
        {
            foreach (var alert in alerts)
            {
                const string sql = @"
                    INSERT INTO Notifications (Id, Title, Message, Type, Severity, Timestamp, IsRead, IsDismissed)
                    VALUES (@Id, @Title, @Message, @Type, @Severity, @Timestamp, @IsRead, @IsDismissed)
                    ON CONFLICT (Id) DO UPDATE SET
                        Title = EXCLUDED.Title,
                        Message = EXCLUDED.Message,
                        Type = EXCLUDED.Type,
                        Severity = EXCLUDED.Severity,
                        Timestamp = EXCLUDED.Timestamp,
                        IsRead = EXCLUDED.IsRead,
                        IsDismissed = EXCLUDED.IsDismissed";
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                // Each command is enlisted in the transaction explicitly so that its write is
                // covered by the commit or rollback.
                cmd.Transaction = transaction;
                cmd.AddWithValue("@Id", alert.Id);
                cmd.AddWithValue("@Title", alert.Title);
                cmd.AddWithValue("@Message", alert.Message);
                cmd.AddWithValue("@Type", alert.Type.ToString());
                cmd.AddWithValue("@Severity", alert.Severity.ToString());
                cmd.AddWithValue("@Timestamp", alert.Timestamp);
                cmd.AddWithValue("@IsRead", alert.IsRead);
                cmd.AddWithValue("@IsDismissed", alert.IsDismissed);
                await cmd.ExecuteNonQueryAsync();
            }
            // Reached only after every row in the batch has been written.
            await transaction.CommitAsync();
        }
        catch { await transaction.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Returns read and dismissed alerts too, newest first, or an empty list when the table has no
    /// rows.
    /// </summary>
    public async Task<List<OpsAlert>> GetAllAsync()
    {
        await InitializeAsync();
        var result = new List<OpsAlert>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        const string sql = "SELECT Id, Title, Message, Type, Severity, Timestamp, IsRead, IsDismissed FROM Notifications ORDER BY Timestamp DESC";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) { result.Add(MapFromReader(reader)); }
        return result;
    }

    public async Task<List<OpsAlert>> GetUnreadAsync()
    {
        await InitializeAsync();
        var result = new List<OpsAlert>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        // Dismissed alerts count as not unread. This filter matches GetUnreadCountAsync, so the
        // list length and the count agree.
        const string sql = "SELECT Id, Title, Message, Type, Severity, Timestamp, IsRead, IsDismissed FROM Notifications WHERE IsRead = FALSE AND IsDismissed = FALSE ORDER BY Timestamp DESC";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) { result.Add(MapFromReader(reader)); }
        return result;
    }

    /// <summary>
    /// An unknown Id updates no row and raises no error; DismissAsync behaves the same way. Marking
    /// an alert read leaves its dismissed flag unchanged.
    /// </summary>
    public async Task MarkAsReadAsync(Guid id)
    {
        await InitializeAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        const string sql = "UPDATE Notifications SET IsRead = TRUE WHERE Id = @Id";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.AddWithValue("@Id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task MarkAllAsReadAsync()
    {
        await InitializeAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        // The WHERE clause restricts the update to rows that actually change.
        const string sql = "UPDATE Notifications SET IsRead = TRUE WHERE IsRead = FALSE";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DismissAsync(Guid id)
    {
        await InitializeAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        const string sql = "UPDATE Notifications SET IsDismissed = TRUE WHERE Id = @Id";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.AddWithValue("@Id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DismissAllAsync()
    {
        await InitializeAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        const string sql = "UPDATE Notifications SET IsDismissed = TRUE WHERE IsDismissed = FALSE";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes by age alone, whatever the read or dismissed state.
    /// </summary>
    public async Task DeleteOldAsync()
    {
        await InitializeAsync();
        // For example, if this runs at 12:00 UTC, a row stamped 30 days and one minute earlier is
        // deleted and one stamped 29 days earlier is kept.
        var cutoff = DateTime.UtcNow.AddDays(-30);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        const string sql = "DELETE FROM Notifications WHERE Timestamp < @Cutoff";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.AddWithValue("@Cutoff", cutoff);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> GetUnreadCountAsync()
    {
        await InitializeAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        const string sql = "SELECT COUNT(*) FROM Notifications WHERE IsRead = FALSE AND IsDismissed = FALSE";
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync();
        // PostgreSQL returns COUNT(*) as a bigint, so Convert.ToInt32 narrows the value. A null
        // result falls back to 0.
        return result != null ? Convert.ToInt32(result) : 0;
    }

    /// <summary>
    /// Reads columns by ordinal, so it relies on the column order of the SELECTs in GetAllAsync and
    /// GetUnreadAsync. Unrecognised Type or Severity text becomes Information or Info instead of
    /// throwing.
    /// </summary>
    private static OpsAlert MapFromReader(DbDataReader reader)
    {
        return new OpsAlert
        {
            Id = reader.GetGuid(0),
            Title = reader.GetString(1),
            Message = reader.GetString(2),
            Type = Enum.TryParse<OpsAlertType>(reader.GetString(3), out var type) ? type : OpsAlertType.Information,
            Severity = Enum.TryParse<OpsAlertSeverity>(reader.GetString(4), out var severity) ? severity : OpsAlertSeverity.Info,
            Timestamp = reader.GetDateTime(5),
            IsRead = reader.GetBoolean(6),
            IsDismissed = reader.GetBoolean(7)
        };
    }
}
