/*
 * Platform self-update as the admin console drives it. The running version comes from the entry
 * assembly. An update package (a zip holding a VERSION file, or named after its version) is staged
 * by extracting it under {DataPath}/updates/staged/<version> together with the package itself
 * (package.zip) and its SHA-256, against which the host checks it. Applying
 * writes the apply request that the platform host picks up (PlatformUpdateState); the host reports
 * its progress and history through the same folder, which status and history read back. No online
 * update feed is reachable, so a check compares the running version with the staged ones only.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>Result of an update check.</summary>
public sealed record UpdateCheckResult
{
    public string? CurrentVersion { get; init; }
    public string? LatestVersion { get; init; }
    public bool UpdateAvailable { get; init; }
    public string? ReleaseNotes { get; init; }
    public string? Note { get; init; }
    public DateTime CheckedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>State of the update pipeline; Progress is a percentage.</summary>
public sealed record UpdateProgressStatus
{
    public bool IsUpdating { get; init; }
    public string Stage { get; init; } = "idle";
    public string Message { get; init; } = "";
    public int Progress { get; init; }
}

/// <summary>One applied (or failed) update.</summary>
public sealed record UpdateHistoryItem(string FromVersion, string ToVersion, DateTime AppliedAt, string Status, string Message);

/// <summary>
/// Stages, applies and rolls back platform updates through the shared update-state folder.
/// </summary>
public sealed class UpdateService
{
    private const string VersionFileName = "VERSION";
    private const string ReleaseNotesFileName = "RELEASE_NOTES.md";
    private const string ChecksumFileName = "package.sha256";
    private const string PackageFileName = "package.zip";

    private readonly ILogger<UpdateService> _logger;
    private readonly string _stateDir;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UpdateService(IConfiguration configuration, ILogger<UpdateService> logger)
    {
        _logger = logger;
        _stateDir = configuration["MelneVex:DataPath"] ?? "/data";
    }

    public Task<string?> GetCurrentVersionAsync()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly;
        var version = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? asm.GetName().Version?.ToString();
        // Drop build metadata ("1.2.3+abcdef").
        var plus = version?.IndexOf('+') ?? -1;
        return Task.FromResult(plus > 0 ? version![..plus] : version);
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        var current = await GetCurrentVersionAsync();
        var latest = ListStagedVersions().FirstOrDefault();
        if (latest is null)
        {
            return new UpdateCheckResult
            {
                CurrentVersion = current,
                Note = "No update package staged. Upload an update package to stage it."
            };
        }

        var notesPath = Path.Combine(PlatformUpdateState.StagedDir(_stateDir, latest), ReleaseNotesFileName);
        return new UpdateCheckResult
        {
            CurrentVersion = current,
            LatestVersion = latest,
            UpdateAvailable = CompareVersions(latest, current) > 0,
            ReleaseNotes = File.Exists(notesPath) ? await File.ReadAllTextAsync(notesPath) : null,
            Note = "Staged package"
        };
    }

    /// <summary>Applies the newest staged package.</summary>
    public Task<UpdateProgressStatus> ApplyUpdateAsync() => ApplyStagedAsync();

    public async Task<UpdateProgressStatus> GetStatusAsync()
    {
        var progress = await PlatformUpdateState.ReadProgressAsync(_stateDir);
        if (progress is null) return new UpdateProgressStatus();
        return new UpdateProgressStatus
        {
            IsUpdating = !progress.IsTerminal,
            Stage = progress.Stage,
            Message = progress.Message,
            Progress = progress.IsTerminal ? 100 : StageProgress(progress.Stage)
        };
    }

    /// <summary>
    /// Extracts an uploaded zip package into the staged folder of its version. The version comes
    /// from the package's VERSION file, else from the file name ("...-v1.2.3.zip").
    /// </summary>
    public async Task<UpdateProgressStatus> StageFromFileAsync(Stream package, string fileName)
    {
        await _gate.WaitAsync();
        var tmp = Path.Combine(Path.GetTempPath(), $"melnevex-update-{Guid.NewGuid():N}.zip");
        try
        {
            await using (var file = File.Create(tmp))
                await package.CopyToAsync(file);

            string sha;
            await using (var read = File.OpenRead(tmp))
                sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(read));

            string? version;
            try
            {
                using var zip = ZipFile.OpenRead(tmp);
                var entry = zip.Entries.FirstOrDefault(e => e.FullName == VersionFileName);
                if (entry is not null)
                {
                    using var reader = new StreamReader(entry.Open());
                    version = (await reader.ReadToEndAsync()).Trim();
                }
                else
                {
                    version = VersionFromFileName(fileName);
                }
            }
            catch (InvalidDataException)
            {
                return Failed("stage", $"{fileName} is not a zip package");
            }

            if (string.IsNullOrEmpty(version) || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || version.Contains(".."))
                return Failed("stage", $"Could not tell the version of {fileName}; add a VERSION file to the package");

            var staged = PlatformUpdateState.StagedDir(_stateDir, version);
            if (Directory.Exists(staged)) Directory.Delete(staged, recursive: true);
            Directory.CreateDirectory(staged);
            // ExtractToDirectory refuses entries that would land outside the target.
            ZipFile.ExtractToDirectory(tmp, staged);
            File.Move(tmp, Path.Combine(staged, PackageFileName), overwrite: true);
            await File.WriteAllTextAsync(Path.Combine(staged, ChecksumFileName), sha);

            _logger.LogInformation("[Update] Staged {Version} from {File} (sha256 {Sha})", version, fileName, sha);
            return new UpdateProgressStatus { Stage = "staged", Message = $"Version {version} staged", Progress = 0 };
        }
        finally
        {
            try { File.Delete(tmp); } catch (IOException) { }
            _gate.Release();
        }
    }

    /// <summary>Requests the host to apply the newest staged version.</summary>
    public async Task<UpdateProgressStatus> ApplyStagedAsync()
    {
        var version = ListStagedVersions().FirstOrDefault();
        if (version is null) return Failed("apply", "No update package is staged");
        return await RequestApplyAsync(version, "apply");
    }

    /// <summary>
    /// Requests the host to go back to the version that the last successful update replaced,
    /// when that version's package is still staged.
    /// </summary>
    public async Task<UpdateProgressStatus> RollbackAsync()
    {
        var history = await PlatformUpdateState.ReadHistoryAsync(_stateDir);
        var last = history.FirstOrDefault(h => h.Status.Equals("success", StringComparison.OrdinalIgnoreCase));
        if (last is null) return Failed("rollback", "No applied update to roll back");
        if (!Directory.Exists(PlatformUpdateState.StagedDir(_stateDir, last.FromVersion)))
            return Failed("rollback", $"The package of version {last.FromVersion} is no longer staged");
        return await RequestApplyAsync(last.FromVersion, "rollback");
    }

    public async Task<List<UpdateHistoryItem>> GetUpdateHistoryAsync()
    {
        var history = await PlatformUpdateState.ReadHistoryAsync(_stateDir);
        return history.Select(h => new UpdateHistoryItem(h.FromVersion, h.ToVersion, h.AppliedAtUtc, h.Status, h.Message)).ToList();
    }

    // ------------------------------------------------------------------ helpers

    private async Task<UpdateProgressStatus> RequestApplyAsync(string version, string triggeredBy)
    {
        var running = await GetStatusAsync();
        if (running.IsUpdating)
            return running with { Message = "An update is already running" };

        var payload = PlatformUpdateState.StagedDir(_stateDir, version);
        var shaPath = Path.Combine(payload, ChecksumFileName);
        var now = DateTime.UtcNow;
        await PlatformUpdateState.WriteRequestAsync(_stateDir, new PlatformUpdateRequest
        {
            Version = version,
            PayloadDir = payload,
            ExpectedSha256 = File.Exists(shaPath) ? (await File.ReadAllTextAsync(shaPath)).Trim() : null,
            TriggeredBy = triggeredBy,
            TriggeredAtUtc = now
        });
        await PlatformUpdateState.WriteProgressAsync(_stateDir, new PlatformUpdateProgress
        {
            Stage = "requested",
            Message = $"Waiting for the platform host to apply {version}",
            Version = version,
            StartedAtUtc = now,
            UpdatedAtUtc = now
        });
        _logger.LogInformation("[Update] {Action} of {Version} requested", triggeredBy, version);
        return new UpdateProgressStatus
        {
            IsUpdating = true,
            Stage = "requested",
            Message = $"Update to {version} requested",
            Progress = StageProgress("requested")
        };
    }

    /// <summary>Staged versions, newest first.</summary>
    private List<string> ListStagedVersions()
    {
        var root = Path.Combine(PlatformUpdateState.UpdatesDir(_stateDir), "staged");
        if (!Directory.Exists(root)) return [];
        var versions = Directory.GetDirectories(root).Select(Path.GetFileName).OfType<string>().ToList();
        versions.Sort((a, b) => CompareVersions(b, a));
        return versions;
    }

    internal static int CompareVersions(string? a, string? b)
    {
        static Version? Parse(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim().TrimStart('v', 'V');
            var dash = v.IndexOfAny(['-', '+']);
            if (dash > 0) v = v[..dash];
            return Version.TryParse(v.Contains('.') ? v : v + ".0", out var parsed) ? parsed : null;
        }
        var (pa, pb) = (Parse(a), Parse(b));
        if (pa is null || pb is null) return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        return pa.CompareTo(pb);
    }

    internal static string? VersionFromFileName(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName ?? "");
        var m = System.Text.RegularExpressions.Regex.Match(name, @"v?(\d+(\.\d+){1,3}([-.][0-9A-Za-z]+)*)$");
        return m.Success ? m.Value : null;
    }

    private static int StageProgress(string stage) => stage switch
    {
        "requested" => 5,
        "verifying" => 20,
        "installing" => 50,
        "restarting" => 80,
        _ => 10
    };

    private static UpdateProgressStatus Failed(string stage, string message)
        => new() { Stage = stage + "-failed", Message = message };
}
