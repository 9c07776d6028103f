/*
 * Keeps a JSON-file catalogue that maps each canonical image key to the refs it has been pulled
 * from, with each ref's last outcome and timestamps. Callers derive the key with CanonicalKey and
 * then report pull results through RecordSuccess or RecordFailure, or edit sources with AddSource,
 * RemoveSource and RenameSource. Every public call takes the instance lock, loads the whole file,
 * works on that fresh dictionary and, for mutations, writes it back through a temp file and a
 * rename. No state is cached between calls, so each read reflects the file as it is at that
 * moment.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>One known source <c>ref</c> for an app image, plus its health.</summary>
public sealed record ImageSourceRecord(
    string Ref,
    ImageSourceState State,
    DateTime? LastUsedAt = null,
    string? LastError = null,
    DateTime? AddedAt = null);

/// <summary>
/// Persisted record for one canonical app image: its known sources and last-used ref.
/// Mutable POCO so it round-trips through <see cref="JsonSerializer"/>; callers
/// must never observe a partially-updated instance (the store guards with a lock).
/// </summary>
public sealed class ImageSourceEntry
{
    /// <summary>
    /// Property initializers give these non-null defaults when the JSON omits the property.
    /// </summary>
    public string CanonicalRef { get; set; } = "";
    public List<ImageSourceRecord> Sources { get; set; } = [];
    public string? LastUsedRef { get; set; }
}

/// <summary>
/// Per-canonical-ref catalog of image sources seen by a pull/update (FN-1A/1B).
/// Backed by a JSON file at <c>MelneVex:DataPath/images/image-sources.json</c>.
/// All mutations load-modify-save under a lock and write atomically
/// (temp file + rename).
/// </summary>
public sealed class ImageSourceStore
{
    /// <summary>
    /// The enum converter stores states as "Success" and "Failed" rather than 0 and 1, and indented
    /// output keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ILogger<ImageSourceStore> _logger;
    private readonly string _filePath;
    /// <summary>
    /// Serializes load-modify-save sequences within this instance, so two mutations cannot each
    /// load the same snapshot and overwrite each other's change.
    /// </summary>
    private readonly object _fileLock = new();

    public ImageSourceStore(ILogger<ImageSourceStore> logger, IConfiguration configuration)
    {
        _logger = logger;
        // A missing data path stops construction, but a failure to create the directory is only
        // logged; later saves then fail and log their own warnings.
        var dataDir = configuration["MelneVex:DataPath"]
            ?? throw new InvalidOperationException(
                "MelneVex:DataPath is not configured. Contact your IT administrator.");
        var imagesDir = Path.Combine(dataDir, "images");
        try { Directory.CreateDirectory(imagesDir); }
        catch (Exception ex) { _logger.LogWarning(ex, "[ImageSourceStore] failed to create {Dir}", imagesDir); }
        _filePath = Path.Combine(imagesDir, "image-sources.json");
    }

    /// <summary>
    /// Canonical key for an image ref: <c>&lt;repo-name-without-registry&gt;:&lt;tag-or-digest&gt;</c>.
    /// Registry prefix is stripped via <see cref="AppStore.ImageMatcher.SplitImageRef"/>;
    /// a registry-qualified and a bare ref for the same image therefore share one
    /// canonical key (spec §4.3).
    /// </summary>
    public static string CanonicalKey(string imageRef)
    {
        if (string.IsNullOrWhiteSpace(imageRef)) return "";
        var (_, repo, suffix) = AppStore.ImageMatcher.SplitImageRef(imageRef);
        // Only the last path segment is kept. For example, repo "team/web" with suffix "1.2" gives
        // "web:1.2", and the same repo with an empty suffix gives "web:latest".
        var name = repo.Contains('/') ? repo.Split('/').Last() : repo;
        // A missing tag resolves to `:latest` on pull (AppStore.ResolveTagAsync), so
        // a bare ref seen in an app's saved `image:` and a registry-qualified tagless
        // ref seen by a pull must share one canonical key.
        var tagOrDigest = string.IsNullOrEmpty(suffix) ? "latest" : suffix;
        return $"{name}:{tagOrDigest}";
    }

    /// <summary>All entries, ordered by canonical ref.</summary>
    public IReadOnlyList<ImageSourceEntry> GetAll()
    {
        lock (_fileLock)
        {
            var data = Load();
            // Each call deserializes new objects, so callers can change the returned entries
            // without touching the file.
            return data.Values.OrderBy(e => e.CanonicalRef).ToList();
        }
    }

    /// <summary>Sources for a canonical ref in insertion order; empty if the ref is unknown.</summary>
    public IReadOnlyList<ImageSourceRecord> GetSources(string canonicalRef)
    {
        if (string.IsNullOrWhiteSpace(canonicalRef)) return Array.Empty<ImageSourceRecord>();
        lock (_fileLock)
        {
            var data = Load();
            // Copying with ToList hands back a snapshot rather than the entry's own list.
            return data.TryGetValue(canonicalRef, out var entry)
                ? entry.Sources.ToList()
                : (IReadOnlyList<ImageSourceRecord>)Array.Empty<ImageSourceRecord>();
        }
    }

    /// <summary>The last source that pulled successfully, or <c>null</c> if unknown.</summary>
    public string? GetLastUsedRef(string canonicalRef)
    {
        lock (_fileLock)
        {
            var data = Load();
            return data.TryGetValue(canonicalRef, out var entry) ? entry.LastUsedRef : null;
        }
    }

    /// <summary>
    /// Known sources across all cache entries, most recently used
    /// (<c>LastUsedAt</c>) first, capped at <paramref name="limit"/>.
    /// </summary>
    public IReadOnlyList<ImageSourceRecord> GetRecent(int limit = 8)
    {
        lock (_fileLock)
        {
            var data = Load();
            // Descending order on a nullable DateTime puts null last, so sources that were only
            // added (AddedAt set, LastUsedAt null) follow every source that has a recorded pull,
            // including failed pulls.
            return data.Values
                .SelectMany(e => e.Sources)
                .Where(s => s.LastUsedAt != null || s.AddedAt != null)
                .OrderByDescending(s => s.LastUsedAt)
                .Take(limit)
                .ToList();
        }
    }

    /// <summary>Marks <paramref name="sourceRef"/> successful and sets it as the entry's last-used ref.</summary>
    public void RecordSuccess(string canonicalRef, string sourceRef)
    {
        if (string.IsNullOrWhiteSpace(canonicalRef) || string.IsNullOrWhiteSpace(sourceRef)) return;
        lock (_fileLock)
        {
            var data = Load();
            var entry = GetOrCreate(data, canonicalRef);
            // The success overwrites any earlier error with null, and the timestamp becomes the
            // source's LastUsedAt.
            UpsertSource(entry, sourceRef, ImageSourceState.Success, null, DateTime.UtcNow);
            // Only successes move LastUsedRef; a later failure of the same ref leaves it pointing
            // there.
            entry.LastUsedRef = sourceRef;
            Save(data);
        }
    }

    /// <summary>Marks <paramref name="sourceRef"/> failed with <paramref name="error"/>.</summary>
    public void RecordFailure(string canonicalRef, string sourceRef, string error)
    {
        if (string.IsNullOrWhiteSpace(canonicalRef) || string.IsNullOrWhiteSpace(sourceRef)) return;
        lock (_fileLock)
        {
            var data = Load();
            var entry = GetOrCreate(data, canonicalRef);
            // A failure still stamps LastUsedAt, so failed sources rank as recent in GetRecent.
            UpsertSource(entry, sourceRef, ImageSourceState.Failed, error, DateTime.UtcNow);
            Save(data);
        }
    }

    /// <summary>Adds <paramref name="sourceRef"/> as a known (unverified) source; no-op if already present.</summary>
    public void AddSource(string canonicalRef, string sourceRef)
    {
        if (string.IsNullOrWhiteSpace(canonicalRef) || string.IsNullOrWhiteSpace(sourceRef)) return;
        lock (_fileLock)
        {
            var data = Load();
            var entry = GetOrCreate(data, canonicalRef);
            // The duplicate check ignores case, so "Web:1.2" and "web:1.2" count as one source and
            // the first spelling is kept.
            if (entry.Sources.All(s => !string.Equals(s.Ref, sourceRef, StringComparison.OrdinalIgnoreCase)))
            {
                // A manually added source starts as Success with no LastUsedAt or error; its state
                // changes only once a pull is reported for it.
                entry.Sources.Add(new ImageSourceRecord(sourceRef, ImageSourceState.Success, null, null, DateTime.UtcNow));
                Save(data);
            }
        }
    }

    /// <summary>
    /// Removes <paramref name="sourceRef"/> from <paramref name="canonicalRef"/>'s known
    /// sources (C4). Dropping the last source drops the entire entry.
    /// No-op if either key is unknown.
    /// </summary>
    public void RemoveSource(string canonicalRef, string sourceRef)
    {
        if (string.IsNullOrWhiteSpace(canonicalRef)) return;
        lock (_fileLock)
        {
            var data = Load();
            if (!data.TryGetValue(canonicalRef, out var entry)) return;
            var removed = entry.Sources.RemoveAll(s => string.Equals(s.Ref, sourceRef, StringComparison.OrdinalIgnoreCase));
            // Skipping the save when nothing matched leaves the file untouched, and this includes
            // a null sourceRef, which matches no record.
            if (removed == 0) return;
            // An entry with no sources is dropped, so GetAll never lists an empty entry created
            // this way.
            if (entry.Sources.Count == 0) data.Remove(canonicalRef);
            Save(data);
        }
    }

    /// <summary>
    /// Renames <paramref name="oldRef"/> to <paramref name="newRef"/> within
    /// <paramref name="canonicalRef"/>'s known sources (M3). Mirrors this lock's
    /// load-modify-save/<see cref="Save"/> atomicity. No-op if the cache key or
    /// <paramref name="oldRef"/> is unknown, or if <paramref name="newRef"/> already exists.
    /// <see cref="ImageSourceEntry.LastUsedRef"/> tracks the rename so an
    /// actually-pulled ref stays accurate.
    /// </summary>
    public void RenameSource(string canonicalRef, string oldRef, string newRef)
    {
        if (string.IsNullOrWhiteSpace(canonicalRef)) return;
        if (string.IsNullOrWhiteSpace(oldRef) || string.IsNullOrWhiteSpace(newRef)) return;
        // Refs that differ only in case are treated as equal, so a rename that only changes case
        // returns before any work.
        if (string.Equals(oldRef, newRef, StringComparison.OrdinalIgnoreCase)) return;
        lock (_fileLock)
        {
            var data = Load();
            if (!data.TryGetValue(canonicalRef, out var entry)) return;
            // The target-exists check comes first, so a rename can never leave two records with
            // the same ref.
            if (entry.Sources.Any(s => string.Equals(s.Ref, newRef, StringComparison.OrdinalIgnoreCase))) return;
            var index = entry.Sources.FindIndex(s => string.Equals(s.Ref, oldRef, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            var existing = entry.Sources[index];
            // The record is rebuilt in place, so the renamed source keeps its list position,
            // state, error and timestamps.
            entry.Sources[index] = new ImageSourceRecord(newRef, existing.State, existing.LastUsedAt, existing.LastError, existing.AddedAt);
            if (string.Equals(entry.LastUsedRef, oldRef, StringComparison.OrdinalIgnoreCase))
                entry.LastUsedRef = newRef;
            Save(data);
        }
    }

    /// <summary>
    /// Adds an empty entry to the dictionary in memory; the entry reaches the file only when the
    /// caller saves.
    /// </summary>
    private static ImageSourceEntry GetOrCreate(Dictionary<string, ImageSourceEntry> data, string canonicalRef)
    {
        if (!data.TryGetValue(canonicalRef, out var entry))
        {
            entry = new ImageSourceEntry { CanonicalRef = canonicalRef };
            data[canonicalRef] = entry;
        }
        return entry;
    }

    private static void UpsertSource(ImageSourceEntry entry, string sourceRef, ImageSourceState state, string? error, DateTime at)
    {
        // Matching ignores case, so a new report under a different casing updates the existing
        // record and rewrites its Ref to the new spelling.
        var existing = entry.Sources.FirstOrDefault(s => string.Equals(s.Ref, sourceRef, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            entry.Sources.Add(new ImageSourceRecord(sourceRef, state, at, error, at));
            return;
        }
        var index = entry.Sources.IndexOf(existing);
        // AddedAt keeps the first sighting; the fallback covers stored records that have no
        // AddedAt.
        entry.Sources[index] = new ImageSourceRecord(sourceRef, state, at, error, existing.AddedAt ?? at);
    }

    private Dictionary<string, ImageSourceEntry> Load()
    {
        try
        {
            // A missing or blank file reads as an empty catalogue, which is the normal first-run
            // state.
            if (!File.Exists(_filePath)) return new Dictionary<string, ImageSourceEntry>(StringComparer.OrdinalIgnoreCase);
            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, ImageSourceEntry>(StringComparer.OrdinalIgnoreCase);
            return JsonSerializer.Deserialize<Dictionary<string, ImageSourceEntry>>(json, JsonOptions)
                ?? new Dictionary<string, ImageSourceEntry>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Any read or parse error also yields an empty catalogue, so the next mutation writes
            // a file holding only that change.
            _logger.LogWarning(ex, "[ImageSourceStore] failed to load {Path}; starting empty", _filePath);
            return new Dictionary<string, ImageSourceEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Save(Dictionary<string, ImageSourceEntry> data)
    {
        try
        {
            // A unique temp name keeps concurrent writers from sharing a file, and the overwriting
            // move means readers see either the old file or the new one.
            var tempFile = _filePath + $".tmp-{Guid.NewGuid():N}";
            File.WriteAllText(tempFile, JsonSerializer.Serialize(data, JsonOptions));
            File.Move(tempFile, _filePath, overwrite: true);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[ImageSourceStore] failed to save {Path}", _filePath); }
    }
}
