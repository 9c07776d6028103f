/*
 * Adds one user to one access group through MediatR. The handler loads the user and then the
 * group, and either lookup throws NotFoundException when nothing matches. It then records the
 * membership on the user and saves it through the unit of work. The record exposes its admin
 * policy name through IAdminCommand.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.AccessGroups.Commands;

public sealed record AssignUserToAccessGroupCommand(
    Guid UserId,
    Guid AccessGroupId) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "UsersManage";
}

public class AssignUserToAccessGroupCommandHandler : IRequestHandler<AssignUserToAccessGroupCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IAccessGroupRepository _accessGroupRepository;
    private readonly IUnitOfWork _unitOfWork;

    public AssignUserToAccessGroupCommandHandler(
        IUserRepository userRepository,
        IAccessGroupRepository accessGroupRepository,
        IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _accessGroupRepository = accessGroupRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(AssignUserToAccessGroupCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken)
            ?? throw new NotFoundException("User", request.UserId);

        var accessGroupId = AccessGroupId.From(request.AccessGroupId);
        // The loaded group is only checked for null, because membership is recorded on the user by
        // id. This lookup exists so that an unknown group id is rejected before anything changes.
        var accessGroup = await _accessGroupRepository.GetByIdAsync(accessGroupId, cancellationToken)
            ?? throw new NotFoundException("AccessGroup", request.AccessGroupId);

        user.AssignToAccessGroup(accessGroupId);

        // Nothing is persisted before this call, and both lookups throw ahead of it, so a missing
        // user or group leaves the store unchanged.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
