/*
 * Removes one user from one access group through MediatR, under the same UsersManage policy as
 * assignment. The handler loads the user, throwing NotFoundException when none exists, changes the
 * user's membership and saves through the unit of work.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.AccessGroups.Commands;

public sealed record RemoveUserFromAccessGroupCommand(
    Guid UserId,
    Guid AccessGroupId) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "UsersManage";
}

public class RemoveUserFromAccessGroupCommandHandler : IRequestHandler<RemoveUserFromAccessGroupCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;

    public RemoveUserFromAccessGroupCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(RemoveUserFromAccessGroupCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken)
            ?? throw new NotFoundException("User", request.UserId);

        // Unlike assignment, the group is never looked up here, so an id that matches no group
        // reaches RemoveFromAccessGroup without any check. The user must still exist, or the
        // earlier lookup throws.
        var accessGroupId = AccessGroupId.From(request.AccessGroupId);
        user.RemoveFromAccessGroup(accessGroupId);

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
