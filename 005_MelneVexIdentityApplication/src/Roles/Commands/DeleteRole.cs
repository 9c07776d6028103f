/*
 * Deletes a role unless it is marked as a system role. The handler loads the role by id and
 * rejects a missing one with NotFoundException. It rejects a system role with a DomainException
 * coded CANNOT_DELETE_SYSTEM_ROLE. Otherwise it removes the role, saves, and publishes a
 * ROLES.deleted event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Events;

namespace MelneVex.Identity.Application.Roles.Commands;

/// <summary>
/// Command to delete a role
/// </summary>
public sealed record DeleteRoleCommand(Guid RoleId) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "RolesManage";
}

/// <summary>
/// Handler for DeleteRoleCommand
/// </summary>
public class DeleteRoleCommandHandler : IRequestHandler<DeleteRoleCommand, Unit>
{
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;

    public DeleteRoleCommandHandler(
        IRoleRepository roleRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher)
    {
        _roleRepository = roleRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
    }

    public async Task<Unit> Handle(DeleteRoleCommand request, CancellationToken cancellationToken)
    {
        var roleId = RoleId.From(request.RoleId);
        var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);

        if (role is null)
            throw new NotFoundException(nameof(Role), request.RoleId);

        // Checked after the existence check and before Delete, so a system role is never removed
        // and no event is sent for it.
        if (role.IsSystem)
            throw new DomainException("CANNOT_DELETE_SYSTEM_ROLE", "Cannot delete system role.");

        _roleRepository.Delete(role);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // The deleted DTO is built from the in-memory role loaded above; publishing follows the
        // save, so only a committed delete is announced.
        await _eventPublisher.PublishAsync("ROLES.deleted", SsoEventDtoFactory.ToSsoDeletedDto(role));
        return Unit.Value;
    }
}
