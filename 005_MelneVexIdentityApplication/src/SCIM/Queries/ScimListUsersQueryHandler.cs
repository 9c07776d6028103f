/*
 * Lists users in SCIM pages. Unfiltered requests page in the repository and count all users.
 * Filtered requests load every user, filter in memory, and take both the total and the page from
 * the filtered set. Users are mapped by the create-user handler's mapper.
 */
using MelneVex.Identity.Application.SCIM.Commands;
using MelneVex.Identity.Application.SCIM.DTOs;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.SCIM.Queries;

/// <summary>
/// Lista usuários Identity aplicando paginação SCIM (startIndex 1-based, count até 200).
/// </summary>
public class ScimListUsersQueryHandler(IUserRepository userRepository) : IRequestHandler<ScimListUsersQuery, ScimListResponse<ScimUser>>
{
    public async Task<ScimListResponse<ScimUser>> Handle(ScimListUsersQuery request, CancellationToken cancellationToken)
    {
        // StartIndex is 1-based, so 5 gives skip 4, and 1, 0 or any negative value start at the
        // first user.
        var skip = request.StartIndex <= 1 ? 0 : request.StartIndex - 1;
        // A Count of 500 is capped to 200, and this capped value is also reported as ItemsPerPage.
        var take = Math.Min(request.Count, 200);

        var users = await userRepository.ListAsync(skip, take, cancellationToken);
        var total = await userRepository.CountAsync(cancellationToken);

        var resources = users.AsEnumerable();

        // Parser básico de filtro SCIM para campos usados normalmente no UI do IdP.
        if (!string.IsNullOrWhiteSpace(request.Filter))
        {
            var allUsers = await userRepository.ListAsync(0, int.MaxValue, cancellationToken);
            var filtered = ApplyFilter(allUsers, request.Filter).ToList();
            total = filtered.Count;
            resources = filtered.Skip(skip).Take(take);
        }

        var list = resources.Select(ScimCreateUserCommandHandler.MapToScimUser).ToList();

        return new ScimListResponse<ScimUser>
        {
            TotalResults = total,
            ItemsPerPage = take,
            StartIndex = request.StartIndex,
            Resources = list
        };
    }

    private static IEnumerable<User> ApplyFilter(IEnumerable<User> users, string filter)
    {
        // Formato: `campo operador "valor"` — apenas o operador eq é aplicado.
        var parts = filter.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) return users;

        var field = parts[0].ToLowerInvariant();
        var op = parts[1].ToLowerInvariant();
        var value = parts[2].Trim('"');

        // Unknown fields, operators other than eq, and an active value that is not true or false
        // all fall to the default arm and return every user.
        return field switch
        {
            "username" when op == "eq" => users.Where(u => u.Username.Value.Equals(value, StringComparison.OrdinalIgnoreCase)),
            "emails.value" or "emails" when op == "eq" => users.Where(u => u.Email.Value.Equals(value, StringComparison.OrdinalIgnoreCase)),
            "active" when op == "eq" && bool.TryParse(value, out var active) => users.Where(u => u.IsActive == active),
            "displayname" when op == "eq" => users.Where(u => $"{u.FirstName} {u.LastName}".Trim().Equals(value, StringComparison.OrdinalIgnoreCase)),
            _ => users
        };
    }
}
