/*
 * Fetches one permission by id and maps it to a PermissionDto. Unlike the list entry, this DTO
 * also carries the description and creation time. A missing permission yields null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using MelneVex.Identity.Application.Permissions.DTOs;
using MelneVex.Identity.Domain.Permissions;

namespace MelneVex.Identity.Application.Permissions.Queries.GetPermissionById;

/// <summary>
/// Query to get a permission by ID
/// </summary>
public sealed record GetPermissionByIdQuery(Guid PermissionId) : IRequest<PermissionDto?>;

/// <summary>
/// Handler for GetPermissionByIdQuery
/// </summary>
public class GetPermissionByIdQueryHandler : IRequestHandler<GetPermissionByIdQuery, PermissionDto?>
{
    private readonly IPermissionRepository _permissionRepository;

    public GetPermissionByIdQueryHandler(IPermissionRepository permissionRepository)
    {
        _permissionRepository = permissionRepository;
    }

    public async Task<PermissionDto?> Handle(GetPermissionByIdQuery request, CancellationToken cancellationToken)
    {
        var permissionId = PermissionId.From(request.PermissionId);
        var permission = await _permissionRepository.GetByIdAsync(permissionId, cancellationToken);

        // Returns null instead of throwing NotFoundException as the role commands do, so callers
        // must handle the null result themselves.
        if (permission is null)
            return null;

        // Id and Code are unwrapped from their value objects to plain values; the other fields are
        // copied straight across.
        return new PermissionDto
        {
            Id = permission.Id.Value,
            Code = permission.Code.Value,
            Name = permission.Name,
            Description = permission.Description,
            Group = permission.Group,
            IsSystem = permission.IsSystem,
            CreatedAt = permission.CreatedAt
        };
    }
}
