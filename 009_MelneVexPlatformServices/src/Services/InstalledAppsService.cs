/*
 * Builds the list of installed apps from the container engine rather than from the database.
 * ListAsync asks the engine only for containers carrying the managed-by label.
 * ListAllIncludingOrphansAsync asks for every container and adds unlabeled ones whose name starts
 * with the platform prefix as orphan records. Both drop infrastructure containers through
 * InfraContainerLabel.IsInfra, turn labeled containers into records with BuildLabeledRecord, sort
 * by name ignoring case, and return an empty list if the engine call throws. BuildLabeledRecord
 * fills missing labels with fallbacks: container name or id, the current LAN domain, and a version
 * parsed from the image tag.
 */
using System.Text.Json;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Single Docker-backed source of truth for installed-state. One Docker
/// container = one installed-app instance; truth lives on the daemon, not in
/// postgres. The <c>melnevex.managed-by=melnevex-controlcenter</c> label was
/// stamped on every container the ControlCenter starts at install time.
/// </summary>
public sealed record InstalledAppRecord(
    string InstanceId,
    string AppId,
    string Name,
    string Subdomain,
    string BaseDomain,
    string Version,
    string State,
    int HostPort,
    int InternalPort,
    string Image,
    DateTimeOffset CreatedAt,
    string ContainerId,
    bool IsOrphaned = false,
    /// <summary>
    /// Infra needs requested by the app at start time, persisted on the container
    /// as the <c>melnevex.infra</c> label (a JSON object like
    /// <c>{"postgres":true,"redis":false}</c>). Null if the label is missing —
    /// callers should fall back to their default (postgres-only) behaviour.
    /// </summary>
    IReadOnlyList<string>? InfraNeeds = null);

/// <summary>Label key identifying infra containers (<c>melnevex.infra-service</c>,
/// e.g. <c>postgres</c>/<c>redis</c>). Infra containers are platform-owned
/// dependencies than join the GROUP_CODE network, and must NEVER be counted
/// as an installable app or shown in the Control Center's "Installed" list.
/// </summary>
public static class InfraContainerLabel
{
    /// <summary>
    /// The presence of this key alone marks a container as infra; IsInfra never reads its value.
    /// </summary>
    public const string InfraServiceKey = "melnevex.infra-service";

    /// <summary>
    /// Legacy single shared infra label — <c>melnevex.infra=true</c>, then
    /// overloaded to <c>melnevex.infra={json infra needs}</c>. Kept only so
    /// <see cref="IsInfra"/> can still recognise legacy ControlCenter-created
    /// infra containers during migration cleanup.
    /// </summary>
    public const string InfraLegacyKey = "melnevex.infra";

    /// <summary>
    /// Example: a container labelled melnevex.infra-service=redis is infra, and so is one labelled
    /// melnevex.infra=true. One labelled melnevex.infra={"postgres":true} is not infra, because its
    /// trimmed value starts with a brace; ParseInfraNeeds reads that JSON instead.
    /// </summary>
    public static bool IsInfra(IReadOnlyDictionary<string, string> labels)
    {
        if (labels.TryGetValue(InfraServiceKey, out _))
        {
            return true;
        }

        // Legacy: `melnevex.infra=true` was a true flag; it was later overloaded
        // to `melnevex.infra={json infra needs}`, which now identifies an
        // APP-scoped (scoped melnevex-provisioner) per-app Postgres container
        // rather than shared infra.
        return labels.TryGetValue(InfraLegacyKey, out var legacy)
               && !string.IsNullOrWhiteSpace(legacy)
               && !legacy.TrimStart().StartsWith('{');
    }
}

public sealed class InstalledAppsService : IInstalledAppsService
{
    /// <summary>
    /// ListAsync returns only containers whose label has exactly this value.
    /// ListAllIncludingOrphansAsync treats any value of the key as labeled.
    /// </summary>
    public const string ManagedByLabelKey = "melnevex.managed-by";
    public const string ManagedByLabelValue = "melnevex-controlcenter";

