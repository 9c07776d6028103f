/*
 * Pairs catalog entries with the full container inventory by instance id, ignoring case, and loads
 * each instance's SSO client. It passes these to Build, which derives desired state, identity,
 * orphan status and health; health comes from ResolveHealth, which reads the health store.
 * GetAsync resolves a single id. ListAsync returns every catalog instance and then adds a state
 * for each container whose instance id matches no catalog entry. SSO lookup failures are logged
 * and become a null client, so they never fail a read.
 */
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Builds <see cref="InstanceState"/> by combining every projection of an instance's
/// state that already exists in the catalog/installed-apps world:
/// <list type="bullet">
///   <item>Catalog entry  → desired state, declared domain.</item>
///   <item>Installed-app container record → live identity (ContainerId/HostPort/Image).</item>
///   <item>SSO secret store → SSO client.</item>
///   <item>Instance health store → health.</item>
/// </list>
/// <para>
/// No new persisted state is introduced by this repository; InstanceState is a
/// read model, not a second source of truth.
/// </para>
/// <para>
/// Health state is inferred from the running-container flag + the
/// <see cref="IInstanceHealthStore"/> snapshot.
/// </para>
/// </summary>
public sealed class InstanceStateRepository : IInstanceStateRepository
{
    private readonly AppCatalogService _catalog;
    private readonly IInstalledAppsService _installedApps;
    private readonly SsoSecretStore _ssoStore;
    private readonly IInstanceHealthStore _healthStore;
    private readonly ILogger<InstanceStateRepository> _logger;

    public InstanceStateRepository(
        AppCatalogService catalog,
        IInstalledAppsService installedApps,
        SsoSecretStore ssoStore,
        IInstanceHealthStore healthStore,
        ILogger<InstanceStateRepository> logger)
    {
        _catalog = catalog;
        _installedApps = installedApps;
        _ssoStore = ssoStore;
        _healthStore = healthStore;
        _logger = logger;
    }

    /// <summary>
    /// Returns null for a blank id, or when neither the catalog nor the inventory knows the
    /// instance. If only a container matches, the result is an orphan state.
    /// </summary>
    public async Task<InstanceState?> GetAsync(string instanceId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            return null;

        // Catalog entry is keyed by instanceId.
        var entry = await _catalog.GetAsync(instanceId);

        // Enumerate all containers and match by instance id. Use ListAllIncludingOrphansAsync
        // to also catch orphan buckets.
        var allContainers = await _installedApps.ListAllIncludingOrphansAsync(ct);
        // Only the first matching record is used. When an instance has several containers, the one
        // that supplies identity depends on inventory order.
        var container = allContainers.FirstOrDefault(c =>
            string.Equals(c.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));

        // A catalog entry with no container still produces a state, with empty identity fields and
        // Down health.
        if (entry == null && container == null)
            return null;

        var ssoClient = await LoadSsoClientAsync(instanceId, ct);
        return Build(instanceId, entry, container, ssoClient);
    }

    public async Task<IReadOnlyList<InstanceState>> ListAsync(CancellationToken ct = default)
    {
        // Two independent data sources — combined by instance id. The container
        // list is queried once per call; SSO clients are loaded per-instance.
        var entries = await _catalog.ListAsync();
        var allContainers = await _installedApps.ListAllIncludingOrphansAsync(ct);

        // The extra capacity is only a hint; orphans beyond it just grow the list.
        var result = new List<InstanceState>(entries.Count + 4);
        foreach (var entry in entries)
        {
            // This is a linear scan of the inventory for each entry, so the cost grows with
            // entries times containers.
            var container = allContainers.FirstOrDefault(c =>
                string.Equals(c.InstanceId, entry.InstanceId, StringComparison.OrdinalIgnoreCase));
            var ssoClient = await LoadSsoClientAsync(entry.InstanceId, ct);
            result.Add(Build(entry.InstanceId, entry, container, ssoClient));
        }

        // Orphan buckets: containers carrying an instance id that doesn't
        // match any catalog entry.
        var entryIds = new HashSet<string>(entries.Select(e => e.InstanceId), StringComparer.OrdinalIgnoreCase);
        // Orphan states get a null SSO client, and no store lookup is made for them.
        foreach (var container in allContainers)
        {
            if (string.IsNullOrWhiteSpace(container.InstanceId)) continue;
            if (entryIds.Contains(container.InstanceId)) continue;
            // Containers carrying the (missing labels) placeholder are skipped.
            if (string.Equals(container.InstanceId, "(missing labels)", StringComparison.OrdinalIgnoreCase)) continue;
            result.Add(Build(container.InstanceId, null, container, null));
        }

        return result;
    }

