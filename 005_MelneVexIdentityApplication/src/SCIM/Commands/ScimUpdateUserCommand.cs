/*
 * Updates an existing user, named by a string id, from a SCIM payload. It loads the user or throws
 * NotFoundException, replaces the profile names, flips the active flag only when it differs from
 * the payload, then marks the user updated and commits. The result is built by the create
 * handler's MapToScimUser. Email and username are left unchanged.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.SCIM.DTOs;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.SCIM.Commands;

public sealed record ScimUpdateUserCommand(string UserId, ScimUser User) : IRequest<ScimUser>;

public class ScimUpdateUserCommandHandler : IRequestHandler<ScimUpdateUserCommand, ScimUser>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;

    public ScimUpdateUserCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<ScimUser> Handle(ScimUpdateUserCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.FromString(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken)
            ?? throw new NotFoundException("User", request.UserId);

        var scimUser = request.User;

        // Update profile
        var firstName = scimUser.Name?.GivenName ?? scimUser.DisplayName;
        // Names are derived the same way as on create, with DisplayName standing in for a missing
        // GivenName.
        var lastName = scimUser.Name?.FamilyName;
        user.UpdateProfile(firstName, lastName, null);

        // Handle Active toggle
        if (scimUser.Active && !user.IsActive)
            user.Activate();
        else if (!scimUser.Active && user.IsActive)
            user.Deactivate();

        // Update and SaveChangesAsync run after the entity is changed, so the mapper below reads
        // the updated names and active state.
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return ScimCreateUserCommandHandler.MapToScimUser(user);
    }
}
