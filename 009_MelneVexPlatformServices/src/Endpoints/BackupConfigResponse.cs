/*
 * Holds the admin backup settings as one flat, immutable record, with the primary, replication and
 * notification groups side by side as plain values.
 */
namespace MelneVex.Platform.Services.Endpoints;

/// <summary>
/// Each positional parameter becomes an init-only property; all 32 have no defaults, so callers
/// must supply every value in this exact order, and record equality compares every field.
/// </summary>
public record BackupConfigResponse(string Type, string Path, string S3Endpoint, string S3AccessKey, string S3SecretKey, string S3Region, bool UsePathStyle, string CaCertPath, int ScheduleHour, int ScheduleMinute, int KeepDaily, int KeepWeekly, int KeepMonthly, int KeepYearly, bool Enabled, string CustomPaths, string PreBackupHook, string PostBackupHook, bool ReplicationEnabled, string ReplicationS3Endpoint, string ReplicationPath, string ReplicationS3AccessKey, string ReplicationS3SecretKey, string ReplicationS3Region, bool ReplicationUsePathStyle, bool NotificationsEnabled, string NotificationSmtpHost, int NotificationSmtpPort, string NotificationSmtpUser, string NotificationSmtpPass, string NotificationFromEmail, string NotificationToEmail);
