using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Permissions;

/// <summary>
/// Raised when a new permission is created.
/// </summary>
public sealed record PermissionCreatedDomainEvent(
    PermissionId PermissionId,
    PermissionCode Code) : DomainEvent;
