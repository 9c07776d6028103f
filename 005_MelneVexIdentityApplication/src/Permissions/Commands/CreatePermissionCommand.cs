/*
 * Handles a create request for a new permission and returns the new permission's Guid. The raw
 * code is converted to a PermissionCode, and the repository is asked whether that code already
 * exists. If it does, a DomainException is thrown before anything is added, so nothing is saved.
 * Otherwise a Permission is built, added and saved.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Permissions;
using MediatR;

namespace MelneVex.Identity.Application.Permissions.Commands;

public sealed record CreatePermissionCommand(
    string Code,
    string Name,
    string? Description,
    string? Group) : IRequest<Guid>, IAdminCommand
{
    public string RequiredPolicy => "RolesManage";
}

public class CreatePermissionCommandHandler(
    IPermissionRepository permissionRepository,
    IUnitOfWork unitOfWork) : IRequestHandler<CreatePermissionCommand, Guid>
{
    private readonly IPermissionRepository _permissionRepository = permissionRepository;
    private readonly IUnitOfWork _unitOfWork = unitOfWork;

    public async Task<Guid> Handle(CreatePermissionCommand request, CancellationToken cancellationToken)
    {
        // The code is converted once, so the lookup and the new entity both use the same value.
        var code = PermissionCode.Of(request.Code);

        if (await _permissionRepository.ExistsByCodeAsync(code, cancellationToken))
        {
            // The message quotes the code as the caller sent it, not the converted value.
            throw new DomainException(
                "DUPLICATE_PERMISSION",
                $"A permission with code '{request.Code}' already exists.");
        }

        var permission = Permission.Create(code, request.Name, request.Description, request.Group);

        _permissionRepository.Add(permission);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The Guid comes from the entity built above and is read after the save.
        return permission.Id.Value;
    }
}
