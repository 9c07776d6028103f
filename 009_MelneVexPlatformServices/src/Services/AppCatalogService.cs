/*
 * Holds the list of installed app instances in memory and mirrors every change to a JSON file
 * under the storage root's catalog folder. The constructor loads the file once. After that, every
 * public method takes the same lock, reads or changes the in-memory list, and, if it changed
 * something, rewrites the whole file through SaveToDisk before releasing the lock. Readers get
 * copies made by Clone, so callers' entries never change underneath them, and editing them never
 * touches the catalog. All methods do their work synchronously and return already-completed tasks,
 * and SeedFromFilesystemAsync adds entries for app folders the file does not list yet.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Durable catalog of every instance that has passed through the platform's
/// install pipeline. Replaces the previous "scan the filesystem under
/// /opt/melnevex/data/apps/" approach that was lossy: any failed restore left
/// no persistent trace, so the Apps UI couldn't show failed installs and
/// reconcile had to guess at intentionally-vs-crashed stops.
///
/// <para>
/// <b>Identity model:</b> every entry has an immutable <c>InstanceId</c> (set
/// once at install request time, never reassigned, never clamped) which doubles
/// as the container name, data dir name, SSO client key, and per-instance
/// domain. <c>AppId</c> is the catalog slug used by the marketplace endpoints
/// and the version-selection Dockerfile labels — it is METADATA for filtering
/// ("show me all instances of an app") and is NEVER used to derive the
/// container name. The previous design derived container name as
/// <c>$"{appId}-{ComponentId}"</c> and caused three platform-breaking bugs:
/// (1) two installs of the same app shared volume mounts, (2) the
/// rollback-fallback reinstall under synthetic <c>__rollback__{runId}</c> was
/// structurally incapable of finding the previous version's data on the host,
/// (3) ID clamping to 63 chars produced cross-app container-name collisions.
/// </para>
///
/// Persisted as JSON at <c>{DefaultStorageRoot}/catalog/apps.json</c>. We
/// deliberately avoid a database dependency in Platform.Services so the catalog
/// is available before migrations run and survives database-down scenarios.
/// </summary>
public sealed class AppCatalogService
{
    /// <summary>
    /// Indented output keeps the file readable by hand. Null properties such as LastError,
    /// InfraNeeds or CurrentImage are left out when writing and come back as null on load. No
    /// naming policy is set, so the JSON keys are the C# property names as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly ILogger<AppCatalogService> _logger;
    private readonly SystemConfigService _configService;
    private readonly string _catalogFilePath;
    /// <summary>
    /// Guards both _entries and the catalog file. Every read and write of the list, and every
    /// SaveToDisk call, happens while holding it, so two updates cannot interleave their file
    /// writes.
    /// </summary>
    private readonly object _fileLock = new();

    /// <summary>
    /// The in-memory catalog that every query reads. The file is written from it but never re-read
    /// after the constructor.
    /// </summary>
    private List<AppCatalogEntry> _entries = new();

    public AppCatalogService(ILogger<AppCatalogService> logger, SystemConfigService configService)
    {
        _logger = logger;
        _configService = configService;
        // The path is fixed at construction, so a later change to DefaultStorageRoot does not move
        // the catalog for this object.
        _catalogFilePath = Path.Combine(configService.GetConfig().DefaultStorageRoot, "catalog", "apps.json");

        // Best-effort load on startup. If the file doesn't exist or is corrupt
        // we start with an empty catalog — the reconciler will repopulate as
        // it sees the filesystem, and the install pipeline will add new entries
        // going forward. We never throw on a catalog read failure: a corrupt
        // catalog should never block platform startup.
        try
        {
            // A missing file makes LoadFromDisk return null, and a file holding the JSON literal
            // null deserializes to null too; both fall back to an empty list.
            _entries = LoadFromDisk() ?? new List<AppCatalogEntry>();

            // Legacy entries without an InstanceId get AppId as a fallback so
            // downstream filters don't skip them; the operator is told to
            // reinstall the affected apps to get a unique instanceId.
            var clampedEntries = 0;
            foreach (var e in _entries)
            {
                // Blank or whitespace ids get the fallback only in memory here; it reaches the
                // file the next time some method calls SaveToDisk.
                if (string.IsNullOrWhiteSpace(e.InstanceId))
                {
                    e.InstanceId = e.AppId;
                    clampedEntries++;
                }
            }
            if (clampedEntries > 0)
            {
                _logger.LogWarning(
                    "[AppCatalog] {Count} legacy entr(y) with InstanceId == AppId found. " +
                    "These are pre-multi-instance entries. Reinstall the app to get a unique instanceId.",
                    clampedEntries);
            }
        }
        catch (Exception ex)
        {
            // Read and parse errors from LoadFromDisk land here. The existing file is left
            // untouched until the next save overwrites it with whatever the catalog then holds.
            _logger.LogWarning(ex, "[AppCatalog] Failed to load {Path}, starting empty", _catalogFilePath);
            _entries = new List<AppCatalogEntry>();
        }

        _logger.LogInformation("[AppCatalog] Loaded {Count} entries from {Path}", _entries.Count, _catalogFilePath);
    }

    /// <summary>Returns a snapshot of all catalog entries (safe to enumerate without lock).</summary>
    public Task<List<AppCatalogEntry>> ListAsync()
    {
        lock (_fileLock)
        {
            // Cloning under the lock gives callers a list that later updates cannot change, and
            // that they can modify without touching the catalog.
            return Task.FromResult(_entries.Select(Clone).ToList());
        }
    }

    /// <summary>
    /// Entries whose <paramref name="liveInstanceIds" /> set doesn't contain them.
    /// Used by the reconciler to detect platform-known instances no longer running.
    /// </summary>
    public Task<List<AppCatalogEntry>> ListStaleAsync(IReadOnlyCollection<string> liveInstanceIds, CancellationToken ct = default)
    {
        // Matching is case-insensitive, so "Wiki1" in the live set covers an entry with InstanceId
        // "wiki1". A null collection counts as empty, which makes every entry not in state
        // uninstalling stale.
        var live = new HashSet<string>(liveInstanceIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        lock (_fileLock)
        {
            // Entries whose State is uninstalling, in any letter case, are never reported, even
            // when they are absent from the live set.
            return Task.FromResult(_entries
                .Where(e => !live.Contains(e.InstanceId))
                .Where(e => !string.Equals(e.State, "uninstalling", StringComparison.OrdinalIgnoreCase))
                .Select(Clone)
                .ToList());
        }
    }

    /// <summary>Returns entries that should be running but might not be — used by reconcile.</summary>
    public Task<List<AppCatalogEntry>> ListDeployedAsync()
    {
        lock (_fileLock)
        {
            // Unlike the other lookups, this compares State with ordinal, case-sensitive equality,
            // so only the exact lowercase "deployed" matches. Entries with StoppedIntent set are
            // still included.
            return Task.FromResult(_entries.Where(e => e.State == "deployed").Select(Clone).ToList());
        }
    }

    /// <summary>Look up an entry by instance id.</summary>
    public Task<AppCatalogEntry?> GetAsync(string instanceId)
    {
        lock (_fileLock)
        {
            // Instance ids compare case-insensitively throughout the class, so "Wiki1" and "wiki1"
            // name the same entry; no match yields null.
            var entry = _entries.FirstOrDefault(e => string.Equals(e.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(entry == null ? null : Clone(entry));
        }
    }

    /// <summary>Get all instances of a given app (catalog slug) — used for the per-instance domain allocation lookups in the UI.</summary>
    public Task<List<AppCatalogEntry>> GetByAppIdAsync(string appId)
    {
        lock (_fileLock)
        {
            // Returns an empty list, never null, when no instance carries that AppId.
            return Task.FromResult(_entries.Where(e => string.Equals(e.AppId, appId, StringComparison.OrdinalIgnoreCase)).Select(Clone).ToList());
        }
    }

    /// <summary>
    /// Upsert an entry for an install that just succeeded. Marks it state="deployed"
    /// and stamps DeployedAt. Subsequent reconcile ticks read this as authoritative.
    /// </summary>
    public Task AddOrUpdateDeployedAsync(AppCatalogEntry entry)
    {
        // All argument checks run before the lock is taken, so a rejected entry changes nothing in
        // memory or on disk.
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (string.IsNullOrWhiteSpace(entry.AppId)) throw new ArgumentException("AppId is required", nameof(entry));
        // InstanceId is required; empty value means the orchestrator dropped the
        // "?? AppId" fallback. Fail loud so the bug surfaces at install time
        // instead of silently sharing volumes.
        if (string.IsNullOrWhiteSpace(entry.InstanceId))
            throw new ArgumentException("InstanceId is required. The orchestrator must always generate a unique instanceId before adding a catalog entry. An empty instanceId would cause multiple instances to share the same data dir and SSO client.", nameof(entry));

        lock (_fileLock)
        {
            // If an entry already exists for the same InstanceId (e.g. repeat
            // install after uninstall/repair), update in place; otherwise add.
            // Also clean up any stale entries for the same Domain with a
            // different InstanceId — this happens when a previous instance was
            // partially deleted and its catalog entry wasn't removed, or when
            // the orchestrator reuses a domain for a new instanceId.
            if (!string.IsNullOrWhiteSpace(entry.Domain))
            {
                // Example: the catalog holds instance "a1" on domain "x.lan" and the new entry is
                // "b2" on "X.LAN"; "a1" is dropped, then "b2" is added below. A blank Domain skips
                // this step, so entries without a domain never evict others.
                var stale = _entries
                    .Where(e => string.Equals(e.Domain, entry.Domain, StringComparison.OrdinalIgnoreCase)
                             && !string.Equals(e.InstanceId, entry.InstanceId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // The ToList above collects the matches first, because removing from _entries
                // while the Where query still enumerates it would throw.
                foreach (var s in stale)
                {
                    _entries.Remove(s);
                    _logger.LogWarning("[AppCatalog] Removed stale entry for Domain={Domain}: old InstanceId={OldInstanceId} replaced by new InstanceId={NewInstanceId}",
                        entry.Domain, s.InstanceId, entry.InstanceId);
                }
            }

            var existing = _entries.FirstOrDefault(e => string.Equals(e.InstanceId, entry.InstanceId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Only install-owned fields are overwritten; StoppedIntent and CurrentImage keep
                // their previous values on an existing entry.
                existing.AppId = entry.AppId;
                existing.Domain = entry.Domain;
                existing.Port = entry.Port;
                existing.ComposeDir = entry.ComposeDir;
                existing.DataDir = entry.DataDir;
                // InfraNeeds is copied with ToList so the caller's list and the stored one are
                // separate objects; a null list stays null.
                existing.InfraNeeds = entry.InfraNeeds?.ToList();
                existing.State = "deployed";
                existing.LastError = null;
                // A successful install resets the reconciler's failure history: the counter drops
                // to 0 and LastError is cleared above.
                existing.ReconcilerConsecutiveFailures = 0;
                existing.LastReconciledAt = DateTime.UtcNow;
                existing.DeployedAt = DateTime.UtcNow;
            }
            else
            {
                // A new entry is built field by field instead of storing the caller's object, so
                // later changes by the caller cannot reach the catalog.
                // ReconcilerConsecutiveFailures starts at 0, StoppedIntent at false and
                // CurrentImage at null.
                _entries.Add(new AppCatalogEntry
                {
                    InstanceId = entry.InstanceId,
                    AppId = entry.AppId,
                    Domain = entry.Domain,
                    Port = entry.Port,
                    ComposeDir = entry.ComposeDir,
                    DataDir = entry.DataDir,
                    InfraNeeds = entry.InfraNeeds?.ToList(),
                    State = "deployed",
                    LastError = null,
                    DeployedAt = DateTime.UtcNow,
                    LastReconciledAt = DateTime.UtcNow
                });
            }

            // Saved inside the lock so the file always reflects a complete state of the list. A
            // failed save is only logged, leaving memory ahead of disk.
            SaveToDisk();
        }

        _logger.LogInformation("[AppCatalog] Marked {InstanceId} (app={AppId}) as deployed (port {Port}, domain {Domain})",
            entry.InstanceId, entry.AppId, entry.Port, entry.Domain);
        return Task.CompletedTask;
    }

    /// <summary>Record a failed install. The instance won't appear in Deployed reports.</summary>
    public Task MarkFailedAsync(string instanceId, string appId, string error)
    {
        // A blank id makes this a no-op: nothing is added, saved or logged.
        if (string.IsNullOrWhiteSpace(instanceId)) return Task.CompletedTask;
        lock (_fileLock)
        {
            var existing = _entries.FirstOrDefault(e => string.Equals(e.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // An existing entry keeps its AppId, Domain, Port and failure counter. Only State,
                // LastError and LastReconciledAt change, so the appId argument is used only for
                // new entries.
                existing.State = "failed";
                // A 1500-character error is stored as its first 1000 characters plus "...", 1003
                // characters in all. The log line below still gets the full text.
                existing.LastError = Truncate(error, 1000);
                existing.LastReconciledAt = DateTime.UtcNow;
            }
            else
            {
                // A first-time failure creates a row with only ids, state and error; Domain,
                // ComposeDir and DataDir stay empty and Port stays 0. DeployedAt is stamped with
                // the time of the attempt even though nothing was deployed.
                _entries.Add(new AppCatalogEntry
                {
                    InstanceId = instanceId,
                    AppId = appId,
                    State = "failed",
                    LastError = Truncate(error, 1000),
                    DeployedAt = DateTime.UtcNow,
                    LastReconciledAt = DateTime.UtcNow
                });
            }
            SaveToDisk();
        }

        _logger.LogWarning("[AppCatalog] Marked {InstanceId} as failed: {Error}", instanceId, error);
        return Task.CompletedTask;
    }

    /// <summary>Remove an entry from the catalog (called on confirmed uninstall).</summary>
    public Task RemoveAsync(string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId)) return Task.CompletedTask;
        lock (_fileLock)
        {
            // RemoveAll drops every entry matching the id in any letter case. The file is
            // rewritten only when at least one was removed.
            var removed = _entries.RemoveAll(e => string.Equals(e.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
            {
                SaveToDisk();
                _logger.LogInformation("[AppCatalog] Removed {InstanceId} from catalog", instanceId);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Update an entry's state. Called by the reconciler loop after each container check.
    /// </summary>
    public Task UpdateStateAsync(string instanceId, string newState, string? lastError = null)
    {
        if (string.IsNullOrWhiteSpace(instanceId)) return Task.CompletedTask;
        lock (_fileLock)
        {
            var existing = _entries.FirstOrDefault(e => string.Equals(e.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
            // An unknown id is a no-op: unlike MarkFailedAsync, this method never creates an
            // entry.
            if (existing == null) return Task.CompletedTask;
            var oldState = existing.State;
            // newState is stored as given, with no check against the known state names.
            existing.State = newState;
            existing.LastReconciledAt = DateTime.UtcNow;
            // State names compare case-sensitively here. Each needs_repair call adds one to the
            // counter, so three in a row leave it at 3 until a deployed update resets it. Any
            // other state leaves both the counter and LastError as they were.
            if (newState == "needs_repair")
            {
                existing.ReconcilerConsecutiveFailures++;
                // A null or empty lastError keeps the previous message instead of wiping it.
                if (!string.IsNullOrEmpty(lastError)) existing.LastError = Truncate(lastError, 1000);
            }
            else if (newState == "deployed")
            {
                existing.ReconcilerConsecutiveFailures = 0;
                existing.LastError = null;
            }
            // The file is rewritten on every call, even when the state does not change, because
            // LastReconciledAt always moves. Only the log line is limited to real transitions.
            SaveToDisk();

            if (oldState != newState)
            {
                _logger.LogInformation("[AppCatalog] {InstanceId} state: {From} -> {To}", instanceId, oldState, newState);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Persist the tombstone signal: did the operator stop this app via the
    /// Apps UI 'Stop' button? Reconcile reads this and skips entries marked
    /// stopped so it doesn't restart intentionally-stopped apps. Called by
    /// AppService.StopAppAsync after the actual docker stop call returns ok.
    /// </summary>
    public Task SetStoppedIntentAsync(string instanceId, bool stopped)
    {
        if (string.IsNullOrWhiteSpace(instanceId)) return Task.CompletedTask;
        lock (_fileLock)
        {
            var existing = _entries.FirstOrDefault(e => string.Equals(e.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
            // Missing entries and calls that would not change the flag return early, so repeated
            // Stop requests cause no file write.
            if (existing == null || existing.StoppedIntent == stopped) return Task.CompletedTask;
            existing.StoppedIntent = stopped;
            SaveToDisk();
            _logger.LogInformation("[AppCatalog] {InstanceId} StoppedIntent -> {Stopped}", instanceId, stopped);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Bump the failure counter when the reconciler observes the container
    /// is missing entirely (not just unhealthy). Used together with the
    /// exponential backoff in AppReconcilerService to avoid hammering
    /// docker for broken installs.
    /// </summary>
    public Task RecordMissingContainerAsync(string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId)) return Task.CompletedTask;
        lock (_fileLock)
        {
            var existing = _entries.FirstOrDefault(e => string.Equals(e.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
            if (existing == null) return Task.CompletedTask;
            // State is left alone and only the counter and timestamp move, so an entry can stay
            // deployed while its failure count grows.
            existing.ReconcilerConsecutiveFailures++;
            existing.LastReconciledAt = DateTime.UtcNow;
            SaveToDisk();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Backfills the catalog from existing on-disk app directories at startup.
    /// Anything in /opt/melnevex/data/apps/&lt;id&gt;/ that has a compose.yaml but no
    /// catalog entry gets added with state="deployed". This is idempotent and
    /// runs once at service start so the catalog reflects pre-existing state
    /// (e.g. apps installed before this fix shipped).
    /// </summary>
    public Task SeedFromFilesystemAsync()
    {
        // Configuration is read before taking the lock, so the lock covers only the directory scan
        // and the list updates.
        var dataDir = _configService.GetConfig().DefaultStorageRoot;
        var appsRoot = Path.Combine(dataDir, "apps");
        if (!Directory.Exists(appsRoot))
            return Task.CompletedTask;

        var domain = _configService.GetConfig().BaseLanDomain;
        var portMap = _configService.GetAppPortMap();

        var seeded = 0;
        lock (_fileLock)
        {
            // Each direct subfolder of the apps root is one candidate instance, named by its
            // folder. Nested folders are not searched.
            foreach (var dir in Directory.GetDirectories(appsRoot))
            {
                var dirName = Path.GetFileName(dir);
                // Only folders containing compose/compose.yaml count; others are skipped without
                // an entry.
                var composeFile = Path.Combine(dir, "compose", "compose.yaml");
                if (!File.Exists(composeFile))
                    continue; // partial/orphan dir; reconciler will handle it

                // Skip dirs that already have a catalog entry with this InstanceId.
                var existingMatch = _entries.Any(e => string.Equals(e.InstanceId, dirName, StringComparison.OrdinalIgnoreCase));
                // Matching on InstanceId makes repeat runs harmless: a second run finds every
                // folder it added before and adds nothing.
                if (existingMatch)
                    continue;

                // A folder missing from the port map leaves port at its default of 0, which the
                // entry treats as having no host port.
                portMap.TryGetValue(dirName, out var port);

                // Seeded entries use the folder name as both InstanceId and AppId and derive the
                // domain from it: folder "wiki1" with BaseLanDomain "home.lan" gets
                // "wiki1.home.lan". Unlike AddOrUpdateDeployedAsync, no stale-domain cleanup runs
                // here.
                _entries.Add(new AppCatalogEntry
                {
                    InstanceId = dirName,
                    AppId = dirName,
                    Domain = $"{dirName}.{domain}",
                    Port = port,
                    ComposeDir = Path.Combine(dir, "compose"),
                    DataDir = Path.Combine(dir, "data"),
                    State = "deployed",
                    DeployedAt = Directory.GetCreationTimeUtc(dir),
                    LastReconciledAt = DateTime.UtcNow
                });
                seeded++;
            }

            // The file is written once for the whole scan, and not at all when nothing new was
            // found.
            if (seeded > 0)
            {
                SaveToDisk();
                _logger.LogInformation("[AppCatalog] Seeded {Count} entries from filesystem at {Dir}", seeded, appsRoot);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the other members, this does not catch errors. A read or JSON failure propagates to
    /// the constructor, its only caller, which turns it into an empty catalog.
    /// </summary>
    private List<AppCatalogEntry>? LoadFromDisk()
    {
        if (!File.Exists(_catalogFilePath)) return null;
        var json = File.ReadAllText(_catalogFilePath);
        return JsonSerializer.Deserialize<List<AppCatalogEntry>>(json, JsonOptions);
    }

    /// <summary>
    /// Callers must hold _fileLock, since this serializes _entries directly and another thread
    /// could otherwise change the list mid-write.
    /// </summary>
    private void SaveToDisk()
    {
        try
        {
            var dir = Path.GetDirectoryName(_catalogFilePath);
            // Creates the catalog folder on the first save after a fresh install, when the folder
            // does not exist yet.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir!);

            // Atomic save: write to a randomized temp path so we never expose a
            // partially-written file on disk. If the host crashes/OOMs partway
            // through the write, the catalog file is either fully old or fully
            // new — never corrupt. On LoadFromDisk failures we already start
            // with an empty catalog, so a truncated JSON file would silently
            // lose the record of what's installed.
            var tempPath = _catalogFilePath + $".staging-{Guid.NewGuid():N}";
            var json = JsonSerializer.Serialize(_entries, JsonOptions);
            // The temp file sits next to the catalog file, so the rename below stays within one
            // directory and one filesystem.
            File.WriteAllText(tempPath, json);

            // File.Move with overwrite=true uses rename(2) (atomic on Linux), so
            // readers either see the old file or the new file, never a partial.
            File.Move(tempPath, _catalogFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failed save never undoes the in-memory change
            // the caller made. The old file stays until a later save succeeds.
            _logger.LogError(ex, "[AppCatalog] Failed to save catalog to {Path}", _catalogFilePath);
        }
    }

    /// <summary>
    /// Copies every property, building a new InfraNeeds list, so clones share no mutable state with
    /// stored entries. A property added to AppCatalogEntry must also be added here, or clones will
    /// drop it.
    /// </summary>
    private static AppCatalogEntry Clone(AppCatalogEntry e) => new()
    {
        InstanceId = e.InstanceId,
        AppId = e.AppId,
        Domain = e.Domain,
        Port = e.Port,
        ComposeDir = e.ComposeDir,
        DataDir = e.DataDir,
        State = e.State,
        DeployedAt = e.DeployedAt,
        LastError = e.LastError,
        InfraNeeds = e.InfraNeeds?.ToList(),
        LastReconciledAt = e.LastReconciledAt,
        ReconcilerConsecutiveFailures = e.ReconcilerConsecutiveFailures,
        StoppedIntent = e.StoppedIntent,
        CurrentImage = e.CurrentImage
    };

    /// <summary>
    /// Null and empty strings pass through unchanged, as do strings of at most max characters.
    /// Longer ones are cut to max characters and get "..." appended.
    /// </summary>
    private static string? Truncate(string? s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max) + "...";
}

/// <summary>One row in the catalog. Plain POCO so the JSON serializer round-trips cleanly.</summary>
public class AppCatalogEntry
{
    /// <summary>
    /// Stable per-instance id. Immutable across upgrade/uninstall handoff.
    /// Set once at install request time — never the marketplace slug, because
    /// multiple instances of the same product can coexist and need unique
    /// containers, volumes, SSO clients, and DB rows. Doubles as the data dir
    /// name and the per-instance domain.
    /// </summary>
    public string InstanceId { get; set; } = "";

    /// <summary>
    /// Catalog slug used by the marketplace endpoints and the version-selection
    /// Dockerfile labels. Multiple instances of the same app share AppId for
    /// queries like "list all instances of an app" but have distinct
    /// InstanceId values for everything that mutates state.
    /// </summary>
    public string AppId { get; set; } = "";

    /// <summary>Per-instance FQDN. Used by NPM proxy.</summary>
    public string Domain { get; set; } = "";

    /// <summary>Allocated host port. 0 if instance has no host port (NPM-routed only).</summary>
    public int Port { get; set; }

    /// <summary>Absolute path to compose/ dir on host. Source of truth for 'compose up' on restart.</summary>
    public string ComposeDir { get; set; } = "";

    /// <summary>Absolute path to data/ root. Contains per-component data/{releaseId}/ subtrees.</summary>
    public string DataDir { get; set; } = "";

    /// <summary><c>"deployed"</c>, <c>"failed"</c>, or <c>"needs_repair"</c>.</summary>
    public string State { get; set; } = "deployed";

    /// <summary>When the install pipeline declared success. Used for audit, not reconcile.</summary>
    public DateTime DeployedAt { get; set; }

    /// <summary>Last error message (truncated to 1 KB). Set on <c>MarkFailedAsync</c> and on reconcile drift.</summary>
    public string? LastError { get; set; }

    /// <summary>Set by the reconciler loop every tick. Used by the UI for last-checked display.</summary>
    public DateTime? LastReconciledAt { get; set; }

    /// <summary>Consecutive reconcile failures since last 'running'. Used to back off restart attempts.</summary>
    public int ReconcilerConsecutiveFailures { get; set; }

    /// <summary>
    /// Optional override for distributed-management infra needs (default DB+MQ+Redis turned off
    /// for a per-instance install). The installer copies these into each component's
    /// <c>{dataDir}/infra/*.available</c> sentinel file at provision and upgrade time so the
    /// rendered compose attaches <c>runtime-headless</c> to the instance network.
    /// Defaults to all-on for historical installs without this field.
    /// Allowed values: <c>"database"</c>, <c>"messaging"</c>, <c>"cache"</c>.
    /// </summary>
    public List<string>? InfraNeeds { get; set; }

    /// <summary>
    /// Tombstone for "operator deliberately stopped this app". When true,
    /// the reconciler must NOT try to restart the container — the user
    /// explicitly chose to stop it via the Apps UI 'Stop' button (which
    /// flows through AppService.StopAppAsync → catalog.SetStoppedIntentAsync).
    /// Cleared on (a) explicit user 'Start' click, (b) marketplace
    /// Install/Upgrade, (c) recovery from Failed back to Deployed state.
    ///
    /// Without this flag, reconcile reads Docker container state, sees
    /// Stopped, and auto-restarts it within ~5 minutes — undoing the
    /// user's intentional stop.
    /// </summary>
    public bool StoppedIntent { get; set; }

    /// <summary>
    /// The Docker image reference currently deployed for this instance.
    /// Populated by the startup back-fill from running containers, and kept current by the
    /// reconciler so self-healing can re-validate image digests after unexpected restarts.
    /// </summary>
    public string? CurrentImage { get; set; }
}
