/*
 * Builds a role's detail view. It loads the role by id and returns null when none is found.
 * Otherwise it scans all users for those holding the role and embeds them, sorted by email,
 * together with counts.
 */
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Roles.Queries.GetRoleById;

public class GetRoleByIdQueryHandler : IRequestHandler<GetRoleByIdQuery, RoleDetailsDto?>
{
    private readonly IRoleRepository _roleRepository;
    private readonly IUserRepository _userRepository;

    public GetRoleByIdQueryHandler(IRoleRepository roleRepository, IUserRepository userRepository)
    {
        _roleRepository = roleRepository;
        _userRepository = userRepository;
    }

    public async Task<RoleDetailsDto?> Handle(GetRoleByIdQuery request, CancellationToken cancellationToken)
    {
        var roleId = RoleId.From(request.RoleId);
        // The role is looked up before any users are listed, so a missing role costs no user scan
        // and the caller simply receives null.
        var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);
        if (role == null)
        {
            return null;
        }

        // Every user is requested in one call (offset 0, count int.MaxValue), and role membership
        // is then filtered in memory through RoleIds.
        var allUsers = await _userRepository.ListAsync(0, int.MaxValue, cancellationToken);
        // OrdinalIgnoreCase sorting places "A@x" before "b@x" whatever the case of each address.
        var assignedUsers = allUsers
            .Where(u => u.RoleIds.Contains(roleId))
            .Select(u => new RoleAssignedUserDto
            {
                Id = u.Id.Value,
                Email = u.Email.Value,
                FirstName = u.FirstName,
                LastName = u.LastName,
                IsActive = u.IsActive,
            })
            .OrderBy(u => u.Email, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // AssignedUserCount and AssignedUserIds come from the same filtered list, so they always
        // match AssignedUsers in count and order.
        return new RoleDetailsDto
        {
            Id = role.Id.Value,
            Name = role.Name.Value,
            ClientId = role.ClientId,
            Description = role.Description,
            IsSystem = role.IsSystem,
            CreatedAt = role.CreatedAt,
            PermissionCount = role.PermissionIds.Count,
            AssignedUserCount = assignedUsers.Count,
            AssignedUserIds = assignedUsers.Select(u => u.Id).ToList(),
            AssignedUsers = assignedUsers
        };
    }
}
