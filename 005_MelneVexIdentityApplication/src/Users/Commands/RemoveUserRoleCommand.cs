/*
 * Removes a role from a user. Both ids are wrapped in UserId and RoleId, the user is loaded
 * (NotFoundException if absent), RemoveRole is applied and the change is saved. A USERS.updated
 * event is then published carrying the user, with role names resolved from the full role list.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

public class RemoveUserRoleCommandHandler : IRequestHandler<RemoveUserRoleCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;

    public RemoveUserRoleCommandHandler(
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

    public async Task<Unit> Handle(RemoveUserRoleCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);
        // Unlike assignment, the role id is not looked up in the role repository here; it goes
        // straight to user.RemoveRole.
        var roleId = RoleId.From(request.RoleId);

        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);
        if (user is null)
        {
            throw new NotFoundException(nameof(User), request.UserId);
        }

        user.RemoveRole(roleId);
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Publish USERS.updated SSO sync event
        var roles = await _roleRepository.ListAsync(cancellationToken);
        // Built after the save, so a failure here or in publishing leaves the role removal
        // persisted. ToDictionary throws if two roles share an id.
        var roleMap = roles.ToDictionary(r => r.Id.Value, r => r.Name.Value);
        var ssoDto = SsoEventDtoFactory.ToSsoSyncDto(user, roleMap);
        await _eventPublisher.PublishAsync("USERS.updated", ssoDto);

        return Unit.Value;
    }
}

public sealed record RemoveUserRoleCommand(Guid UserId, Guid RoleId) : IRequest<Unit>;
