/*
 * Deactivates one user by id. The user is loaded, and a NotFoundException is thrown if it is
 * absent. Then Deactivate is called, the change is saved through the unit of work, and a
 * USERS.updated event is published. The event is built from the user and a map of every role id to
 * its name. The save comes before the publish, so if publishing throws, the deactivation stays
 * saved.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

public class DeactivateUserCommandHandler : IRequestHandler<DeactivateUserCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;

    public DeactivateUserCommandHandler(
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

    public async Task<Unit> Handle(DeactivateUserCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);

        if (user is null)
        {
            throw new NotFoundException(nameof(User), request.UserId);
        }

        user.Deactivate();
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Publish USERS.updated SSO sync event
        var roles = await _roleRepository.ListAsync(cancellationToken);
        // ToDictionary throws if two roles share an id. The whole role list is loaded so the sync
        // DTO can turn the user's role ids into names.
        var roleMap = roles.ToDictionary(r => r.Id.Value, r => r.Name.Value);
        var ssoDto = SsoEventDtoFactory.ToSsoSyncDto(user, roleMap);
        await _eventPublisher.PublishAsync("USERS.updated", ssoDto);

        return Unit.Value;
    }
}

public sealed partial record DeactivateUserCommand;
