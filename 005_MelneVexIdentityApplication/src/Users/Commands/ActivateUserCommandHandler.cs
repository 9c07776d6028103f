/*
 * Activates an account by id: the handler loads the user, lets the domain object switch it on,
 * saves through the unit of work, and then publishes the updated user on the "USERS.updated"
 * subject. The event payload needs a role-name map, which is built from all roles only after the
 * save has gone through.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Handler for ActivateUserCommand.
/// Activates a user and publishes event to sync status to consuming applications.
/// </summary>
public class ActivateUserCommandHandler : IRequestHandler<ActivateUserCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;

    public ActivateUserCommandHandler(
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

    /// <summary>
    /// Handles the user activation request.
    /// </summary>
    /// <param name="request">The activation command.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<Unit> Handle(ActivateUserCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);

        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);

        if (user is null)
        {
            // An unknown id stops here with NotFoundException, before anything is changed, saved
            // or published.
            throw new NotFoundException(nameof(User), request.UserId);
        }

        // Activate the account
        user.Activate();

        // Persist the update
        _userRepository.Update(user);
        // The save comes before the publish, so a failed save sends no event, while a failed
        // publish leaves the activation already stored.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Publish event for SSO sync
        var roleMap = await BuildRoleNamesAsync(cancellationToken);
        await _eventPublisher.PublishAsync(
            "USERS.updated",
            SsoEventDtoFactory.ToSsoSyncDto(user, roleMap));

        return Unit.Value;
    }

    /// <summary>
    /// Loads every role and maps each role id Guid to its role name, giving the sync payload names
    /// keyed by id; ToDictionary throws if two roles share an id.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, string>> BuildRoleNamesAsync(CancellationToken ct)
    {
        var roles = await _roleRepository.ListAsync(ct);
        return roles.ToDictionary(r => r.Id.Value, r => r.Name.Value);
    }
}
