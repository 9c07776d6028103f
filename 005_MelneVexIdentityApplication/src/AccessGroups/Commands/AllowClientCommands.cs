/*
 * Grants and withdraws an access group's permission to use a client application. Both handlers
 * follow one path: wrap the raw Guid as an AccessGroupId, load the group, throw NotFoundException
 * if it is absent, call AllowClient or DisallowClient with the client id string, and commit
 * through the unit of work. Neither returns data, and the client id is passed through unchanged
 * without any lookup against a client registry here.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MediatR;

namespace MelneVex.Identity.Application.AccessGroups.Commands;

// ==================== AddClientToAccessGroup ====================

/// <summary>
/// Command to add a client to an access group.
/// </summary>
public sealed record AddClientToAccessGroupCommand(
    Guid AccessGroupId,
    string ClientId) : IRequest<Unit>, IAdminCommand
{
    /// <summary>
    /// Uses the same ClientsManage policy as group create, update and delete.
    /// </summary>
    public string RequiredPolicy => "ClientsManage";
}

public class AddClientToAccessGroupCommandHandler : IRequestHandler<AddClientToAccessGroupCommand, Unit>
{
    private readonly IAccessGroupRepository _repository;
    private readonly IUnitOfWork _unitOfWork;

    public AddClientToAccessGroupCommandHandler(IAccessGroupRepository repository, IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(AddClientToAccessGroupCommand request, CancellationToken cancellationToken)
    {
        var id = AccessGroupId.From(request.AccessGroupId);
        var group = await _repository.GetByIdAsync(id, cancellationToken);

        if (group is null)
        {
            // The exception reports the group's Guid; the client id is not examined before this
            // point.
            throw new NotFoundException(nameof(AccessGroup), request.AccessGroupId);
        }

        // Duplicate or unknown client ids get no check in this handler; whatever happens to them
        // is decided by the group's own method.
        group.AllowClient(request.ClientId);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}

// ==================== RemoveClientFromAccessGroup ====================

/// <summary>
/// Command to remove a client from an access group.
/// </summary>
public sealed record RemoveClientFromAccessGroupCommand(
    Guid AccessGroupId,
    string ClientId) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "ClientsManage";
}

public class RemoveClientFromAccessGroupCommandHandler : IRequestHandler<RemoveClientFromAccessGroupCommand, Unit>
{
    private readonly IAccessGroupRepository _repository;
    private readonly IUnitOfWork _unitOfWork;

    public RemoveClientFromAccessGroupCommandHandler(IAccessGroupRepository repository, IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(RemoveClientFromAccessGroupCommand request, CancellationToken cancellationToken)
    {
        var id = AccessGroupId.From(request.AccessGroupId);
        var group = await _repository.GetByIdAsync(id, cancellationToken);

        if (group is null)
        {
            throw new NotFoundException(nameof(AccessGroup), request.AccessGroupId);
        }

        // Mirrors the add path: the client list changes only through the domain method, and the
        // save that follows commits it.
        group.DisallowClient(request.ClientId);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
