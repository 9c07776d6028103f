/*
 * Payloads published on the SSO_EVENTS stream, and the factory that projects roles and users onto
 * them. Role and user ids travel as strings; role names are resolved through the id → name map the
 * caller passes (an id missing from the map is left out of Roles).
 */
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;

namespace MelneVex.Identity.Application.Common.Events;

/// <summary>Payload of ROLES.created / ROLES.updated.</summary>
public sealed record SsoRoleSyncDto
{
    public string RoleId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? ClientId { get; init; }
    public bool IsSystem { get; init; }
    public string Action { get; init; } = string.Empty;
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>One entry of the ROLES.list snapshot.</summary>
public sealed record SsoRoleListDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool IsSystem { get; init; }
    public int PermissionCount { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>Payload of USERS.created / USERS.updated, and one entry of the USERS.list snapshot.</summary>
public sealed record SsoUserSyncDto
{
    public string UserId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string? Username { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public List<string> Roles { get; init; } = new();
    public bool IsActive { get; init; }
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>Payload of ROLES.deleted / USERS.deleted: the id of what was removed.</summary>
public sealed record SsoDeletedDto
{
    public string Id { get; init; } = string.Empty;
    public string? Name { get; init; }
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

public static class SsoEventDtoFactory
{
    public static SsoRoleSyncDto ToSsoSyncDto(this Role role, string action) => new()
    {
        RoleId = role.Id.Value.ToString(),
        Name = role.Name.Value,
        Description = role.Description,
        ClientId = role.ClientId,
        IsSystem = role.IsSystem,
        Action = action
    };

    public static SsoUserSyncDto ToSsoSyncDto(this User user, IReadOnlyDictionary<Guid, string> roleNames) => new()
    {
        UserId = user.Id.Value.ToString(),
        Email = user.Email.Value,
        Username = user.Username.Value,
        FirstName = user.FirstName,
        LastName = user.LastName,
        Roles = user.RoleIds
            .Select(r => roleNames.TryGetValue(r.Value, out var name) ? name : null)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .ToList(),
        IsActive = user.IsActive
    };

    public static SsoDeletedDto ToSsoDeletedDto(this Role role) => new()
    {
        Id = role.Id.Value.ToString(),
        Name = role.Name.Value
    };

    public static SsoDeletedDto ToSsoDeletedDto(this User user) => new()
    {
        Id = user.Id.Value.ToString(),
        Name = user.Email.Value
    };
}
