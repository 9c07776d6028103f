/*
 * Applies an admin's edit to one user. The user is loaded (NotFoundException if absent), its names
 * replaced (the avatar kept), its active flag set to the requested one and its email confirmed when
 * asked. Roles, department text, groups and department id change only when the command carries
 * them; a role list is the full target set. The username is shown but not applied, because the
 * domain user has no rename. The change is saved and then a USERS.updated event is published.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

public class UpdateUserCommandHandler : IRequestHandler<UpdateUserCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;

    public UpdateUserCommandHandler(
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

    public async Task<Unit> Handle(UpdateUserCommand request, CancellationToken cancellationToken)
    {
        var user = await _userRepository.GetByIdAsync(UserId.From(request.UserId), cancellationToken)
            ?? throw new NotFoundException(nameof(User), request.UserId);

        user.UpdateProfile(request.FirstName, request.LastName, user.AvatarUrl);

        if (request.IsActive)
            user.Activate();
        else
            user.Deactivate();

        if (request.EmailConfirmed && !user.EmailConfirmed)
            user.ConfirmEmail();

        if (request.RoleIds is not null)
        {
            var target = request.RoleIds.Select(RoleId.From).ToHashSet();
            foreach (var roleId in user.RoleIds.Where(r => !target.Contains(r)).ToList())
                user.RemoveRole(roleId);
            foreach (var roleId in target)
                user.AssignRole(roleId);
        }

        if (request.Department is not null)
            user.SetDepartment(request.Department);
        if (request.Groups is not null)
            user.SetGroups(request.Groups);
        if (request.DepartmentId is not null)
            user.SetDepartmentId(request.DepartmentId);

        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var roles = await _roleRepository.ListAsync(cancellationToken);
        var roleMap = roles.ToDictionary(r => r.Id.Value, r => r.Name.Value);
        await _eventPublisher.PublishAsync("USERS.updated", SsoEventDtoFactory.ToSsoSyncDto(user, roleMap));

        return Unit.Value;
    }
}
