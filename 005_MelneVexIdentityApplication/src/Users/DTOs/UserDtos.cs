/*
 * Carries user data out of the application layer in three shapes: the full profile (UserDto), a
 * list row (UserListDto) and the sign-in view with the password hash and salt (UserAuthDto). Role
 * names are resolved by the handlers; every list starts empty rather than null.
 */
namespace MelneVex.Identity.Application.Users.DTOs;

public sealed record UserDto
{
    public Guid Id { get; init; }
    public string Email { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? PhoneNumber { get; init; }
    public string? AvatarUrl { get; init; }
    public bool IsActive { get; init; }
    public bool EmailConfirmed { get; init; }
    public bool TwoFactorEnabled { get; init; }
    public string AuthenticationSource { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastLoginAt { get; init; }
    public List<string> Roles { get; init; } = new();
    public List<Guid> RoleIds { get; init; } = new();
    public string? Department { get; init; }
    public List<string> Groups { get; init; } = new();
}

public sealed record UserListDto
{
    public Guid Id { get; init; }
    public string Email { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public bool IsActive { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public List<string> Roles { get; init; } = new();
    public List<Guid> RoleIds { get; init; } = new();
    public string? Department { get; init; }
    public List<string> Groups { get; init; } = new();
}

/// <summary>
/// PasswordHash and PasswordSalt are null for a user without a local password (LDAP or external
/// login); AuthenticationSource is the enum name, e.g. "Local" or "Ldap".
/// </summary>
public sealed record UserAuthDto
{
    public Guid Id { get; init; }
    public string Email { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string? PasswordHash { get; init; }
    public string? PasswordSalt { get; init; }
    public bool IsActive { get; init; }
    public bool TwoFactorEnabled { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public List<Guid> RoleIds { get; init; } = new();
    public string AuthenticationSource { get; init; } = string.Empty;
}
