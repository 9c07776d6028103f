/*
 * Returns every permission as a compact list entry: the handler loads all permissions from the
 * repository and maps each to a PermissionListDto with id, code, name, group and system flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using MelneVex.Identity.Application.Permissions.DTOs;
using MelneVex.Identity.Domain.Permissions;

namespace MelneVex.Identity.Application.Permissions.Queries.ListPermissions;

/// <summary>
/// Query to list all permissions
/// </summary>
public sealed record ListPermissionsQuery : IRequest<List<PermissionListDto>>;

/// <summary>
/// Handler for ListPermissionsQuery
/// </summary>
public class ListPermissionsQueryHandler : IRequestHandler<ListPermissionsQuery, List<PermissionListDto>>
{
    private readonly IPermissionRepository _permissionRepository;

    public ListPermissionsQueryHandler(IPermissionRepository permissionRepository)
    {
        _permissionRepository = permissionRepository;
    }

    public async Task<List<PermissionListDto>> Handle(ListPermissionsQuery request, CancellationToken cancellationToken)
    {
        var permissions = await _permissionRepository.ListAsync(cancellationToken);

        // Description and CreatedAt are left out here; GetPermissionByIdQuery returns them. An
        // empty repository yields an empty list, and the order follows the repository.
        return permissions.Select(p => new PermissionListDto
        {
            Id = p.Id.Value,
            Code = p.Code.Value,
            Name = p.Name,
            Group = p.Group,
            IsSystem = p.IsSystem
        }).ToList();
    }
}
