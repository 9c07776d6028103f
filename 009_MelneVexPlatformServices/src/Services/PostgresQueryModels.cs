/*
 * Records that PostgresService returns from its table browser, query runner and backup listing: a
 * table with its size and estimated row count, a table's columns, indexes and foreign keys, the
 * rows of a read-only query with its timing, and one plain-SQL dump file on disk.
 */
namespace MelneVex.Platform.Services.Services;

public record PostgresTable
{
    public string Schema { get; init; } = "public";
    public string Name { get; init; } = "";
    public string Owner { get; init; } = "";
    public long SizeBytes { get; init; }
    public string SizeFormatted => PostgresDatabase.FormatSize(SizeBytes);
    /// <summary>Estimate from pg_class.reltuples; -1 or 0 until the table has been analysed.</summary>
    public long RowCount { get; init; }
}

public record PostgresColumn
{
    public string Name { get; init; } = "";
    public string DataType { get; init; } = "";
    public bool IsNullable { get; init; }
    public string? DefaultValue { get; init; }
    public int? MaxLength { get; init; }
    public bool IsPrimaryKey { get; init; }
}

public record PostgresIndex
{
    public string Name { get; init; } = "";
    public string[] Columns { get; init; } = [];
    public bool IsUnique { get; init; }
    public string IndexType { get; init; } = "";
}

public record PostgresTableSchema
{
    public string TableName { get; init; } = "";
    public List<PostgresColumn> Columns { get; init; } = new();
    public List<PostgresIndex> Indexes { get; init; } = new();
    public List<PostgresForeignKey> ForeignKeys { get; init; } = new();
}

/// <summary>One column of a foreign-key constraint and the table column it references.</summary>
public record PostgresForeignKey
{
    public string Name { get; init; } = "";
    public string Column { get; init; } = "";
    public string ReferencedTable { get; init; } = "";
    public string ReferencedColumn { get; init; } = "";
}

public record PostgresQueryResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public List<string> Columns { get; init; } = new();
    public List<Dictionary<string, object?>> Rows { get; init; } = new();
    /// <summary>Rows returned, at most the requested maximum.</summary>
    public int TotalRows { get; init; }
    /// <summary>True when the query had more rows than the maximum.</summary>
    public bool Truncated { get; init; }
    public TimeSpan ExecutionTime { get; init; }
}

public record PostgresBackup
{
    public string FileName { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string DatabaseName { get; init; } = "";
    public long SizeBytes { get; init; }
    public string SizeFormatted => PostgresDatabase.FormatSize(SizeBytes);
    public DateTime CreatedAt { get; init; }
}
