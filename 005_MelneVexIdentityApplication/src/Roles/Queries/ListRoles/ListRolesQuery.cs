/*
 * Lists every role as a summary row. Each role from the repository becomes a RoleListDto that
 * carries a permission count in place of the permission ids.
 */
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Domain.Roles;
using MediatR;

namespace MelneVex.Identity.Application.Roles.Queries.ListRoles;

public sealed record ListRolesQuery : IRequest<List<RoleListDto>>;

public class ListRolesQueryHandler : IRequestHandler<ListRolesQuery, List<RoleListDto>>
{
    private readonly IRoleRepository _roleRepository;

    public ListRolesQueryHandler(IRoleRepository roleRepository)
    {
        _roleRepository = roleRepository;
    }

    public async Task<List<RoleListDto>> Handle(ListRolesQuery request, CancellationToken cancellationToken)
    {
        var roles = await _roleRepository.ListAsync(cancellationToken);

        // PermissionCount is the size of PermissionIds, so a role with no permissions shows 0.
        // ClientId appears here but not in the with-permissions listing.
        return roles.Select(r => new RoleListDto
        {
            Id = r.Id.Value,
            Name = r.Name.Value,
            ClientId = r.ClientId,
            Description = r.Description,
            IsSystem = r.IsSystem,
            PermissionCount = r.PermissionIds.Count,
            CreatedAt = r.CreatedAt
        }).ToList();
    }
}