    /// <summary>
    /// Pure projection. Reads no external state — all inputs are passed in so the
    /// caller can fetch them on whatever schedule they choose.
    /// </summary>
    private InstanceState Build(
        string instanceId,
        AppCatalogEntry? entry,
        InstalledAppRecord? container,
        SsoClientInfo? ssoClient)
    {
        // A value is trimmed and lower-cased before matching, so " Deployed " becomes Deployed. An
        // unrecognised value, including "failed" or an empty string, also maps to Deployed. Only a
        // missing entry or a null State gives Unknown.
        var desired = entry?.State?.Trim().ToLowerInvariant() switch
        {
            "deployed" => InstanceDesiredState.Deployed,
            "uninstalling" => InstanceDesiredState.Uninstalling,
            "deploying" => InstanceDesiredState.Deploying,
            "removed" => InstanceDesiredState.Removed,
            null => InstanceDesiredState.Unknown,
            _ => InstanceDesiredState.Deployed,
        };

        // Any state other than "running", or no container at all, counts as not running.
        var running = string.Equals(container?.State, "running", StringComparison.OrdinalIgnoreCase);
        // When GetAsync is called with the placeholder id itself, the matching container is not
        // flagged as an orphan.
        var isOrphan = entry == null
            && container != null
            && !string.Equals(container.InstanceId, "(missing labels)", StringComparison.OrdinalIgnoreCase);

        // Identity sources: container record (live runtime) first, then
        // catalog entry (declared). If no container exists, fall back to the catalog Domain
        // split at its first dot.
        string subdomain, baseDomain;
        // Once a container record exists, its values win even when they are null or empty, and the
        // catalog Domain is not consulted.
        if (container != null)
        {
            subdomain = container.Subdomain ?? "";
            baseDomain = container.BaseDomain ?? "";
        }
        else if (!string.IsNullOrWhiteSpace(entry?.Domain) && entry.Domain.Contains('.'))
        {
            // Splitting at the first dot only: "blog.home.lan" gives subdomain "blog" and base
            // domain "home.lan". A domain without a dot falls through to empty values.
            var parts = entry.Domain.Split('.', 2);
            subdomain = parts[0];
            baseDomain = parts[1];
        }
        else
        {
            subdomain = "";
            baseDomain = "";
        }

        // AppId and DisplayName prefer the container and then the catalog, and DisplayName finally
        // falls back to the instance id. Version, Image, HostPort, ContainerId and CreatedAt come
        // only from the container, so a catalog-only instance shows empty, zero or default values.
        // IsSelfAuth is always false here.
        return new InstanceState
        {
            InstanceId = instanceId,
            AppId = container?.AppId ?? entry?.AppId ?? "",
            DisplayName = container?.Name ?? entry?.AppId ?? instanceId,
            Subdomain = subdomain,
            BaseDomain = baseDomain,
            Version = container?.Version ?? "",
            Image = container?.Image ?? "",
            HostPort = container?.HostPort ?? 0,
            ContainerId = container?.ContainerId ?? "",
            CreatedAt = container?.CreatedAt ?? default,
            Desired = desired,
            ContainerRunning = running,
            Health = ResolveHealth(instanceId, running),
            IsOrphan = isOrphan,
            SsoClient = ssoClient,
            IsSelfAuth = false,
        };
    }

    /// <summary>
    /// Resolve the user-facing health state. <paramref name="containerRunning"/>
    /// is the minimum truth; the snapshot in <see cref="IInstanceHealthStore"/> refines
    /// it when the container is running.
    /// </summary>
    private InstanceHealthState ResolveHealth(string instanceId, bool containerRunning)
    {
        // The snapshot is read only for a running container, so a leftover snapshot for a stopped
        // container never masks Down.
        if (containerRunning && _healthStore.TryGet(instanceId, out var snapshot))
        {
            return snapshot.State;
        }

        if (!containerRunning)
            return InstanceHealthState.Down;

        // Healthy until proven otherwise.
        return InstanceHealthState.Healthy;
    }

    private async Task<SsoClientInfo?> LoadSsoClientAsync(string instanceId, CancellationToken ct)
    {
        // Every exception from the store is logged and turned into a null client, including a
        // cancellation raised through ct. One failing lookup therefore never aborts GetAsync or
        // ListAsync.
        try
        {
            var stored = await _ssoStore.LoadAsync(instanceId, ct);
            return stored == null
                ? null
                : new SsoClientInfo(stored.ClientId, stored.ClientId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[InstanceStateRepository] failed to load SSO client for {InstanceId}", instanceId);
            return null;
        }
    }
}
