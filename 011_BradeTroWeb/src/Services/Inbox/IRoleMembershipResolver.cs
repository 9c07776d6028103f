/*
 * Declares the lookup that turns an app role into the ids of the users who hold it, used when an
 * app event addresses its recipients by role.
 */
namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Resolves the holders of an app role.
/// </summary>
public interface IRoleMembershipResolver
{
    Task<IReadOnlyCollection<string>> GetHoldersAsync(
        string roleName, string appId, string? instanceId, CancellationToken ct = default);
}
