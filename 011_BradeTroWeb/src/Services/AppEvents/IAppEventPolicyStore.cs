/*
 * Declares the per-app relay policy store: one mode per app id, with a default for apps that have
 * none stored.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Per-app relay policies.
/// </summary>
public interface IAppEventPolicyStore
{
    /// <summary>The stored policy, or the default for an app without one.</summary>
    Task<AppEventPolicy> GetAsync(string appId, CancellationToken ct = default);

    Task SetAsync(string appId, AppEventPolicyMode mode, CancellationToken ct = default);

    /// <summary>Stored policies only.</summary>
    Task<IReadOnlyList<AppEventPolicy>> ListAsync(CancellationToken ct = default);
}
