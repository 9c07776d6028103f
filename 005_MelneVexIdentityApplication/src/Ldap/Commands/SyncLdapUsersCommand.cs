/*
 * Runs a sync of directory users by handing the request to the directory service and returning its
 * LdapSyncResult unchanged. The command carries no data, so every setting comes from the service.
 */
using MediatR;
using MelneVex.Identity.Application.Common.Interfaces;

namespace MelneVex.Identity.Application.Ldap.Commands;

public sealed record SyncLdapUsersCommand : IRequest<LdapSyncResult>;

public class SyncLdapUsersCommandHandler : IRequestHandler<SyncLdapUsersCommand, LdapSyncResult>
{
    private readonly ILdapService _ldapService;

    public SyncLdapUsersCommandHandler(ILdapService ldapService)
    {
        _ldapService = ldapService;
    }

    public async Task<LdapSyncResult> Handle(SyncLdapUsersCommand request, CancellationToken cancellationToken)
    {
        return await _ldapService.SyncUsersAsync(cancellationToken);
    }
}
