/*
 * Renames and re-describes an existing role. The handler loads the role by id, applies the new
 * name and description through the domain object, and saves through the unit of work. Only after
 * that does it publish a ROLES.updated sync event built from the updated role. A missing role
 * stops the request with NotFoundException before anything is changed or published.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Events;

namespace MelneVex.Identity.Application.Roles.Commands;

/// <summary>
/// Command to update a role
/// </summary>
public sealed record UpdateRoleCommand(
    Guid RoleId,
    string Name,
    string Description,
    string? ClientId = null) : IRequest<Unit>, IAdminCommand
{
    /// <summary>
    /// Fixed policy name reported through IAdminCommand; every update request carries this same
    /// name.
    /// </summary>
    public string RequiredPolicy => "RolesManage";
}

/// <summary>
/// Handler for UpdateRoleCommand
/// </summary>
public class UpdateRoleCommandHandler : IRequestHandler<UpdateRoleCommand, Unit>
{
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;

    public UpdateRoleCommandHandler(
        IRoleRepository roleRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher)
    {
        _roleRepository = roleRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
    }

    public async Task<Unit> Handle(UpdateRoleCommand request, CancellationToken cancellationToken)
    {
        var roleId = RoleId.From(request.RoleId);
        var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);

        if (role is null)
            throw new NotFoundException(nameof(Role), request.RoleId);

        // Both changes are applied before Update and the single save, so the name and description
        // are persisted together.
        role.UpdateName(RoleName.Of(request.Name));
        role.UpdateDescription(request.Description);
        _roleRepository.Update(role);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // Runs only after SaveChangesAsync returns, so a failed save sends no event; the
        // cancellation token is not passed to the publisher.
        await _eventPublisher.PublishAsync("ROLES.updated", SsoEventDtoFactory.ToSsoSyncDto(role, "updated"));
        return Unit.Value;
    }
}
