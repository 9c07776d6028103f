/*
 * Changes an existing access group's name and description and returns its refreshed details. The
 * handler wraps the raw Guid as an AccessGroupId, loads the group, throws NotFoundException when it
 * is missing, applies the name and description through the domain object and commits through the
 * unit of work.
 */
using MelneVex.Identity.Application.AccessGroups.DTOs;
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MediatR;

namespace MelneVex.Identity.Application.AccessGroups.Commands;

/// <summary>
/// Command to update an existing access group.
/// </summary>
public sealed record UpdateAccessGroupCommand(
    Guid Id,
    string Name,
    string? Description) : IRequest<AccessGroupDetailsDto>, IAdminCommand
{
    public string RequiredPolicy => "ClientsManage";
}

public class UpdateAccessGroupCommandHandler : IRequestHandler<UpdateAccessGroupCommand, AccessGroupDetailsDto>
{
    private readonly IAccessGroupRepository _repository;
    private readonly IUnitOfWork _unitOfWork;

    public UpdateAccessGroupCommandHandler(IAccessGroupRepository repository, IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
    }

    public async Task<AccessGroupDetailsDto> Handle(UpdateAccessGroupCommand request, CancellationToken cancellationToken)
    {
        var id = AccessGroupId.From(request.Id);
        var group = await _repository.GetByIdAsync(id, cancellationToken);

        if (group is null)
        {
            // Thrown before any change or save, so an unknown id leaves storage untouched; it
            // carries the raw Guid.
            throw new NotFoundException(nameof(AccessGroup), request.Id);
        }

        // The loaded group is changed in place, and the handler makes no separate repository
        // update call before saving.
        group.UpdateName(AccessGroupName.Of(request.Name));
        group.UpdateDescription(request.Description);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Mapping matches the create handler's, with AllowedClients copied into a new list.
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
