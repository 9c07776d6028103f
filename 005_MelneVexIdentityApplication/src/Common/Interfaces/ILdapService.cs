/*
 * Directory access: authenticate a username and password, test the connection, search with an
 * optional filter and sync users, each returning its own result type. IsLdapEnabled is
 * synchronous.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface ILdapService
{
    Task<LdapAuthenticationResult> AuthenticateAsync(string username, string password, CancellationToken ct = default);
    Task<LdapConnectionTestResult> TestConnectionAsync(CancellationToken ct = default);
    Task<IReadOnlyList<LdapUserEntry>> SearchUsersAsync(string? searchFilter = null, CancellationToken ct = default);
    Task<LdapSyncResult> SyncUsersAsync(CancellationToken ct = default);
    bool IsLdapEnabled();
}
