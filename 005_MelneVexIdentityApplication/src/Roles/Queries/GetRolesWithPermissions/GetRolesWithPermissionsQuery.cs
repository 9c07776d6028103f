/*
 * Lists every role together with the raw Guid values of its permission ids. It reads the same
 * repository listing as the summary query but leaves out ClientId and the count.
 */
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Domain.Roles;
using MediatR;

namespace MelneVex.Identity.Application.Roles.Queries.GetRolesWithPermissions;

public sealed record GetRolesWithPermissionsQuery : IRequest<List<RoleWithPermissionsDto>>;

public class GetRolesWithPermissionsQueryHandler : IRequestHandler<GetRolesWithPermissionsQuery, List<RoleWithPermissionsDto>>
{
    private readonly IRoleRepository _roleRepository;

    public GetRolesWithPermissionsQueryHandler(IRoleRepository roleRepository)
    {
        _roleRepository = roleRepository;
    }

    public async Task<List<RoleWithPermissionsDto>> Handle(GetRolesWithPermissionsQuery request, CancellationToken cancellationToken)
    {
        var roles = await _roleRepository.ListAsync(cancellationToken);

        // Each strongly typed permission id is unwrapped to its Value, so the DTO holds plain
        // Guids in the role's own order.
        return roles.Select(r => new RoleWithPermissionsDto
        {
            Id = r.Id.Value,
            Name = r.Name.Value,
            Description = r.Description,
            IsSystem = r.IsSystem,
            PermissionIds = r.PermissionIds.Select(p => p.Value).ToList(),
            CreatedAt = r.CreatedAt
        }).ToList();
    }
}
