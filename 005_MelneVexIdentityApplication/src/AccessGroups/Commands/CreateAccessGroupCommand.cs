/*
 * Creates an access group from a name and optional description and returns its details. The
 * handler converts the raw name to an AccessGroupName, rejects a name the repository already
 * reports as existing, builds the group, adds it and commits through the unit of work.
 */
using MelneVex.Identity.Application.AccessGroups.DTOs;
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.Common;
using MediatR;

namespace MelneVex.Identity.Application.AccessGroups.Commands;

/// <summary>
/// Command to create a new access group.
/// </summary>
public sealed record CreateAccessGroupCommand(
    string Name,
    string? Description = null) : IRequest<AccessGroupDetailsDto>, IAdminCommand
{
    /// <summary>
    /// Same policy string as every other access group command, so one grant covers create, update,
    /// delete and client changes.
    /// </summary>
    public string RequiredPolicy => "ClientsManage";
}

public class CreateAccessGroupCommandHandler : IRequestHandler<CreateAccessGroupCommand, AccessGroupDetailsDto>
{
    private readonly IAccessGroupRepository _repository;
    private readonly IUnitOfWork _unitOfWork;

    public CreateAccessGroupCommandHandler(IAccessGroupRepository repository, IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
    }

    public async Task<AccessGroupDetailsDto> Handle(CreateAccessGroupCommand request, CancellationToken cancellationToken)
    {
        // Conversion comes first so the duplicate lookup compares the AccessGroupName form rather
        // than the raw string.
        var name = AccessGroupName.Of(request.Name);

        // Check if name already exists
        if (await _repository.ExistsByNameAsync(name, cancellationToken))
        {
            // Thrown before AddAsync and the save, so nothing is stored; the message quotes the
            // raw request name.
            throw new DomainException("ACCESS_GROUP_EXISTS", $"An access group with name '{request.Name}' already exists.");
        }

        var group = AccessGroup.Create(name, request.Description);

        await _repository.AddAsync(group, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // ToList copies AllowedClients, so the result holds its own list rather than the group's
        // collection.
        return new AccessGroupDetailsDto
        {
            Id = group.Id.Value,
            Name = group.Name.Value,
            Description = group.Description,
            AllowedClients = group.AllowedClients.ToList(),
            CreatedAt = group.CreatedAt,
            UpdatedAt = group.UpdatedAt
        };
    }
}
