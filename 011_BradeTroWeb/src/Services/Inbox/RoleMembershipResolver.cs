/*
 * Finds the active users who hold a role of the given name inside the SSO client that owns the
 * event's app instance. GetHoldersAsync maps instanceId to a client id through the secret catalog,
 * selects matching roles from the full role list, then scans the full user list for active users
 * assigned any of them. Every early exit and every exception returns an empty collection after a
 * warning, so one bad role never aborts the caller's loop over the remaining roles.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Resolves role-targeted recipients for the inbox.
///
/// An event carries a role NAME and the app instance it came from.
/// - With an instance: load that instance's SSO client from the secret
///   catalog, then find roles with that name UNDER that client — only
///   Roles carries a ClientId. Roles are per-client: a role named 'Manager'
///   in one app is not 'Manager' in another.
/// - Without an instance: resolves to nobody, loudly (log).
///
/// Active users are considered recipients if any of their assigned roles
/// matches one of the resolved roles.
/// </summary>
public sealed class RoleMembershipResolver(
    IRoleRepository roleRepository,
    IUserRepository userRepository,
    IAppSecretCatalog secretCatalog,
    ILogger<RoleMembershipResolver> logger)
    : IRoleMembershipResolver
{
    public async Task<IReadOnlyCollection<string>> GetHoldersAsync(
        string roleName, string appId, string? instanceId, CancellationToken ct = default)
    {
        // A blank role name returns empty without logging or touching any repository.
        if (string.IsNullOrWhiteSpace(roleName)) return [];
        try
        {
            // CLIENT-SCOPED: a role only counts if it belongs to the same app
            // instance (SSO client) as the event. Roles are per-client, so
            // a 'Manager' of one app is not a 'Manager' of another.
            string? clientId = null;
            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                var secret = await secretCatalog.LoadAsync(instanceId, ct);
                // A missing catalog entry and an entry without SsoClientId end the same way,
                // because secret?. turns both into a null clientId.
                clientId = secret?.SsoClientId;
                if (clientId is null)
                {
                    logger.LogWarning(
                        "[Inbox] role {Role}: instance {InstanceId} has no SSO client in the secret catalog — role recipients not resolved",
                        roleName, instanceId);
                    return [];
                }
            }
            else
            {
                // A role is meaningless without an instance/client to scope it
                // to — resolve to nobody rather than guessing.
                logger.LogWarning(
                    "[Inbox] role {Role}: event has no instanceId — client-scoped roles cannot be matched, recipients not resolved",
                    roleName);
                return [];
            }

            // Both name and ClientId compare case-insensitively, so 'manager' on client 'app1'
            // matches a role stored as 'Manager' on 'APP1'. Several roles can match, and all their
            // ids are kept.
            var roles = await roleRepository.ListAsync(ct);
            // Matched in memory on the role name and client.
            var matched = roles.Where(r =>
                    string.Equals(r.Name.Value, roleName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.ClientId, clientId, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Id.Value)
                .ToList();

            if (matched.Count == 0)
            {
                logger.LogWarning(
                    "[Inbox] role {Role}: no role named '{Role}' on client {ClientId} — "
                        + "assign it on the instance (Instance → Members), recipients not resolved",
                    roleName, roleName, clientId);
                return [];
            }

            // Load all users and filter in memory to the active holders of a
            // matched role.
            var users = await userRepository.ListAsync(0, int.MaxValue, ct);
            // Example: with matched ids {R1}, an active user holding R1 is kept, while an inactive
            // holder of R1 and an active user holding only R2 are not. Ids come back as strings.
            var list = users
                .Where(u => u.IsActive && u.RoleIds.Any(id => matched.Contains(id.Value)))
                .Select(u => u.Id.Value.ToString())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            logger.LogInformation(
                "[Inbox] role {Role} on instance {InstanceId} resolved to {Count} holders (clientId={ClientId})",
                roleName, instanceId, list.Count, clientId);
            return list;
        }
        catch (Exception ex)
        {
            // Non-fatal: log the dropped recipients and resolve to nobody.
            logger.LogWarning(ex,
                "[Inbox] role {Role} resolution FAILED for app {AppId} instance {InstanceId} — "
                    + "role recipients dropped; check the error above",
                roleName, appId, instanceId);
            // appId appears only in this failure log. The catch also covers cancellation, which
            // therefore ends in an empty result too.
            return [];
        }
    }
}
