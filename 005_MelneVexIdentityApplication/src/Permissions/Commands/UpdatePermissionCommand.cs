/*
 * Changes the name, description and group of an existing permission and returns Unit.Value. The
 * Guid is wrapped in a PermissionId and the permission is loaded. If no permission is found, a
 * NotFoundException is thrown. System permissions are refused with a DomainException. The command
 * has no code field, so a permission's code never changes through this path.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Permissions;
using MediatR;

namespace MelneVex.Identity.Application.Permissions.Commands;

public sealed record UpdatePermissionCommand(
    Guid PermissionId,
    string Name,
    string? Description,
    string? Group) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "RolesManage";
}

public class UpdatePermissionCommandHandler(
    IPermissionRepository permissionRepository,
    IUnitOfWork unitOfWork) : IRequestHandler<UpdatePermissionCommand, Unit>
{
    private readonly IPermissionRepository _permissionRepository = permissionRepository;
    private readonly IUnitOfWork _unitOfWork = unitOfWork;

    public async Task<Unit> Handle(UpdatePermissionCommand request, CancellationToken cancellationToken)
    {
        var permissionId = PermissionId.From(request.PermissionId);
        // A null result becomes a NotFoundException that names Permission and the requested Guid.
        var permission = await _permissionRepository.GetByIdAsync(permissionId, cancellationToken)
            ?? throw new NotFoundException(nameof(Permission), request.PermissionId);

        // This check runs after loading, so a missing id is reported as not found rather than as a
        // system permission.
        if (permission.IsSystem)
        {
            throw new DomainException(
                "CANNOT_UPDATE_SYSTEM_PERMISSION",
                "Cannot update system permission.");
        }

        permission.Update(request.Name, request.Description, request.Group);
        _permissionRepository.Update(permission);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
