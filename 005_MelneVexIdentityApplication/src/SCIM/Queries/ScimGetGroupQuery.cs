/*
 * Fetches one access group by its GUID text and builds its SCIM form, finding members by scanning
 * every user for that group's id.
 */
using MelneVex.Identity.Application.AccessGroups;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.SCIM.DTOs;
using MelneVex.Identity.Domain.AccessGroups;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.SCIM.Queries;

public sealed record ScimGetGroupQuery(string GroupId) : IRequest<ScimGroup>;

public class ScimGetGroupQueryHandler(
    IAccessGroupRepository accessGroupRepository,
    IUserRepository userRepository) : IRequestHandler<ScimGetGroupQuery, ScimGroup>
{
    public async Task<ScimGroup> Handle(ScimGetGroupQuery request, CancellationToken cancellationToken)
    {
        // Guid.Parse throws FormatException when the id is not GUID text, while a well-formed id
        // with no stored group throws NotFoundException instead.
        var groupId = AccessGroupId.From(Guid.Parse(request.GroupId));
        var group = await accessGroupRepository.GetByIdAsync(groupId, cancellationToken)
            ?? throw new NotFoundException("Group", request.GroupId);

        // Membership is held on users rather than on the group, so all users are loaded and those
        // whose AccessGroupIds contain this group are kept; each member shows its e-mail as its
        // display.
        var allUsers = await userRepository.ListAsync(0, int.MaxValue, cancellationToken);
        var members = allUsers
            .Where(u => u.AccessGroupIds.Contains(group.Id))
            .ToList();

        return new ScimGroup
        {
            Id = group.Id.Value.ToString(),
            DisplayName = group.Name.Value,
            Members = members.Select(u => new ScimGroupMember
            {
                Value = u.Id.Value.ToString(),
                Display = u.Email.Value
            }).ToList(),
            Meta = new ScimMeta
            {
                ResourceType = "Group",
                Created = group.CreatedAt,
                LastModified = group.UpdatedAt ?? group.CreatedAt
            }
        };
    }
}
