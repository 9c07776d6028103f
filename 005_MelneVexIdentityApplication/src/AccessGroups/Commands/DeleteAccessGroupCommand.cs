/*
 * Deletes an access group by id and returns Unit. The handler loads the group first so a missing
 * id raises NotFoundException rather than passing silently, then hands the loaded entity to the
 * repository's delete and commits through the unit of work.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MediatR;

namespace MelneVex.Identity.Application.AccessGroups.Commands;

/// <summary>
/// Command to delete an access group.
/// </summary>
public sealed record DeleteAccessGroupCommand(Guid Id) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "ClientsManage";
}

public class DeleteAccessGroupCommandHandler : IRequestHandler<DeleteAccessGroupCommand, Unit>
{
    private readonly IAccessGroupRepository _repository;
    private readonly IUnitOfWork _unitOfWork;

    public DeleteAccessGroupCommandHandler(IAccessGroupRepository repository, IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(DeleteAccessGroupCommand request, CancellationToken cancellationToken)
    {
        var id = AccessGroupId.From(request.Id);
        var group = await _repository.GetByIdAsync(id, cancellationToken);

        if (group is null)
        {
            throw new NotFoundException(nameof(AccessGroup), request.Id);
        }

        // Delete takes the loaded entity, not the id, which is why the lookup must come first; the
        // save then commits the removal.
        await _repository.DeleteAsync(group, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
