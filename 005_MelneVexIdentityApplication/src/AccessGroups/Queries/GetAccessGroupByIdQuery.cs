/*
 * Returns one access group's details with its members. An unknown id yields null rather than an
 * error. Otherwise all users are loaded and filtered to those whose group ids hold this group, and
 * each is projected to a small user record.
 */
using MelneVex.Identity.Application.AccessGroups.DTOs;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.AccessGroups.Queries;

/// <summary>
/// Query to get access group details by ID.
/// </summary>
public sealed record GetAccessGroupByIdQuery(Guid Id) : IRequest<AccessGroupDetailsDto?>;

/// <summary>
/// Handler for getting access group details by ID.
/// </summary>
public class GetAccessGroupByIdQueryHandler : IRequestHandler<GetAccessGroupByIdQuery, AccessGroupDetailsDto?>
{
    private readonly IAccessGroupRepository _repository;
    private readonly IUserRepository _userRepository;

    public GetAccessGroupByIdQueryHandler(IAccessGroupRepository repository, IUserRepository userRepository)
    {
        _repository = repository;
        _userRepository = userRepository;
    }

    public async Task<AccessGroupDetailsDto?> Handle(GetAccessGroupByIdQuery request, CancellationToken cancellationToken)
    {
        // The raw Guid is wrapped in AccessGroupId because the repository lookup takes that typed
        // id.
        var groupId = AccessGroupId.From(request.Id);
        var group = await _repository.GetByIdAsync(groupId, cancellationToken);
        if (group is null)
        {
            // Null travels back as the query's nullable response, unlike the API resource delete,
            // which throws on a missing id.
            return null;
        }

        // Filter users by group membership (user has this group ID in AccessGroupIds)
        var users = await _userRepository.ListAsync(0, int.MaxValue, cancellationToken);
        // Each user appears at most once whatever its other group ids are, and a group with no
        // members gives an empty Users list, not null.
        var assignedUsers = users.Where(u => u.AccessGroupIds.Contains(group.Id)).ToList();

        return new AccessGroupDetailsDto
        {
            Id = group.Id.Value,
            Name = group.Name.Value,
            Description = group.Description,
            AllowedClients = group.AllowedClients.ToList(),
            Users = assignedUsers.Select(u => new AccessGroupUserDto
            {
                Id = u.Id.Value,
                Email = u.Email.Value,
                FirstName = u.FirstName,
                LastName = u.LastName,
                IsActive = u.IsActive
            }).ToList(),
            CreatedAt = group.CreatedAt,
            UpdatedAt = group.UpdatedAt
        };
    }
}
