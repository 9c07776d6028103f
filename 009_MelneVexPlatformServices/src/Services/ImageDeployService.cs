/*
 * Queues image deploy and rollback jobs for a catalog instance and reports its deploy state. A
 * target is resolved by instance id or by the first label of its domain. A guard then scans recent
 * DEPLOY_IMAGE_BUILD jobs so that an instance never gets a second pending or running job. A build
 * job carries the staged tarball path, the Dockerfile path and a timestamped immutable tag. A
 * rollback job carries the tag of the second-newest history entry, read from a per-instance JSON
 * history kept newest first and capped in length. ExtractTarGz unpacks a gzip tar build context
 * into a directory.
 */
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public sealed partial class ImageDeployService
{
    /// <summary>
    /// Read from configuration on every access. A missing, non-numeric, zero or negative value
    /// falls back to 10.
    /// </summary>
    private int MaxHistoryEntries
    {
        get
        {
            if (int.TryParse(_config["Deploy:MaxHistoryEntries"], out int n) && n > 0) return n;
            return 10;
        }
    }

    /// <summary>
    /// Configured in megabytes and returned in bytes: MaxUploadMb=50 gives 50*1024*1024 = 52428800.
    /// An invalid or non-positive value gives 200 MB.
    /// </summary>
    public int MaxUploadBytes
    {
        get
        {
            if (int.TryParse(_config["Deploy:MaxUploadMb"], out int n) && n > 0) return n * 1024 * 1024;
            return 200 * 1024 * 1024;
        }
    }

    private readonly AppCatalogService _catalog;
    private readonly InstallJobService _jobs;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IDockerRuntimeService _docker;
    private readonly IConfiguration _config;
    private readonly ILogger<ImageDeployService> _logger;

    public ImageDeployService(AppCatalogService catalog,
                              InstallJobService jobs,
                              IServiceScopeFactory scopeFactory,
                              IDockerRuntimeService docker,
                              IConfiguration config,
                              ILogger<ImageDeployService> logger)
    {
        _catalog = catalog;
        _jobs = jobs;
        _scopeFactory = scopeFactory;
        _docker = docker;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Per-instance directory &lt;dataPath&gt;/deploy/&lt;instanceId&gt;, which holds history.json.
    /// </summary>
    private static string DeployRoot(string dataPath, string instanceId) =>
        Path.Combine(dataPath, "deploy", instanceId);

    /// <summary>
    /// The immutable tag changes with each second of the UTC time. The current tag is the same for
    /// every deploy of the instance.
    /// </summary>
    public static DeployTags BuildTags(string instanceId, DateTime utcNow)
    {
        string stamp = utcNow.ToString("yyyyMMdd-HHmmss");
        return new DeployTags(
            ImmutableTag: $"localhost/melnevex-deploy/{instanceId}:{stamp}",
            CurrentTag: $"localhost/melnevex-deploy/{instanceId}:current");
    }

    /// <summary>
    /// Tries an exact catalog lookup first. Otherwise it takes the first entry whose domain begins
    /// with the argument plus a dot, ignoring case, so "shop" matches a domain starting "shop.".
    /// Entries with a blank domain are skipped, and null means nothing matched.
    /// </summary>
    public static async Task<AppCatalogEntry?> ResolveInstanceAsync(AppCatalogService catalog, string instanceIdOrSubdomain)
    {
        if (await catalog.GetAsync(instanceIdOrSubdomain) is { } entry) return entry;
        var all = await catalog.ListAsync();
        return all.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Domain)
            && e.Domain.StartsWith(instanceIdOrSubdomain + ".", StringComparison.OrdinalIgnoreCase));
    }

    internal static string HistoryPath(string deployRoot) => Path.Combine(deployRoot, "history.json");

    /// <summary>
    /// A missing file, an unreadable file, malformed JSON or a JSON null all yield an empty list,
    /// so callers see them as no history.
    /// </summary>
    internal static List<DeployHistoryEntry> LoadHistory(string deployRoot)
    {
        string p = HistoryPath(deployRoot);
        if (!File.Exists(p)) return new();
        try
        {
            string json = File.ReadAllText(p);
            return JsonSerializer.Deserialize<List<DeployHistoryEntry>>(json) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Keeps the list newest first by inserting at index 0 and then trimming the tail. With
    /// maxEntries 10 and 10 stored entries, the 11th insert drops the oldest. It rewrites the whole
    /// file, and File.WriteAllText does not create deployRoot, so that directory must already
    /// exist.
    /// </summary>
    internal static List<DeployHistoryEntry> AppendHistory(string deployRoot, DeployHistoryEntry entry, int maxEntries)
    {
        var history = LoadHistory(deployRoot);
        history.Insert(0, entry);
        if (history.Count > maxEntries) history.RemoveRange(maxEntries, history.Count - maxEntries);
        File.WriteAllText(HistoryPath(deployRoot), JsonSerializer.Serialize(history, new JsonSerializerOptions { WriteIndented = true }));
        return history;
    }

    /// <summary>
    /// Checks run in a fixed order: resolve the target, confirm the tarball exists, run the
    /// concurrency guard, then build the tags. A blank Dockerfile path becomes "Dockerfile". Only
    /// the immutable tag goes into the payload; the current tag is returned to the caller alone.
    /// </summary>
    public async Task<(long JobId, DeployTags Tags)> EnqueueBuildAsync(
        string instanceIdOrSubdomain, string stagedTarballPath, string dockerfileRelativePath,
        CancellationToken ct = default)
    {
        var entry = await ResolveInstanceAsync(_catalog, instanceIdOrSubdomain)
            ?? throw new InvalidOperationException($"Unknown deploy target '{instanceIdOrSubdomain}' — no matching catalog entry.");

        if (!File.Exists(stagedTarballPath))
            throw new InvalidOperationException("Staged build context not found.");

        await GuardNoRunningDeployAsync(entry.InstanceId);

        var tags = BuildTags(entry.InstanceId, DateTime.UtcNow);
        var payload = JsonSerializer.Serialize(new DeployJobPayload(
            InstanceId: entry.InstanceId,
            TarballPath: stagedTarballPath,
            Dockerfile: string.IsNullOrWhiteSpace(dockerfileRelativePath) ? "Dockerfile" : dockerfileRelativePath,
            Tag: tags.ImmutableTag,
            Action: "build"));
        long jobId = await _jobs.EnqueueCommandAsync("DEPLOY_IMAGE_BUILD", payload, ct);
        return (jobId, tags);
    }

    /// <summary>
    /// history[0] is the latest recorded deploy, so history[1] is the rollback target, which is why
    /// two entries are required. The payload has no tarball or Dockerfile and is marked with Action
    /// "rollback".
    /// </summary>
    public async Task<long> EnqueueRollbackAsync(string instanceIdOrSubdomain, CancellationToken ct = default)
    {
        var entry = await ResolveInstanceAsync(_catalog, instanceIdOrSubdomain)
            ?? throw new InvalidOperationException($"Unknown deploy target '{instanceIdOrSubdomain}' — no matching catalog entry.");

        await GuardNoRunningDeployAsync(entry.InstanceId);

        // When MelneVex:DataPath is unset, "/data" is used here and in GetStatusAsync.
        string root = DeployRoot(_config["MelneVex:DataPath"] ?? "/data", entry.InstanceId);
        var history = LoadHistory(root);
        if (history.Count < 2)
            throw new InvalidOperationException("No previous deploy to roll back to — this instance has fewer than two recorded deploys.");

        string previousTag = history[1].Tag;
        var payload = JsonSerializer.Serialize(new DeployJobPayload(
            InstanceId: entry.InstanceId,
            TarballPath: null,
            Dockerfile: null,
            Tag: previousTag,
            Action: "rollback"));
        long jobId = await _jobs.EnqueueCommandAsync("DEPLOY_IMAGE_BUILD", payload, ct);
        return jobId;
    }

    /// <summary>
    /// Inspects only the 20 most recent jobs of this type. It throws if any of them is Pending or
    /// Running for the same instance, and names that job's id and status.
    /// </summary>
    private async Task GuardNoRunningDeployAsync(string instanceId)
    {
        var recent = await _jobs.ListRecentByTypeAsync("DEPLOY_IMAGE_BUILD", 20);
        var active = recent.FirstOrDefault(j =>
            (j.Status == "Pending" || j.Status == "Running") && PayloadInstanceId(j) == instanceId);
        if (active is not null)
            throw new InvalidOperationException($"A deploy (job {active.Id}, {active.Status}) is already in progress for this instance.");
    }

    /// <summary>
    /// A malformed payload yields null instead of throwing, so one bad job record cannot break the
    /// guard or the status lookup.
    /// </summary>
    private static string? PayloadInstanceId(DeploymentJob job)
    {
        try { return JsonSerializer.Deserialize<DeployJobPayload>(job.PayloadJson)?.InstanceId; }
        catch { return null; }
    }

    /// <summary>
    /// Overwrites CurrentImage on the catalog entry and saves it. It throws if the entry no longer
    /// exists.
    /// </summary>
    private async Task StampCurrentImageAsync(string instanceId, string tag)
    {
        var entry = await _catalog.GetAsync(instanceId)
            ?? throw new InvalidOperationException($"Catalog entry for '{instanceId}' disappeared mid-deploy.");
        entry.CurrentImage = tag;
        await _catalog.AddOrUpdateDeployedAsync(entry);
    }

    /// <summary>
    /// Returns null for an unknown target. LastDeploy is the head of the history, or null when
    /// there is none. The build fields come from the first job in the recent list whose payload
    /// names this instance.
    /// </summary>
    public async Task<DeployStatus?> GetStatusAsync(string instanceIdOrSubdomain)
    {
        var entry = await ResolveInstanceAsync(_catalog, instanceIdOrSubdomain);
        if (entry is null) return null;

        string root = DeployRoot(_config["MelneVex:DataPath"] ?? "/data", entry.InstanceId);
        var history = LoadHistory(root);

        var recent = await _jobs.ListRecentByTypeAsync("DEPLOY_IMAGE_BUILD", 20);
        var latest = recent.FirstOrDefault(j => PayloadInstanceId(j) == entry.InstanceId);

        return new DeployStatus(
            InstanceId: entry.InstanceId,
            AppId: entry.AppId,
            Domain: entry.Domain,
            State: entry.State,
            CurrentImage: entry.CurrentImage,
            LastDeploy: history.FirstOrDefault(),
            LatestJobId: latest?.Id,
            LatestJobStatus: latest?.Status);
    }

    /// <summary>
    /// Blank entry names are skipped. Only directory and regular-file entries are written; any
    /// other type, such as a link, throws and stops extraction. Files written before a throw stay
    /// on disk.
    /// </summary>
    internal static void ExtractTarGz(string tarGzPath, string destDir)
    {
        Directory.CreateDirectory(destDir);
        string destFull = Path.GetFullPath(destDir);

        using var file = File.OpenRead(tarGzPath);
        using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var tarReader = new TarReader(gzip, leaveOpen: false);

        TarEntry? entry;
        while ((entry = tarReader.GetNextEntry()) is not null)
        {
            string name = entry.Name;
            if (string.IsNullOrWhiteSpace(name)) continue;

            // Each entry must resolve strictly inside destDir. With destDir /d, the name "../etc"
            // resolves to /etc, which lacks the "/d/" prefix and is refused. A name "." resolves
            // to /d itself and is refused as well.
            string target = Path.GetFullPath(Path.Combine(destFull, name));
            if (!target.StartsWith(destFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidOperationException($"Refusing unsafe tar entry name '{name}' (escapes the build context).");

            switch (entry.EntryType)
            {
                case TarEntryType.Directory:
                    Directory.CreateDirectory(target);
                    break;
                case TarEntryType.RegularFile:
                    // A tar may list a file before its directory entry, so the parent directory is
                    // created here first.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // An entry with no data stream still produces a zero-length file.
                    using (Stream? dataStream = entry.DataStream)
                    using (FileStream output = File.Create(target))
                        dataStream?.CopyTo(output);
                    break;
                default:
                    throw new InvalidOperationException($"Refusing tar entry '{name}' of type {entry.EntryType}.");
            }
        }
    }
}
