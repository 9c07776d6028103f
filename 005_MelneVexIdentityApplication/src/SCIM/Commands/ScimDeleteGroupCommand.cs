/*
 * Deletes an access group named by a string id: the id is parsed into an access group id, the
 * group is loaded, removed through the repository and committed through the unit of work. A group
 * that cannot be found raises NotFoundException, so the handler reports success only by returning
 * true.
 */
using MelneVex.Identity.Application.AccessGroups;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MediatR;

namespace MelneVex.Identity.Application.SCIM.Commands;

public sealed record ScimDeleteGroupCommand(string GroupId) : IRequest<bool>;

public class ScimDeleteGroupCommandHandler : IRequestHandler<ScimDeleteGroupCommand, bool>
{
    private readonly IAccessGroupRepository _accessGroupRepository;
    private readonly IUnitOfWork _unitOfWork;

    public ScimDeleteGroupCommandHandler(
        IAccessGroupRepository accessGroupRepository,
        IUnitOfWork unitOfWork)
    {
        _accessGroupRepository = accessGroupRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> Handle(ScimDeleteGroupCommand request, CancellationToken cancellationToken)
    {
        // Guid.Parse throws FormatException for a string that is not a GUID, so a malformed id
        // fails here before any lookup rather than as not-found.
        var groupId = AccessGroupId.From(Guid.Parse(request.GroupId));
        var group = await _accessGroupRepository.GetByIdAsync(groupId, cancellationToken)
            ?? throw new NotFoundException("Group", request.GroupId);

        await _accessGroupRepository.DeleteAsync(group, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Every failure path throws, so this handler never returns false.
        return true;
    }
}
