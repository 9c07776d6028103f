/*
 * Lists access groups in SCIM pages. All groups and all users are loaded once, the optional filter
 * narrows the groups, and the total is counted after filtering. Only the page of groups is turned
 * into SCIM form, with members taken from the preloaded users. The query defaults to start index 1
 * and 100 entries.
 */
using MelneVex.Identity.Application.AccessGroups;
using MelneVex.Identity.Application.SCIM.DTOs;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.SCIM.Queries;

public sealed record ScimListGroupsQuery(
    int StartIndex = 1,
    int Count = 100,
    string? Filter = null) : IRequest<ScimListResponse<ScimGroup>>;

public class ScimListGroupsQueryHandler(
    IAccessGroupRepository accessGroupRepository,
    IUserRepository userRepository) : IRequestHandler<ScimListGroupsQuery, ScimListResponse<ScimGroup>>
{
    public async Task<ScimListResponse<ScimGroup>> Handle(ScimListGroupsQuery request, CancellationToken cancellationToken)
    {
        var groups = await accessGroupRepository.ListAsync(cancellationToken);
        // Users are loaded once here so that each group on the page can find its members in memory
        // rather than querying per group.
        var allUsers = await userRepository.ListAsync(0, int.MaxValue, cancellationToken);

        IEnumerable<Domain.AccessGroups.AccessGroup> filtered = groups.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(request.Filter))
        {
            filtered = ApplyFilter(filtered, request.Filter);
        }

        // Total counts the filtered groups before paging, so with 250 matches, startIndex 201 and
        // count 100, the response reports 250 and holds 50 groups.
        var total = filtered.Count();
        var skip = request.StartIndex <= 1 ? 0 : request.StartIndex - 1;
        var take = Math.Min(request.Count, 200);

        var pageResults = filtered.Skip(skip).Take(take).ToList();

        var resources = pageResults.Select(g =>
        {
            // A user in several groups appears as a member of each of them.
            var members = allUsers.Where(u => u.AccessGroupIds.Contains(g.Id)).ToList();
            return new ScimGroup
            {
                Id = g.Id.Value.ToString(),
                DisplayName = g.Name.Value,
                Members = members.Select(u => new ScimGroupMember
                {
                    Value = u.Id.Value.ToString(),
                    Display = u.Email.Value
                }).ToList(),
                Meta = new ScimMeta
                {
                    ResourceType = "Group",
                    Created = g.CreatedAt,
                    LastModified = g.UpdatedAt ?? g.CreatedAt
                }
            };
        }).ToList();

        return new ScimListResponse<ScimGroup>
        {
            TotalResults = total,
            ItemsPerPage = take,
            StartIndex = request.StartIndex,
            Resources = resources
        };
    }

    private static IEnumerable<Domain.AccessGroups.AccessGroup> ApplyFilter(IEnumerable<Domain.AccessGroups.AccessGroup> groups, string filter)
    {
        // Only `displayName eq "value"` filters, case-insensitively; any other field or operator,
        // or fewer than three space-separated parts, returns all groups.
        var parts = filter.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) return groups;

        var field = parts[0].ToLowerInvariant();
        var op = parts[1].ToLowerInvariant();
        var value = parts[2].Trim('"');

        return field switch
        {
            "displayname" when op == "eq" => groups.Where(g => g.Name.Value.Equals(value, StringComparison.OrdinalIgnoreCase)),
            _ => groups
        };
    }
}
