/*
 * IAppInstanceRepository over the instance state snapshots (IInstanceStateRepository: catalog
 * entries joined with the container inventory and health) and the stored SSO clients
 * (SsoSecretStore). Deployed means desired state Deployed and not an orphan; the client list marks
 * each stored client as deployed when a deployed instance carries it.
 */
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.Domain;

/// <summary>Read access to app instances and their SSO clients.</summary>
public sealed class AppInstanceRepository : IAppInstanceRepository
{
    private readonly IInstanceStateRepository _states;
    private readonly SsoSecretStore _ssoStore;

    public AppInstanceRepository(IInstanceStateRepository states, SsoSecretStore ssoStore)
    {
        _states = states;
        _ssoStore = ssoStore;
    }

    /// <summary>
    /// Only entries that pass IsDeployed are returned, so an entry whose desired state is Deployed
    /// but which is flagged as an orphan is left out.
    /// </summary>
    public async Task<IReadOnlyList<AppInstance>> ListDeployedAsync(CancellationToken ct = default) =>
        (await _states.ListAsync(ct)).Where(IsDeployed).Select(ToInstance).ToList();

    /// <summary>
    /// The admin view applies no filter: orphans and instances that are not meant to be deployed
    /// are included.
    /// </summary>
    public async Task<IReadOnlyList<AppInstance>> ListAllForAdminAsync(CancellationToken ct = default) =>
        (await _states.ListAsync(ct)).Select(ToInstance).ToList();

    /// <summary>
    /// An instance needs both IsDeployed and an attached SSO client, so a deployed instance without
    /// a client is dropped.
    /// </summary>
    public async Task<IReadOnlyList<AppInstance>> ListDeployedWithSsoAsync(CancellationToken ct = default) =>
        (await _states.ListAsync(ct)).Where(s => IsDeployed(s) && s.SsoClient is not null).Select(ToInstance).ToList();

    public async Task<AppInstance?> GetAsync(string instanceId, CancellationToken ct = default)
    {
        // A blank id returns null at once, with no call to the state repository.
        if (string.IsNullOrWhiteSpace(instanceId)) return null;
        var state = await _states.GetAsync(instanceId, ct);
        return state is null ? null : ToInstance(state);
    }

    public async Task<AppInstance?> GetByClientIdAsync(string clientId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(clientId)) return null;
        // The code scans the full state list and takes the first exact, case-sensitive client id
        // match. If two states carry the same id, the earlier one in list order wins. A state
        // without an SSO client gives a null ClientId, which never equals the non-blank argument.
        var state = (await _states.ListAsync(ct))
            .FirstOrDefault(s => string.Equals(s.SsoClient?.ClientId, clientId, StringComparison.Ordinal));
        return state is null ? null : ToInstance(state);
    }

    public async Task<IReadOnlyList<ClientStatusEntry>> ListAllClientsWithStatusAsync(CancellationToken ct = default)
    {
        var states = await _states.ListAsync(ct);
        // Instance ids are keyed case-insensitively. Two states whose ids differ only in letter
        // case count as one key, and ToDictionary throws on such a pair.
        var byInstance = states.ToDictionary(s => s.InstanceId, StringComparer.OrdinalIgnoreCase);
        var result = new List<ClientStatusEntry>();
        // The loop walks the stored clients, not the states. A client whose instance has no state
        // still appears, with empty Subdomain and FullDomain, IsSelfAuth false and IsDeployed
        // false. Its DisplayName falls back to the client id, as it also does when the state's
        // DisplayName is empty.
        foreach (var client in await _ssoStore.ListAsync(ct))
        {
            // On a miss, TryGetValue leaves state null, and each property below handles that null.
            byInstance.TryGetValue(client.InstanceId, out var state);
            result.Add(new ClientStatusEntry
            {
                ClientId = client.ClientId,
                DisplayName = state?.DisplayName is { Length: > 0 } name ? name : client.ClientId,
                AppId = client.AppId,
                InstanceId = client.InstanceId,
                Subdomain = state?.Subdomain ?? "",
                FullDomain = state?.FullDomain ?? "",
                HasSecret = !string.IsNullOrEmpty(client.ClientSecret),
                IsSelfAuth = state?.IsSelfAuth ?? false,
                IsDeployed = state is not null && IsDeployed(state),
            });
        }
        return result;
    }

    /// <summary>
    /// Both conditions must hold: desired state Deployed and not an orphan.
    /// </summary>
    private static bool IsDeployed(InstanceState s) => s.Desired == InstanceDesiredState.Deployed && !s.IsOrphan;

    /// <summary>
    /// Properties are copied one to one, except that DisplayStatus becomes ContainerState and
    /// IsOrphan becomes IsOrphaned.
    /// </summary>
    private static AppInstance ToInstance(InstanceState s) => new()
    {
        InstanceId = s.InstanceId,
        AppId = s.AppId,
        DisplayName = s.DisplayName,
        Subdomain = s.Subdomain,
        BaseDomain = s.BaseDomain,
        Version = s.Version,
        ContainerState = s.DisplayStatus,
        IsRunning = s.IsRunning,
        Image = s.Image,
        ContainerId = s.ContainerId,
        HostPort = s.HostPort,
        CreatedAt = s.CreatedAt,
        IsOrphaned = s.IsOrphan,
        SsoClient = s.SsoClient,
        IsSelfAuth = s.IsSelfAuth,
    };
}
