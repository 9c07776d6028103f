/*
 * Declares immutable records for backup data: a restore request, snapshot-keeping rules, a
 * progress report with an optional end summary, and a stored snapshot's description. They hold no
 * logic; BackupProgressInfo nests a BackupSummary.
 */
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;

namespace MelneVex.Platform.Services.Services;

public record RestoreRequest(string SnapshotId, string TargetPath, List<string> IncludePaths);
/// <summary>
/// Every count is nullable, so each keep rule can be left unset on its own.
/// </summary>
public record RetentionPolicy(int? KeepLast, int? KeepDaily, int? KeepWeekly, int? KeepMonthly, int? KeepYearly);
/// <summary>
/// All fields are nullable, so one shape can carry whichever fields a given report fills in.
/// </summary>
public record BackupProgressInfo(
    string? MessageType,
    string? Status,
    long? BytesDone,
    long? TotalBytes,
    double? Percent,
    long? Speed,
    string? CurrentFile,
    string? Error,
    BackupSummary? Summary);
public record BackupSummary(
    long TotalBytes,
    long BytesAdded,
    int FilesNew,
    int FilesChanged,
    int FilesUnmodified,
    int DirsNew,
    int DirsChanged,
    int DirsUnmodified,
    double Duration);
public record ResticSnapshot(string Id, string Time, string Hostname, List<string> Tags, List<string> Paths);
