/*
 * The web layer's copies of the PostgreSQL and Redis administration results that DirectAgentClient
 * returns: instances, databases, users, tables, queries, backups, keys and commands.
 */
namespace BradeTro.Web.Services.Agent;

/// <summary>
/// IsConnected starts false and LastChecked is nullable, so a newly built instance shows as
/// unconnected and not yet checked.
/// </summary>
public class PostgresInstanceDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string AdminUser { get; set; } = "";
    public string AdminPassword { get; set; } = "";
    public bool IsConnected { get; set; }
    public string Version { get; set; } = "";
    public DateTime? LastChecked { get; set; }
}

/// <summary>
/// SizeBytes and SizeFormatted are independent fields. Nothing here derives the text from the byte
/// count, so both must be filled together.
/// </summary>
public class PostgresDatabaseDto
{
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Encoding { get; set; } = "";
    public long SizeBytes { get; set; }
    public string SizeFormatted { get; set; } = "";
    public int TableCount { get; set; }
    public bool CanConnect { get; set; }
}

/// <summary>
/// Describes one app's database and role. The connection string is kept alongside separate Host and
/// Port fields. CreatedAt is not nullable, so an unset value reads as DateTime.MinValue.
/// </summary>
public class AppDatabaseInfoDto
{
    public string AppName { get; set; } = "";
    public string AppSlug { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string RoleName { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConnectionString { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<string> GrantedPrivileges { get; set; } = new();
}

/// <summary>
/// TOAST is PostgreSQL's out-of-line storage for large column values. Nothing in this type requires
/// TableBytes, IndexBytes and ToastBytes to add up to TotalBytes.
/// </summary>
public class PostgresDatabaseSizeDto
{
    public string DatabaseName { get; set; } = "";
    public long TotalBytes { get; set; }
    public string TotalFormatted { get; set; } = "";
    public long TableBytes { get; set; }
    public long IndexBytes { get; set; }
    public long ToastBytes { get; set; }
}

/// <summary>
/// PasswordExpiry is null when no expiry is given. Databases and Roles start as empty lists, not
/// null.
/// </summary>
public class PostgresUserDto
{
    public string Username { get; set; } = "";
    public bool Superuser { get; set; }
    public bool CanLogin { get; set; }
    public DateTime? PasswordExpiry { get; set; }
    public List<string> Databases { get; set; } = new();
    public List<string> Roles { get; set; } = new();
}

public class PostgresTableDto
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public long RowCount { get; set; }
    public long SizeBytes { get; set; }
    public string SizeFormatted { get; set; } = "";
}

/// <summary>
/// Groups one table's columns, indexes and foreign keys. Each list starts empty, so a table without
/// indexes or keys still has lists to iterate.
/// </summary>
public class PostgresTableSchemaDto
{
    public string TableName { get; set; } = "";
    public List<PostgresColumnDto> Columns { get; set; } = new();
    public List<PostgresIndexDto> Indexes { get; set; } = new();
    public List<PostgresForeignKeyDto> ForeignKeys { get; set; } = new();
}

public class PostgresColumnDto
{
    public string Name { get; set; } = "";
    public string DataType { get; set; } = "";
    public bool IsNullable { get; set; }
    /// <summary>
    /// DefaultValue and MaxLength are nullable, so a column with no default or no length limit
    /// carries null rather than an empty string or 0.
    /// </summary>
    public string? DefaultValue { get; set; }
    public int? MaxLength { get; set; }
    public bool IsPrimaryKey { get; set; }
}

public class PostgresIndexDto
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Columns is an array, unlike the lists used elsewhere in this file. It starts empty, and a
    /// multi-column index lists every column in it.
    /// </summary>
    public string[] Columns { get; set; } = [];
    public bool IsUnique { get; set; }
    public string IndexType { get; set; } = "";
}

/// <summary>
/// Holds a single column-to-column pair: Column, ReferencedTable and ReferencedColumn are each one
/// string.
/// </summary>
public class PostgresForeignKeyDto
{
    public string Name { get; set; } = "";
    public string Column { get; set; } = "";
    public string ReferencedTable { get; set; } = "";
    public string ReferencedColumn { get; set; } = "";
}

/// <summary>
/// Each row is a dictionary from a string key to a value. Columns is a separate ordered list, since
/// a dictionary does not promise any order. Error is nullable and pairs with Success.
/// </summary>
public class PostgresQueryResultDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<string> Columns { get; set; } = new();
    public List<Dictionary<string, object>> Rows { get; set; } = new();
    public int TotalRows { get; set; }
    /// <summary>
    /// Truncated is a flag kept apart from TotalRows and from the length of Rows.
    /// </summary>
    public bool Truncated { get; set; }
    public long ExecutionTimeMs { get; set; }
}

