/*
 * Writes one audit record. Action and category are required, while every actor, target and request
 * detail is optional and defaults to null.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface IAuditLogService
{
    Task LogAsync(
        string action,
        string category,
        string? actorUserId = null,
        string? actorEmail = null,
        string? targetType = null,
        string? targetId = null,
        string? details = null,
        string? ipAddress = null,
        string? userAgent = null);
}
