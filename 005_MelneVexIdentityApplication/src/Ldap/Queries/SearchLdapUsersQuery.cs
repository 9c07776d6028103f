/*
 * Passes a user search straight to the directory service and returns its entries unchanged. The
 * optional filter is null when not given and is passed on as it is, so the service decides how a
 * null filter is handled.
 */
using MediatR;
using MelneVex.Identity.Application.Common.Interfaces;

namespace MelneVex.Identity.Application.Ldap.Queries;

public sealed record SearchLdapUsersQuery(string? Filter = null) : IRequest<IReadOnlyList<LdapUserEntry>>;

public class SearchLdapUsersQueryHandler : IRequestHandler<SearchLdapUsersQuery, IReadOnlyList<LdapUserEntry>>
{
    private readonly ILdapService _ldapService;

    public SearchLdapUsersQueryHandler(ILdapService ldapService)
    {
        _ldapService = ldapService;
    }

    public async Task<IReadOnlyList<LdapUserEntry>> Handle(SearchLdapUsersQuery request, CancellationToken cancellationToken)
    {
        return await _ldapService.SearchUsersAsync(request.Filter, cancellationToken);
    }
}
