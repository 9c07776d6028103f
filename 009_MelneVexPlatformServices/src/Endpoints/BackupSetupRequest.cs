/*
 * Immutable input record; only UsePathStyle is non-nullable, so an omitted value arrives as false
 * rather than null.
 */
namespace MelneVex.Platform.Services.Endpoints;

public record BackupSetupRequest(
    string? Type, string? Path,
    string? S3Endpoint, string? S3AccessKey, string? S3SecretKey, string? S3Region,
    bool UsePathStyle, string? CaCertPath,
    int? ScheduleHour, int? ScheduleMinute, int? KeepDaily, int? KeepWeekly, int? KeepMonthly);