    // Public so callers (e.g. UnifiedAppDeployService.ApplyConfigOverrideAsync)
    // can stamp/preserve the INSTANCE id rather than hardcoding the literal.
    public const string LabelInstanceId = "melnevex.instance-id";
    private const string LabelAppId = "melnevex.app-id";
    private const string LabelSubdomain = "melnevex.subdomain";
    private const string LabelBaseDomain = "melnevex.base-domain";
    public const string LabelVersion = "melnevex.version";
    private const string LabelDisplayName = "melnevex.display-name";
    private const string LabelHostPort = "melnevex.host-port";
    private const string LabelInternalPort = "melnevex.internal-port";

    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<InstalledAppsService> _logger;
    private readonly ILanDomainProvider _lanDomainProvider;

    public InstalledAppsService(
        IDockerRuntimeService docker,
        ILogger<InstalledAppsService> logger,
        ILanDomainProvider lanDomainProvider)
    {
        _docker = docker;
        _logger = logger;
        _lanDomainProvider = lanDomainProvider;
    }

    public async Task<IReadOnlyList<InstalledAppRecord>> ListAsync(CancellationToken ct = default)
    {
        try
        {
            // The engine applies the label filter in its query, so unmanaged containers never
            // reach the loop below.
            var filter = new Dictionary<string, string> { [ManagedByLabelKey] = ManagedByLabelValue };
            // includeStopped: true so the user sees stopped apps too; Refresh in the UI re-queries.
            var raw = await _docker.ListContainersAsync(filter, null, includeStopped: true, ct);

            var records = new List<InstalledAppRecord>(raw.Count);
            foreach (var c in raw)
            {
                // Null labels are treated as an empty set, so the label lookups in IsInfra and
                // BuildLabeledRecord never see null.
                var labels = c.Labels ?? new Dictionary<string, string>();

                // Infra containers (postgres/redis/…) are platform-owned dependencies, NOT
                // installed apps. They carry the melnevex-controlcenter managed-by label, so
                // they're still found above — only skip them here so they never appear in
                // the installed list or get counted as an app.
                if (InfraContainerLabel.IsInfra(labels))
                    continue;

                records.Add(BuildLabeledRecord(c, labels));
            }
            // Sorting is case-insensitive on the display name, which may be a fallback value such
            // as the container name.
            return records.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            // Any failure, cancellation through ct included, is logged as a warning and turned
            // into an empty list, so callers cannot tell an engine error from having no apps
            // installed.
            _logger.LogWarning(ex, "InstalledAppsService: Docker list failed; returning empty. {ExType}: {ExMessage}",
                ex.GetType().Name, ex.Message);
            return Array.Empty<InstalledAppRecord>();
        }
    }

