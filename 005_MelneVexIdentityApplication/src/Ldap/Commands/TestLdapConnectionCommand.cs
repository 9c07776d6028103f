/*
 * Checks the directory connection by handing the request to the directory service and returning
 * its LdapConnectionTestResult unchanged. The command has no fields, so the service alone decides
 * which server is tried.
 */
using MediatR;
using MelneVex.Identity.Application.Common.Interfaces;

namespace MelneVex.Identity.Application.Ldap.Commands;

public sealed record TestLdapConnectionCommand : IRequest<LdapConnectionTestResult>;

public class TestLdapConnectionCommandHandler : IRequestHandler<TestLdapConnectionCommand, LdapConnectionTestResult>
{
    private readonly ILdapService _ldapService;

    public TestLdapConnectionCommandHandler(ILdapService ldapService)
    {
        _ldapService = ldapService;
    }

    public async Task<LdapConnectionTestResult> Handle(TestLdapConnectionCommand request, CancellationToken cancellationToken)
    {
        return await _ldapService.TestConnectionAsync(cancellationToken);
    }
}
