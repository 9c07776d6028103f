/*
 * Builds the access group list by loading every group and every user, then giving each group its
 * allowed client count and the number of users whose group ids include it. The counting happens in
 * memory, so the work grows with groups times users.
 */
using MelneVex.Identity.Application.AccessGroups.DTOs;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.AccessGroups.Queries;

/// <summary>
/// Query to list all access groups with basic info.
/// </summary>
public sealed record ListAccessGroupsQuery() : IRequest<List<AccessGroupListDto>>;

/// <summary>
/// Handler for listing access groups.
/// </summary>
public class ListAccessGroupsQueryHandler : IRequestHandler<ListAccessGroupsQuery, List<AccessGroupListDto>>
{
    private readonly IAccessGroupRepository _repository;
    private readonly IUserRepository _userRepository;

    public ListAccessGroupsQueryHandler(IAccessGroupRepository repository, IUserRepository userRepository)
    {
        _repository = repository;
        _userRepository = userRepository;
    }

    public async Task<List<AccessGroupListDto>> Handle(ListAccessGroupsQuery request, CancellationToken cancellationToken)
    {
        var groups = await _repository.ListAsync(cancellationToken);
        // The arguments 0 and int.MaxValue ask for the widest range the call allows, so the counts
        // cover every user rather than a single page.
        var users = await _userRepository.ListAsync(0, int.MaxValue, cancellationToken);

        // Calculate assigned user count for each group
        return groups.Select(g => new AccessGroupListDto
        {
            Id = g.Id.Value,
            Name = g.Name.Value,
            Description = g.Description,
            AllowedClientCount = g.AllowedClients.Count,
            AssignedUserCount = users.Count(u => u.AccessGroupIds.Contains(g.Id)),
            CreatedAt = g.CreatedAt
        }).ToList();
    }
}
