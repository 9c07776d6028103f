/*
 * Returns one page of users for a listing. The handler turns the one-based page number into a skip
 * offset, fetches that page and the total user count, then swaps each user's role ids for role
 * names looked up in the full role list.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Queries.ListUsers;

/// <summary>
/// Query to list users with pagination.
/// </summary>
public sealed record ListUsersQuery(
    int Page = 1,
    int PageSize = 20) : IQuery<PagedResult<UserListDto>>;

/// <summary>
/// Handler for ListUsersQuery.
/// </summary>
public class ListUsersQueryHandler : IRequestHandler<ListUsersQuery, PagedResult<UserListDto>>
{
    private readonly IUserRepository _userRepository;
    private readonly IRoleRepository _roleRepository;

    public ListUsersQueryHandler(IUserRepository userRepository, IRoleRepository roleRepository)
    {
        _userRepository = userRepository;
        _roleRepository = roleRepository;
    }

    public async Task<PagedResult<UserListDto>> Handle(ListUsersQuery request, CancellationToken cancellationToken)
    {
        // Page is one-based: page 3 with PageSize 20 gives skip (3-1)*20 = 40, so users 41 to 60
        // are requested.
        var skip = (request.Page - 1) * request.PageSize;
        
        var users = await _userRepository.ListAsync(skip, request.PageSize, cancellationToken);
        // The count covers all users, not just this page, so clients can work out how many pages
        // exist.
        var totalCount = await _userRepository.CountAsync(cancellationToken);
        var allRoles = await _roleRepository.ListAsync(cancellationToken);
        // All roles are loaded once and keyed by id, so names come from dictionary lookups instead
        // of a query per user. Role ids must be unique here, since ToDictionary throws on a
        // repeated key.
        var roleDict = allRoles.ToDictionary(r => r.Id.Value, r => r.Name.Value);

        // A role id with no matching role maps to an empty string that is then filtered out, so
        // Roles can be shorter than RoleIds, which keeps every id.
        var dtos = users
            .Select(u => new UserListDto
            {
                Id = u.Id.Value,
                Email = u.Email.Value,
                Username = u.Username.Value,
                FirstName = u.FirstName,
                LastName = u.LastName,
                IsActive = u.IsActive,
                CreatedAt = u.CreatedAt,
                Roles = u.RoleIds.Select(rid => roleDict.TryGetValue(rid.Value, out var name) ? name : "").Where(n => !string.IsNullOrEmpty(n)).ToList(),
                RoleIds = u.RoleIds.Select(rid => rid.Value).ToList(),
                Department = u.Department,
                Groups = u.Groups.ToList()
            })
            .ToList();

        return new PagedResult<UserListDto>
        {
            Items = dtos,
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }
}
