/*
 * Removes a permission by its Guid and returns Unit.Value. The permission is loaded first, and a
 * missing one raises a NotFoundException. A system permission raises a DomainException. Only after
 * both checks pass are Delete and the save called, so a refused request stops before Delete is
 * ever reached.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Permissions;
using MediatR;

namespace MelneVex.Identity.Application.Permissions.Commands;

public sealed record DeletePermissionCommand(Guid PermissionId) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "RolesManage";
}

public class DeletePermissionCommandHandler(
    IPermissionRepository permissionRepository,
    IUnitOfWork unitOfWork) : IRequestHandler<DeletePermissionCommand, Unit>
{
    private readonly IPermissionRepository _permissionRepository = permissionRepository;
    private readonly IUnitOfWork _unitOfWork = unitOfWork;

    public async Task<Unit> Handle(DeletePermissionCommand request, CancellationToken cancellationToken)
    {
        var permissionId = PermissionId.From(request.PermissionId);
        var permission = await _permissionRepository.GetByIdAsync(permissionId, cancellationToken)
            ?? throw new NotFoundException(nameof(Permission), request.PermissionId);

        // System permissions can never be removed through this command. The error code differs
        // from the update handler's, so callers can tell which operation was refused.
        if (permission.IsSystem)
        {
            throw new DomainException(
                "CANNOT_DELETE_SYSTEM_PERMISSION",
                "Cannot delete system permission.");
        }

        _permissionRepository.Delete(permission);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
