/*
 * Holds one app's daily backup schedule: which instance to back up, its local HH:mm run time,
 * whether it runs, which targets receive the backup, and the last verification outcome. Target ids
 * round-trip through a comma-separated string.
 */
namespace BradeTro.Web.Services.AppBackup;

/// <summary>A recurring per-app backup schedule.</summary>
public sealed class AppBackupJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string InstanceId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Daily local run time, HH:mm.</summary>
    public string ScheduleTimeLocal { get; set; } = "02:00";
    public bool Enabled { get; set; } = true;
    public List<Guid> TargetIds { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? LastVerifiedAt { get; set; }
    public string? LastVerifyStatus { get; set; }
    public string? LastVerifyDetail { get; set; }

    public string TargetIdsCsv => string.Join(",", TargetIds);
    /// <summary>
    /// Empty or whitespace input gives an empty list, and blank entries are dropped and trimmed, so
    /// " a , ,b" yields two ids; any entry that is not a valid Guid makes Guid.Parse throw.
    /// </summary>
    public static List<Guid> ParseTargetIds(string? csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? []
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Guid.Parse).ToList();
}
