/*
 * Defines the two request bodies for changing backup settings: a full record where any field may
 * be supplied, and a minimal record that only carries an on/off flag.
 */
namespace MelneVex.Platform.Services.Endpoints;

/// <summary>
/// Every member is nullable, so a client may send any subset of settings; the schedule and
/// retention values are plain ints with no range constraint in this record.
/// </summary>
public record BackupConfigUpdateRequest(
    string? Type,
    string? Path,
    string? S3Endpoint,
    string? S3AccessKey,
    string? S3SecretKey,
    string? S3Region,
    bool? UsePathStyle,
    string? CaCertPath,
    int? ScheduleHour,
    int? ScheduleMinute,
    int? KeepDaily,
    int? KeepWeekly,
    int? KeepMonthly,
    int? KeepYearly,
    bool? Enabled,
    string? CustomPaths,
    string? PreBackupHook,
    string? PostBackupHook,
    // Replication destination
    bool? ReplicationEnabled,
    string? ReplicationS3Endpoint,
    string? ReplicationPath,
    string? ReplicationS3AccessKey,
    string? ReplicationS3SecretKey,
    string? ReplicationS3Region,
    bool? ReplicationUsePathStyle,
    // Notifications
    bool? NotificationsEnabled,
    string? NotificationSmtpHost,
    int? NotificationSmtpPort,
    string? NotificationSmtpUser,
    string? NotificationSmtpPass,
    string? NotificationFromEmail,
    string? NotificationToEmail);

/// <summary>
/// Enabled is a non-nullable bool here, unlike the nullable Enabled in the full update record.
/// </summary>
public record BackupToggleRequest(bool Enabled);
