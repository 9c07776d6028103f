/*
 * Records each API call in an in-memory queue capped at 1000 entries and inserts it into a
 * PostgreSQL ApiCalls table on a background task. It also reads recent rows, computes statistics
 * and deletes old rows. Every database operation opens its own connection from the configured
 * connection string. LogApiCall creates the table and its indexes on first use through
 * EnsureInitialized, and retries that on later calls until it succeeds. The read and delete
 * methods catch every error, log it, and then return empty or partly filled results instead of
 * throwing.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace MelneVex.Platform.Services.Services;

public class ApiAuditService
{
    private readonly ILogger<ApiAuditService> _logger;
    private readonly string _connectionString;
    /// <summary>
    /// Holds the latest logged calls in arrival order. LogApiCall trims it from the oldest end so
    /// that no more than 1000 entries stay in memory.
    /// </summary>
    private readonly ConcurrentQueue<ApiCallLog> _recentCalls = new();
    private readonly object _initLock = new();
    /// <summary>
    /// Becomes true only after the CREATE TABLE and CREATE INDEX statements both succeed. After
    /// that, EnsureInitialized returns without locking or touching the database.
    /// </summary>
    private bool _initialized;

    public ApiAuditService(ILogger<ApiAuditService> logger, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _logger = logger;
        _connectionString = configuration.GetConnectionString("DefaultConnection") ?? "";
    }

    /// <summary>
    /// Uses double-checked locking: the first check skips the lock once setup is done, and the
    /// second check inside the lock stops two threads from both running the DDL. It returns false
    /// without trying when the connection string is missing. It also returns false when the
    /// database can't be reached, and does not set the flag, so the next LogApiCall tries again.
    /// </summary>
    private bool EnsureInitialized()
    {
        if (_initialized) return true;
        if (string.IsNullOrEmpty(_connectionString)) return false;

        lock (_initLock)
        {
            if (_initialized) return true;
            try
            {
                using var conn = new NpgsqlConnection(_connectionString);
                conn.Open();
                var sql = @"
                    CREATE TABLE IF NOT EXISTS ApiCalls (
                        Id SERIAL PRIMARY KEY,
                        Timestamp TIMESTAMPTZ NOT NULL,
                        Method TEXT NOT NULL,
                        Path TEXT NOT NULL,
                        StatusCode INTEGER NOT NULL,
                        ResponseTimeMs INTEGER NOT NULL,
                        ClientIp TEXT,
                        UserAgent TEXT,
                        Username TEXT,
                        AuthType TEXT,
                        AuthToken TEXT,
                        ErrorMessage TEXT,
                        RequestBody TEXT
                    )";
                using (var cmd = new NpgsqlCommand(sql, conn)) cmd.ExecuteNonQuery();
                // Timestamp, Username and Path get indexes because the read queries sort and
                // filter on Timestamp and group by Path.
                var idxSql = @"
                    CREATE INDEX IF NOT EXISTS IX_ApiCalls_Timestamp ON ApiCalls(Timestamp);
                    CREATE INDEX IF NOT EXISTS IX_ApiCalls_Username ON ApiCalls(Username);
                    CREATE INDEX IF NOT EXISTS IX_ApiCalls_Path ON ApiCalls(Path)";
                using (var cmd = new NpgsqlCommand(idxSql, conn)) cmd.ExecuteNonQuery();
                // This is set only after both statements have run, so a failure between them
                // leaves the next call to repeat both. The IF NOT EXISTS clauses make that repeat
                // harmless.
                _initialized = true;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[ApiAudit] DB not ready yet: {Message}", ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Runs in this order: queue the entry, make sure the table exists, then insert. An entry
    /// reaches the in-memory queue even when the database is unavailable and nothing is written.
    /// </summary>
    public void LogApiCall(ApiCallLog log)
    {
        _recentCalls.Enqueue(log);
        // A loop rather than one dequeue, because concurrent callers can each enqueue before any
        // of them trims. For example, with 1000 entries and two calls at once, the count can reach
        // 1002, and the loop removes the two oldest.
        while (_recentCalls.Count > 1000)
            _recentCalls.TryDequeue(out _);

        if (!EnsureInitialized()) return;

        // The insert is not awaited, so the caller never waits for the database and never sees
        // insert errors. The background task only logs those errors.
        _ = Task.Run(() =>
        {
            try
            {
                using var conn = new NpgsqlConnection(_connectionString);
                conn.Open();

                var sql = @"
                    INSERT INTO ApiCalls (Timestamp, Method, Path, StatusCode, ResponseTimeMs, ClientIp, UserAgent, Username, AuthType, AuthToken, ErrorMessage, RequestBody)
                    VALUES (@Timestamp, @Method, @Path, @StatusCode, @ResponseTimeMs, @ClientIp, @UserAgent, @Username, @AuthType, @AuthToken, @ErrorMessage, @RequestBody)";

                using var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@Timestamp", log.Timestamp);
                cmd.Parameters.AddWithValue("@Method", log.Method ?? "");
                cmd.Parameters.AddWithValue("@Path", log.Path ?? "");
                cmd.Parameters.AddWithValue("@StatusCode", log.StatusCode);
                cmd.Parameters.AddWithValue("@ResponseTimeMs", log.ResponseTimeMs);
                cmd.Parameters.AddWithValue("@ClientIp", log.ClientIp ?? "");
                cmd.Parameters.AddWithValue("@UserAgent", log.UserAgent ?? "");
                cmd.Parameters.AddWithValue("@Username", log.Username ?? "");
                cmd.Parameters.AddWithValue("@AuthType", log.AuthType ?? "");
                // Only a short prefix of the token is stored, never the whole credential.
                cmd.Parameters.AddWithValue("@AuthToken", TokenPrefix(log.AuthToken));
                cmd.Parameters.AddWithValue("@ErrorMessage", log.ErrorMessage ?? "");
                cmd.Parameters.AddWithValue("@RequestBody", log.RequestBody ?? "");
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.LogError("[ApiAudit] Error logging API call: {Message}", ex.Message);
            }
        });
    }

    /// <summary>
    /// Keeps at most the first 12 characters and returns an empty string for null or empty input.
    /// For example, a 47-character token becomes its first 12 characters, and a 5-character token
    /// is kept whole. This is the same length ApiKeyService keeps as KeyPrefix, so a stored value
    /// can be compared with a key's KeyPrefix.
    /// </summary>
    private static string TokenPrefix(string? token)
    {
        if (string.IsNullOrEmpty(token)) return "";
        return token[..Math.Min(12, token.Length)];
    }

    /// <summary>
    /// Returns at most count rows, newest first. It does not call EnsureInitialized, so before the
    /// table exists the query fails, the error is logged, and an empty list comes back.
    /// </summary>
    public async Task<List<ApiCallLog>> GetRecentCallsAsync(int count = 100)
    {
        var list = await Task.Run(() =>
        {
            var result = new List<ApiCallLog>();
            try
            {
                using var conn = new NpgsqlConnection(_connectionString);
                conn.Open();

                var sql = @"
                    SELECT Timestamp, Method, Path, StatusCode, ResponseTimeMs, ClientIp, UserAgent, Username, AuthType, AuthToken, ErrorMessage, RequestBody
                    FROM ApiCalls
                    ORDER BY Timestamp DESC
                    LIMIT @Count";

                using var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@Count", count);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    result.Add(new ApiCallLog
                    {
                        Timestamp = reader.GetDateTime(0),
                        Method = reader.GetString(1),
                        Path = reader.GetString(2),
                        StatusCode = reader.GetInt32(3),
                        ResponseTimeMs = reader.GetInt32(4),
                        ClientIp = reader.IsDBNull(5) ? "" : reader.GetString(5),
                        UserAgent = reader.IsDBNull(6) ? "" : reader.GetString(6),
                        Username = reader.IsDBNull(7) ? "" : reader.GetString(7),
                        AuthType = reader.IsDBNull(8) ? "" : reader.GetString(8),
                        AuthToken = reader.IsDBNull(9) ? "" : reader.GetString(9),
                        ErrorMessage = reader.IsDBNull(10) ? "" : reader.GetString(10),
                        RequestBody = reader.IsDBNull(11) ? "" : reader.GetString(11)
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[ApiAudit] Error reading logs: {Message}", ex.Message);
            }
            return result;
        });
        return list;
    }

    /// <summary>
    /// Both bounds are optional and inclusive. With neither bound, all rows are counted. It runs
    /// four queries in turn on one connection. If one fails, the stats filled so far are returned.
    /// </summary>
    public async Task<ApiCallStats> GetStatsAsync(DateTime? from = null, DateTime? to = null)
    {
        var stats = await Task.Run(() =>
        {
            var s = new ApiCallStats();
            try
            {
                using var conn = new NpgsqlConnection(_connectionString);
                conn.Open();

                var whereClause = "";
                if (from.HasValue || to.HasValue)
                {
                    var conditions = new List<string>();
                    if (from.HasValue) conditions.Add("Timestamp >= @From");
                    if (to.HasValue) conditions.Add("Timestamp <= @To");
                    // With only from set this gives "WHERE Timestamp >= @From". With both bounds
                    // it gives "WHERE Timestamp >= @From AND Timestamp <= @To".
                    whereClause = "WHERE " + string.Join(" AND ", conditions);
                }

                var countSql = $"SELECT COUNT(*) FROM ApiCalls {whereClause}";
                using (var cmd = new NpgsqlCommand(countSql, conn))
                {
                    // Each command gets the parameters again, because a parameter belongs to a
                    // single NpgsqlCommand. A query whose text names @From fails if that command
                    // lacks it.
                    if (from.HasValue) cmd.Parameters.AddWithValue("@From", from.Value);
                    if (to.HasValue) cmd.Parameters.AddWithValue("@To", to.Value);
                    s.TotalCalls = Convert.ToInt32(cmd.ExecuteScalar());
                }

                var avgSql = $"SELECT AVG(ResponseTimeMs) FROM ApiCalls {whereClause}";
                using (var cmd = new NpgsqlCommand(avgSql, conn))
                {
                    if (from.HasValue) cmd.Parameters.AddWithValue("@From", from.Value);
                    if (to.HasValue) cmd.Parameters.AddWithValue("@To", to.Value);
                    var avg = cmd.ExecuteScalar();
                    // AVG returns NULL when no rows match, and that case is reported as 0.
                    s.AverageResponseTimeMs = avg != DBNull.Value ? Convert.ToInt32(avg) : 0;
                }

                // Appends to the time filter when there is one. Otherwise it starts its own WHERE.
                // Any status of 400 or above counts as an error.
                var errorFilter = whereClause.Length > 0 ? whereClause + " AND StatusCode >= 400" : "WHERE StatusCode >= 400";
                var errSql = $"SELECT COUNT(*) FROM ApiCalls {errorFilter}";
                using (var cmd = new NpgsqlCommand(errSql, conn))
                {
                    if (from.HasValue) cmd.Parameters.AddWithValue("@From", from.Value);
                    if (to.HasValue) cmd.Parameters.AddWithValue("@To", to.Value);
                    s.ErrorCount = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Gives the 20 most-called paths in the range, each with its call count and
                // average response time, busiest first.
                var topSql = $@"
                    SELECT Path, COUNT(*) as CallCount, AVG(ResponseTimeMs) as AvgTime
                    FROM ApiCalls {whereClause}
                    GROUP BY Path
                    ORDER BY CallCount DESC
                    LIMIT 20";
                using (var cmd = new NpgsqlCommand(topSql, conn))
                {
                    if (from.HasValue) cmd.Parameters.AddWithValue("@From", from.Value);
                    if (to.HasValue) cmd.Parameters.AddWithValue("@To", to.Value);
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        s.TopEndpoints.Add(new EndpointStats
                        {
                            Path = reader.GetString(0),
                            CallCount = reader.GetInt32(1),
                            AverageResponseTimeMs = reader.GetInt32(2)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[ApiAudit] Error getting stats: {Message}", ex.Message);
            }
            return s;
        });
        return stats;
    }

    /// <summary>
    /// Deletes with a strict less-than, so rows stamped exactly at before are kept. Errors are
    /// logged and not rethrown, so the caller can't tell whether anything was deleted.
    /// </summary>
    public async Task ClearOldLogsAsync(DateTime before)
    {
        await Task.Run(() =>
        {
            try
            {
                using var conn = new NpgsqlConnection(_connectionString);
                conn.Open();

                var sql = "DELETE FROM ApiCalls WHERE Timestamp < @Before";
                using var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@Before", before);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.LogError("[ApiAudit] Error clearing old logs: {Message}", ex.Message);
            }
        });
    }
}

public class ApiCallLog
{
    public DateTime Timestamp { get; init; }
    public string Method { get; init; } = "";
    public string Path { get; init; } = "";
    public int StatusCode { get; init; }
    public int ResponseTimeMs { get; init; }
    public string ClientIp { get; init; } = "";
    public string UserAgent { get; init; } = "";
    public string Username { get; init; } = "";
    public string AuthType { get; init; } = "";
    public string AuthToken { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
    public string RequestBody { get; init; } = "";
}

public class ApiCallStats
{
    public int TotalCalls { get; set; }
    public int AverageResponseTimeMs { get; set; }
    public int ErrorCount { get; set; }
    /// <summary>
    /// A percentage, not a fraction. For example, 5 errors out of 200 calls gives 2.5. With no
    /// calls it is 0, which avoids dividing by zero.
    /// </summary>
    public double ErrorRate => TotalCalls > 0 ? (double)ErrorCount / TotalCalls * 100 : 0;
    public List<EndpointStats> TopEndpoints { get; set; } = new();
}

public class EndpointStats
{
    public string Path { get; init; } = "";
    public int CallCount { get; init; }
    public int AverageResponseTimeMs { get; init; }
}
