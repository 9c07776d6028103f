/*
 * The web layer's copies of the platform backup (restic) settings, status, snapshots and restore
 * jobs that DirectAgentClient reads and returns.
 */
namespace BradeTro.Web.Services.Agent;

/// <summary>
/// LastBackupTime and NextBackupTime are nullable, so a status can carry no time at all.
/// LatestSnapshotId starts as an empty string rather than null, so it is still a string when
/// SnapshotCount is 0.
/// </summary>
public class BackupStatusDto
{
    public DateTime? LastBackupTime { get; set; }
    public bool IsHealthy { get; set; }
    public string LatestSnapshotId { get; set; } = "";
    public int SnapshotCount { get; set; }
    /// <summary>
    /// TotalSizeBytes is nullable while SnapshotCount is a plain int that defaults to 0, so an
    /// unknown size can be told apart from a size of zero.
    /// </summary>
    public long? TotalSizeBytes { get; set; }
    public string? LastError { get; set; }
    public bool IsRunning { get; set; }
    public DateTime? NextBackupTime { get; set; }
}

/// <summary>First-time backup setup; the optional fields are stored only when set.</summary>
public class BackupSetupDto
{
    /// <summary>
    /// Type starts as "local", so a setup that never sets it keeps that value. The S3 fields are
    /// nullable and may stay unset.
    /// </summary>
    public string Type { get; set; } = "local";
    public string Path { get; set; } = "";
    public string? S3Endpoint { get; set; }
    public string? S3AccessKey { get; set; }
    public string? S3SecretKey { get; set; }
    public string? S3Region { get; set; }
    public bool UsePathStyle { get; set; }
    public string? CaCertPath { get; set; }
    public int? ScheduleHour { get; set; }
    public int? ScheduleMinute { get; set; }
    /// <summary>
    /// Setup carries daily, weekly and monthly counts but no KeepYearly, unlike
    /// BackupConfigResponseDto and BackupConfigUpdateDto.
    /// </summary>
    public int? KeepDaily { get; set; }
    public int? KeepWeekly { get; set; }
    public int? KeepMonthly { get; set; }
}

public class BackupSnapshotDto
{
    public string Id { get; set; } = "";
    /// <summary>restic's timestamp text.</summary>
    public string Time { get; set; } = "";
    public string Hostname { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public string Path { get; set; } = "";
}

/// <summary>
/// Every count here is nullable. KeepLast appears only in this type, not in the setup, response or
/// update types.
/// </summary>
public class BackupRetentionPolicyDto
{
    public int? KeepLast { get; set; }
    public int? KeepDaily { get; set; }
    public int? KeepWeekly { get; set; }
    public int? KeepMonthly { get; set; }
    public int? KeepYearly { get; set; }
}

public class BackupConfigResponseDto
{
    /// <summary>
    /// Mirrors BackupSetupDto and adds KeepYearly and Enabled, but the schedule and keep counts are
    /// plain ints, so a response always has a number in them (0 if nothing set one).
    /// </summary>
    public string Type { get; set; } = "local";
    public string Path { get; set; } = "";
    public string? S3Endpoint { get; set; }
    public string? S3AccessKey { get; set; }
    public string? S3SecretKey { get; set; }
    public string? S3Region { get; set; }
    public bool UsePathStyle { get; set; }
    public string? CaCertPath { get; set; }
    public int ScheduleHour { get; set; }
    public int ScheduleMinute { get; set; }
    public int KeepDaily { get; set; }
    public int KeepWeekly { get; set; }
    public int KeepMonthly { get; set; }
    public int KeepYearly { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>Partial update: null fields are left as they are.</summary>
public class BackupConfigUpdateDto
{
    public string? Type { get; set; }
    public string? Path { get; set; }
    public string? S3Endpoint { get; set; }
    public string? S3AccessKey { get; set; }
    public string? S3SecretKey { get; set; }
    public string? S3Region { get; set; }
    /// <summary>
    /// Even the bools are nullable here, so an update that leaves UsePathStyle or Enabled out can
    /// be told apart from one that sends false.
    /// </summary>
    public bool? UsePathStyle { get; set; }
    public string? CaCertPath { get; set; }
    public int? ScheduleHour { get; set; }
    public int? ScheduleMinute { get; set; }
    public int? KeepDaily { get; set; }
    public int? KeepWeekly { get; set; }
    public int? KeepMonthly { get; set; }
    public int? KeepYearly { get; set; }
    public bool? Enabled { get; set; }
}

public class RestoreJobRequestDto
{
    /// <summary>What to restore, for example "app" or "files".</summary>
    public string Mode { get; set; } = "";
    public string? SnapshotId { get; set; }
    public string? AppSlug { get; set; }
    /// <summary>
    /// IncludePaths starts as null, not as an empty list, so "no paths given" and "an empty list
    /// given" stay distinct.
    /// </summary>
    public List<string>? IncludePaths { get; set; }
    public string? TargetPath { get; set; }
}

public class RestoreResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Steps starts as an empty list, so a result always has a list to read, even when no step is
    /// recorded.
    /// </summary>
    public List<string> Steps { get; set; } = new();
}

public class RestoreProgressDto
{
    public bool IsRunning { get; set; }
    public string? CurrentStep { get; set; }
    /// <summary>
    /// CompletedSteps and TotalSteps are counts kept apart from CompletedStepNames. Nothing in this
    /// type ties the count to the list's length.
    /// </summary>
    public int CompletedSteps { get; set; }
    public int TotalSteps { get; set; }
    public List<string> CompletedStepNames { get; set; } = new();
    public string? Error { get; set; }
}

/// <summary>
/// The type nests itself through Children. A file, or a directory with nothing in it, ends up with
/// an empty list rather than null.
/// </summary>
public class SnapshotTreeNodeDto
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>"file" or "dir".</summary>
    public string Type { get; set; } = "";
    public long Size { get; set; }
    public string ModTime { get; set; } = "";
    public List<SnapshotTreeNodeDto> Children { get; set; } = new();
}
