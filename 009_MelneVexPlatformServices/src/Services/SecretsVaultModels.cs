/*
 * Records that the secrets vault and its audit log exchange with their callers: one stored secret
 * (its value kept only in encrypted form), a request to store one, a password-sealed export of the
 * whole vault and the outcome of importing one, plus one audit-log line, the filter for querying
 * the log and the counts summarising it.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// One secret in the vault. EncryptedValue holds the EncryptionHelper ciphertext, never the plain
/// value; Version counts stores and rotations as a decimal string starting at "1".
/// </summary>
public class SecretEntry
{
    public string AppId { get; set; } = "";
    public string Key { get; set; } = "";
    public string EncryptedValue { get; set; } = "";
    public string Version { get; set; } = "1";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastAccessedAt { get; set; }
    public int AccessCount { get; set; }
    public string? Description { get; set; }
    /// <summary>One of database, sso, api-key, certificate, generic.</summary>
    public string Type { get; set; } = "generic";
    /// <summary>Who stored or last rotated the value.</summary>
    public string? SetBy { get; set; }
}

/// <summary>Request to store (create or overwrite) one secret.</summary>
public class SecretStoreRequest
{
    public string AppId { get; set; } = "";
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public string? Description { get; set; }
    public string Type { get; set; } = "generic";
}

/// <summary>
/// The whole vault sealed with a password: EncryptedData is the AES-GCM payload and Checksum the
/// SHA-256 (hex) of the plain JSON it holds.
/// </summary>
public class SecretExport
{
    public string Version { get; set; } = "1";
    public DateTime ExportedAt { get; set; }
    public string EncryptedData { get; set; } = "";
    public string? Checksum { get; set; }
}

/// <summary>Outcome of importing a <see cref="SecretExport"/>.</summary>
public class ImportResult
{
    public bool Success { get; set; }
    public int ImportedCount { get; set; }
    public List<string> Errors { get; set; } = new();
}

/// <summary>One access to a secret (read, store, rotate, delete, export, import ...).</summary>
public class SecretAuditEntry
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Action { get; set; } = "";
    public string? AppId { get; set; }
    public string? Key { get; set; }
    public string AccessedBy { get; set; } = "";
    public string? SourceIp { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>Filter for the secrets audit log; null fields don't filter.</summary>
public class AuditQuery
{
    public string? AppId { get; set; }
    public string? Action { get; set; }
    public string? AccessedBy { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int Limit { get; set; } = 100;
    public int Offset { get; set; }
}

/// <summary>Counts over the audit log within an optional time window.</summary>
public class AuditStats
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int TotalEntries { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public Dictionary<string, int> ByAction { get; set; } = new();
    public Dictionary<string, int> ByApp { get; set; } = new();
    public Dictionary<string, int> ByAccessor { get; set; } = new();
}
