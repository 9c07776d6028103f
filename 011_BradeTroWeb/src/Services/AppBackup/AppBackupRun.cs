/*
 * Holds one backup run's record, with its per-step outcomes kept as JSON text in StepsJson and
 * read back through Steps.
 */
using System.Text.Json;

namespace BradeTro.Web.Services.AppBackup;

/// <summary>One backup run's record in <c>app_runs</c> — status, duration, size, and a per-step
/// outcome list (collect → ship → per-target).</summary>
public sealed class AppBackupRun
{
    /// <summary>
    /// Generated when the object is constructed, so a new run has an id before it is stored.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid JobId { get; set; }
    public string InstanceId { get; set; } = "";
    public string Trigger { get; set; } = "scheduled"; // scheduled | manual
    public string Status { get; set; } = "running";   // running | success | failed
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedAt { get; set; }
    public string? Error { get; set; }
    public string? SnapshotDir { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>JSON array of <see cref="AppBackupRunStep"/>; persisted as <c>StepsJson</c>.</summary>
    public string StepsJson { get; set; } = "[]";

    /// <summary>
    /// Deserializes on every access and returns a new list, so adding to that list does not change
    /// StepsJson. Blank text, or the JSON literal null, yields an empty list.
    /// </summary>
    public List<AppBackupRunStep> Steps => string.IsNullOrWhiteSpace(StepsJson)
        ? new()
        : JsonSerializer.Deserialize<List<AppBackupRunStep>>(StepsJson) ?? new();
}

/// <summary>One step inside a run — <c>Step</c> name, <c>Status</c> (success/failed/warn), human
/// <c>Detail</c> (path/target/reason), and elapsed <c>Ms</c>.</summary>
public sealed record AppBackupRunStep(string Step, string Status, string? Detail, long Ms);