    /// <summary>
    /// Returns ALL containers, including pre-2026-06-12 orphans that lack the
    /// managed-by label. Used by the Storage & Data view and cleanup flows —
    /// callers that just want "installed apps" should use ListAsync().
    /// </summary>
    public async Task<IReadOnlyList<InstalledAppRecord>> ListAllIncludingOrphansAsync(CancellationToken ct = default)
    {
        try
        {
            var raw = await _docker.ListContainersAsync(labelFilter: null, nameFilter: null, includeStopped: true, ct);

            var records = new List<InstalledAppRecord>(raw.Count);
            foreach (var c in raw)
            {
                var labels = c.Labels ?? new Dictionary<string, string>();

                // Excluded here too: infra is shown on the Storage & Data page (and removed
                // by postgres cascade), not listed as a user-installed app.
                if (InfraContainerLabel.IsInfra(labels))
                    continue;

                // Only the presence of the key is checked here, so a container whose managed-by
                // label has some other value is still built as a labeled record.
                bool isLabeled = labels.ContainsKey(ManagedByLabelKey);
                if (isLabeled)
                {
                    records.Add(BuildLabeledRecord(c, labels));
                    continue;
                }

                // Orphan path: no managed-by label. Skip infra and admin mgmt UI
                // containers that aren't customer-facing apps either way.
                var rawName = c.Name.TrimStart('/');
                // Example: the engine name "/melnevex-notes" is trimmed to "melnevex-notes", passes
                // the case-insensitive prefix check and gives app id "notes". A name such as
                // "/webcache" is skipped and never listed.
                if (!rawName.StartsWith("melnevex-", StringComparison.OrdinalIgnoreCase)) continue;
                // Cutting by the prefix length works for any casing, because the check above
                // matched that same number of characters.
                var appId = rawName.Substring("melnevex-".Length);

                records.Add(new InstalledAppRecord(
                    // Synthetic InstanceId signals the removal path to fall back to
                    // FindAppContainersAsync(appId) instead of the indexed lookup.
                    // Using the container's real id here would never match the
                    // instance-id filter and the row could not be removed.
                    InstanceId: "(missing labels)",
                    AppId: appId,
                    Name: appId,
                    Subdomain: "",
                    BaseDomain: "",
                    Version: "",
                    State: MapState(c.State),
                    HostPort: 0,
                    InternalPort: 0,
                    Image: c.Image,
                    CreatedAt: c.CreatedAt,
                    ContainerId: c.Id,
                    IsOrphaned: true));
            }
            // Orphan and labeled records are mixed in one list, sorted by name the same way as in
            // ListAsync.
            return records.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "InstalledAppsService: ListAllIncludingOrphans Docker list failed; returning empty. {ExType}: {ExMessage}",
                ex.GetType().Name, ex.Message);
            return Array.Empty<InstalledAppRecord>();
        }
    }

    /// <summary>
    /// Extracts the version tag from a docker image reference (e.g.
    /// "ghcr.io/foo/bar:1.2.0" → "1.2.0"). Returns null for digest-pinned
    /// refs (<c>name@sha256:…</c>) and for tags that look like
    /// floating/infra refs (<c>latest</c>, anything containing <c>/</c> or
    /// multiple colons). Used as the fallback when
    /// <c>melnevex.version</c> is missing — pre-G.1 deploys.
    /// </summary>
    public static string? VersionFromImageRef(string? image)
    {
        // Null, empty or whitespace input has no tag to read.
        if (string.IsNullOrWhiteSpace(image)) return null;

        // Digest-pinned refs go after the tag separator and look like
        // `name:tag@sha256:abc`. The image ref itself doesn't carry a real
        // version we can claim — it's a content hash. Bail.
        if (image.Contains('@'))
            return null;

        // The last ":" is the tag separator. Anything before that may contain
        // a registry port (e.g. localhost:5000/foo:tag) so we MUST find the
        // *last* colon, then verify it isn't a port number by checking what
        // follows it (a port would have a following "/" and look like
        // "host:port/name:tag" — handled because there'd still only be ONE
        // colon between [server prefix] and name).
        int colon = image.LastIndexOf(':');
        // Example: "registry/app" has no colon at all and gives null.
        if (colon < 0) return null; // no tag → `:latest` implied → not a version

        // Worked examples: "localhost:5000/foo:1.2" gives the tag "1.2". "localhost:5000/foo"
        // gives "5000/foo", which the slash check rejects. "app:" gives an empty tag and returns
        // null.
        var tag = image.Substring(colon + 1);
        if (tag.Length == 0) return null;
        if (tag.Contains('/') || tag.Contains(':')) return null; // probably a port, not a tag
        // "app:LATEST" also returns null, because the comparison ignores case.
        if (string.Equals(tag, "latest", StringComparison.OrdinalIgnoreCase)) return null;

        return tag;
    }

    private InstalledAppRecord BuildLabeledRecord(
        DockerContainerSummary c,
        IReadOnlyDictionary<string, string> labels)
    {
        // Missing labels fall back to the container name for the app id and to the container id
        // for the instance id, so every labeled record has non-null identifiers.
        var appId = labels.GetValueOrDefault(LabelAppId) ?? c.Name;
        var instanceId = labels.GetValueOrDefault(LabelInstanceId) ?? c.Id;
        // An empty subdomain label stays empty. The base domain below treats an empty value like a
        // missing one and uses _lanDomainProvider.CurrentDomain.
        var subdomain = labels.GetValueOrDefault(LabelSubdomain) ?? "";
        // Fall back to live Caddy domain for containers created before melnevex.base-domain was added
        var baseDomain = labels.TryGetValue(LabelBaseDomain, out var bd) && !string.IsNullOrEmpty(bd)
            ? bd : _lanDomainProvider.CurrentDomain;
        var version = labels.GetValueOrDefault(LabelVersion) ?? "";
        if (string.IsNullOrEmpty(version))
        {
            // Fallback for containers deployed before melnevex.version was stamped:
            // parse the version from the docker image tag. "NUC-Log-Viewer:31.6.0"
            // → "31.6.0". Strips the trailing "latest" floating-tag convention so
            // the field is empty when the deploy was unpinned (the section then
            // says "Version unknown" instead of lying with "latest"). Marketplace
            // App.Version remains the canonical source once that resolver lands —
            // this is just the no-catalog-lookup safety net.
            version = VersionFromImageRef(c.Image) ?? "";
        }
        // The display name falls back to appId after appId's own fallback, so it can end up as the
        // container name.
        var displayName = labels.GetValueOrDefault(LabelDisplayName) ?? appId;
        // Port labels that are missing or not numeric become 0 through ParseInt.
        var hostPort = ParseInt(labels.GetValueOrDefault(LabelHostPort));
        var internalPort = ParseInt(labels.GetValueOrDefault(LabelInternalPort));

        return new InstalledAppRecord(
            InstanceId: instanceId,
            AppId: appId,
            Name: displayName,
            Subdomain: subdomain,
            BaseDomain: baseDomain,
            Version: version,
            State: MapState(c.State),
            HostPort: hostPort,
            InternalPort: internalPort,
            Image: c.Image,
            CreatedAt: c.CreatedAt,
            ContainerId: c.Id,
            IsOrphaned: false,
            InfraNeeds: ParseInfraNeeds(labels));
    }

    /// <summary>
    /// Parses the <c>melnevex.infra</c> label (a JSON object like
    /// <c>{"postgres":true,"redis":false}</c>) into the list of infra types
    /// the app requested. Returns null if absent or unparseable.
    /// </summary>
    private static IReadOnlyList<string>? ParseInfraNeeds(IReadOnlyDictionary<string, string> labels)
    {
        // Only values whose trimmed text starts with a brace are parsed. A plain flag such as
        // "true", which IsInfra counts as infra, returns null here.
        if (!labels.TryGetValue(InfraContainerLabel.InfraLegacyKey, out var raw)
            || string.IsNullOrWhiteSpace(raw)
            || !raw.TrimStart().StartsWith('{'))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var needs = new List<string>();
            // Only properties whose value is JSON true are kept, lowercased. For example,
            // {"Postgres":true,"redis":false} yields ["postgres"], and "{}" yields an empty list,
            // not null.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.True)
                {
                    needs.Add(prop.Name.ToLowerInvariant());
                }
            }
            return needs;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matching ignores case. A null state makes the switch input null, which only the discard arm
    /// matches, giving "Unknown". Paused and created containers both count as Stopped.
    /// </summary>
    private static string MapState(string? dockerState) => dockerState?.ToLowerInvariant() switch
    {
        "running"    => "Running",
        "restarting" => "Running",   // restart loop is a property of THIS install (capped by Restart=on-failure)
        "exited"     => "Stopped",
        "dead"       => "Failed",
        "paused"     => "Stopped",
        "created"    => "Stopped",
        _            => "Unknown",
    };

    /// <summary>
    /// Null, non-numeric or out-of-range text gives 0: "8080" becomes 8080, while "99999999999"
    /// overflows int and becomes 0.
    /// </summary>
    private static int ParseInt(string? s) => int.TryParse(s, out var v) ? v : 0;
}
