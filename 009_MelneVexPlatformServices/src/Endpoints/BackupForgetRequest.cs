/*
 * Immutable input record whose retention counts are all nullable, so each may be omitted.
 */
namespace MelneVex.Platform.Services.Endpoints;

public record BackupForgetRequest(int? KeepLast, int? KeepDaily, int? KeepWeekly, int? KeepMonthly, int? KeepYearly);