public class PostgresBackupDto
{
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string DatabaseName { get; set; } = "";
}

/// <summary>
/// Database is an int holding the Redis logical database number. IsConnected starts false and
/// LastChecked is nullable, as on the Postgres instance.
/// </summary>
public class RedisInstanceDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Password { get; set; } = "";
    public int Database { get; set; }
    public bool UseSsl { get; set; }
    public bool IsConnected { get; set; }
    public string Version { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTime? LastChecked { get; set; }
}

/// <summary>
/// Memory and uptime come both as raw numbers and as preformatted text. UptimeSeconds is an int, so
/// it can hold at most 2,147,483,647 seconds, about 68 years.
/// </summary>
public class RedisServerInfoDto
{
    public string Version { get; set; } = "";
    public string Role { get; set; } = "";
    public int ConnectedClients { get; set; }
    public long UsedMemoryBytes { get; set; }
    public long UsedMemoryPeakBytes { get; set; }
    public string UsedMemoryFormatted { get; set; } = "";
    public long TotalKeys { get; set; }
    public int UptimeSeconds { get; set; }
    public string UptimeFormatted { get; set; } = "";
    public double HitRatio { get; set; }
    public long TotalCommandsProcessed { get; set; }
}

/// <summary>
/// KeyCount and KeysWithTtl are both long counts for the one database named by Database.
/// </summary>
public class RedisDatabaseStatsDto
{
    public int Database { get; set; }
    public long KeyCount { get; set; }
    public long KeysWithTtl { get; set; }
}

/// <summary>
/// A page of a cursor-based key scan. Cursor is the position to continue from, and Finished is a
/// separate flag that marks the end.
/// </summary>
public class RedisKeyPageDto
{
    public int Cursor { get; set; }
    public bool Finished { get; set; }
    public List<RedisKeyInfoDto> Keys { get; set; } = new();
}

public class RedisKeyInfoDto
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>Whole seconds left, or null for a key without expiry.</summary>
    public long? TtlSeconds { get; set; }
    public long SizeBytes { get; set; }
}

/// <summary>
/// Holds one container per Redis value type: Value, ListValues, HashValues, SetValues and
/// SortedSetValues. Every collection starts empty, so the ones that do not apply to the key's type
/// are empty rather than null.
/// </summary>
public class RedisKeyDetailsDto
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public long? TtlSeconds { get; set; }
    public long SizeBytes { get; set; }
    public string Value { get; set; } = "";
    public List<string> ListValues { get; set; } = new();
    public Dictionary<string, string> HashValues { get; set; } = new();
    public List<string> SetValues { get; set; } = new();
    public List<SortedSetEntryDtoWeb> SortedSetValues { get; set; } = new();
}

/// <summary>
/// Redis scores sorted-set members with double-precision floats, which Score keeps as a double.
/// </summary>
public class SortedSetEntryDtoWeb
{
    public string Member { get; set; } = "";
    public double Score { get; set; }
}

/// <summary>
/// A reply can come as one string in Result or as several in ResultList. ResultList starts empty
/// and Result is nullable, so either can be absent.
/// </summary>
public class RedisCommandResultDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Result { get; set; }
    public List<string> ResultList { get; set; } = new();
    public long ExecutionTimeMs { get; set; }
}
