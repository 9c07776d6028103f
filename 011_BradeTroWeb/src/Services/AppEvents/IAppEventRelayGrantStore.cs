/*
 * Declares the store of relay grants: which events of a source app are forwarded to which target
 * instance, with revoke and re-activate.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Cross-app relay grants.
/// </summary>
public interface IAppEventRelayGrantStore
{
    /// <summary>Active grants whose source app and event-type filter match the event.</summary>
    Task<IReadOnlyList<AppEventRelayGrant>> FindMatchesAsync(string? sourceAppId, string? eventType, CancellationToken ct = default);

    Task<IReadOnlyList<AppEventRelayGrant>> ListAsync(bool includeRevoked, CancellationToken ct = default);

    Task CreateAsync(string sourceAppId, string eventTypeFilter, string targetInstanceId, string? createdBy, CancellationToken ct = default);

    Task RevokeAsync(long id, CancellationToken ct = default);

    Task ActivateAsync(long id, CancellationToken ct = default);
}
