/*
 * Assigns an existing role to an existing user and keeps single-sign-on systems in sync. Both ids
 * are wrapped, then the user and the role are looked up in that order, and a missing one raises
 * NotFoundException with its own entity name. Next AssignRole is applied and saved, and a
 * USERS.updated event is published with role ids mapped to names. The command record marks itself
 * as an admin command and names the RolesManage policy.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

public class AssignUserRoleCommandHandler : IRequestHandler<AssignUserRoleCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;

    public AssignUserRoleCommandHandler(
        IUserRepository userRepository,
        IRoleRepository roleRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher)
    {
        _userRepository = userRepository;
        _roleRepository = roleRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
    }

    public async Task<Unit> Handle(AssignUserRoleCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);
        var roleId = RoleId.From(request.RoleId);

        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);
        if (user is null)
        {
            throw new NotFoundException(nameof(User), request.UserId);
        }

        // Checked before any change, so an unknown role id leaves the user untouched and nothing
        // is saved or published.
        var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);
        if (role is null)
        {
            throw new NotFoundException(nameof(Role), request.RoleId);
        }

        user.AssignRole(roleId);
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Publish USERS.updated SSO sync event
        var roles = await _roleRepository.ListAsync(cancellationToken);
        // Keys are role id values and values are role names, so a role with id g and name "Admin"
        // gives the entry g → "Admin". A shared id would make ToDictionary throw.
        var roleMap = roles.ToDictionary(r => r.Id.Value, r => r.Name.Value);
        var ssoDto = SsoEventDtoFactory.ToSsoSyncDto(user, roleMap);
        await _eventPublisher.PublishAsync("USERS.updated", ssoDto);

        return Unit.Value;
    }
}

public sealed record AssignUserRoleCommand(Guid UserId, Guid RoleId) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "RolesManage";
}
