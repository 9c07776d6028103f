/*
 * Makes a role's membership exactly match a given list of user ids. After confirming the role
 * exists, the handler walks every user. It adds the role to listed users who lack it and removes
 * it from unlisted users who hold it, publishing a USERS.updated event for each changed user. All
 * changes are saved in one call at the end. A lookup of every role's name is built first so each
 * event can carry role names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Application.Roles.Commands;

/// <summary>
/// Command to assign or sync users to a role in bulk
/// </summary>
public sealed record AssignUsersToRoleCommand(
    Guid RoleId,
    List<Guid> UserIds) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "RolesManage";
}

public class AssignUsersToRoleCommandHandler : IRequestHandler<AssignUsersToRoleCommand, Unit>
{
    private readonly IRoleRepository _roleRepository;
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly ILogger<AssignUsersToRoleCommandHandler> _logger;

    public AssignUsersToRoleCommandHandler(
        IRoleRepository roleRepository,
        IUserRepository userRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher,
        ILogger<AssignUsersToRoleCommandHandler> logger)
    {
        _roleRepository = roleRepository;
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    public async Task<Unit> Handle(AssignUsersToRoleCommand request, CancellationToken cancellationToken)
    {
        var roleId = RoleId.From(request.RoleId);
        var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);

        if (role is null)
            throw new NotFoundException(nameof(Role), request.RoleId);

        var allRoles = await _roleRepository.ListAsync(cancellationToken);
        // Keyed by role Guid; ToDictionary throws if two roles share an id.
        var roleNames = allRoles.ToDictionary(r => r.Id.Value, r => r.Name.Value);

        // Asked with 0 and int.MaxValue so that every user is considered in the loop below.
        var allUsers = await _userRepository.ListAsync(0, int.MaxValue, cancellationToken);
        var changedUsers = new List<User>();

        foreach (var user in allUsers)
        {
            // The list is the full target set, not an addition: an empty list strips the role from
            // every user, duplicate ids change nothing, and ids matching no user are ignored.
            var shouldHave = request.UserIds.Contains(user.Id.Value);
            var has = user.RoleIds.Contains(roleId);

            // Example: with list [A, B], where A lacks the role, B has it and C has it, A gains
            // it, C loses it, and B is left alone and gets no event.
            if (shouldHave && !has)
            {
                user.AssignRole(roleId);
                _userRepository.Update(user);
                changedUsers.Add(user);
            }
            else if (!shouldHave && has)
            {
                user.RemoveRole(roleId);
                _userRepository.Update(user);
                changedUsers.Add(user);
            }
        }

        // One save covers every assignment and removal; the events are sent only after it
        // succeeds.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        foreach (var user in changedUsers)
        {
            await _eventPublisher.PublishAsync("USERS.updated", SsoEventDtoFactory.ToSsoSyncDto(user, roleNames));
        }

        return Unit.Value;
    }
}
