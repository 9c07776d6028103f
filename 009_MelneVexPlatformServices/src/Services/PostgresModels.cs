/*
 * Immutable records that carry PostgreSQL instance settings, connection-check results, database
 * details, size breakdowns and user accounts between callers. They share no state and need no call
 * order; the only derived value is a database's display size, computed from its byte count.
 */
namespace MelneVex.Platform.Services.Services;

public record PostgresInstance
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Host { get; init; } = "localhost";
    public int Port { get; init; } = 5432;
    public string AdminUser { get; init; } = "postgres";
    public string AdminPassword { get; init; } = "";
    public bool IsConnected { get; init; }
    public string Version { get; init; } = "";
    public DateTime? LastChecked { get; init; }
}

/// <summary>
/// Built through Ok or Fail: a success never carries an error or hint, and a failure leaves
/// ServerVersion empty rather than null.
/// </summary>
public sealed record PostgresConnectionProbe(
    bool IsConnected,
    string? Error,
    string? FixHint,
    string ServerVersion)
{
    public static PostgresConnectionProbe Ok(string version) => new(true, null, null, version);
    public static PostgresConnectionProbe Fail(string error, string? fixHint) => new(false, error, fixHint, "");
}

public record PostgresDatabase
{
    public string Name { get; init; } = "";
    public string Owner { get; init; } = "";
    public string Encoding { get; init; } = "UTF8";
    public long SizeBytes { get; init; }
    /// <summary>
    /// Recomputed on every read, so it stays in step with SizeBytes after a with-expression.
    /// </summary>
    public string SizeFormatted => FormatSize(SizeBytes);
    public int TableCount { get; init; }
    public bool CanConnect { get; init; } = true;

    /// <summary>
    /// Each upper bound is exclusive. For example, 1023 gives "1023 B", while 1536 becomes 1536 /
    /// 1024.0 = 1.5, giving "1.5 KB". Negative values also fall into the byte arm.
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):F1} GB"
        };
    }
}

public record PostgresDatabaseSize
{
    public string DatabaseName { get; init; } = "";
    public long TotalBytes { get; init; }
    /// <summary>
    /// Stored separately from TotalBytes, so whoever builds the record must set both consistently.
    /// </summary>
    public string TotalFormatted { get; init; } = "";
    public long TableBytes { get; init; }
    public long IndexBytes { get; init; }
    public long ToastBytes { get; init; }
}

public record PostgresUser
{
    public string Username { get; init; } = "";
    public bool Superuser { get; init; }
    public bool CanLogin { get; init; } = true;
    public DateTime? PasswordExpiry { get; init; }
    /// <summary>
    /// Init blocks only reassignment; the list itself stays mutable, and each instance starts with
    /// its own empty list.
    /// </summary>
    public List<string> Databases { get; init; } = new();
    public List<string> Roles { get; init; } = new();
}
