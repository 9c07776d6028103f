/*
 * Produces the deployment's install id, resolves it once per PlatformInstallIdService instance and
 * caches it. A configured MelneVex:LicenseAuthorityInstallId wins; next comes a non-empty
 * .install-id file under {DataPath}/config; otherwise a newly generated id is written to that
 * file. PlatformInstallIdAdapter exposes the same value through IInstallIdProvider by delegating
 * every call.
 */
using System.IO;
using MelneVex.Licensing.Providers;
using Microsoft.Extensions.Configuration;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// MelneVex's own install_id — stable per deployment. This is the value the
/// license authority binds the platform host to (announce + ledger key), NOT
/// loopback. We generate a fresh one on first boot and persist it so the
/// same id survives container restarts.
///
/// Override via the MelneVex:LicenseAuthorityInstallId config key for
/// predetermined provisioning (tests, migration scripts, devtools seeding).
/// </summary>
public class PlatformInstallIdService
{
    private const string DefaultDataPath = "/data/melnevex";

    private readonly IConfiguration _configuration;
    private readonly string _persistPath;
    /// <summary>
    /// Holds the first result; once it is set, later calls return it without reading configuration
    /// or disk, even if either has changed.
    /// </summary>
    private string? _resolved;

    public PlatformInstallIdService(IConfiguration configuration)
    {
        _configuration = configuration;
        var dataPath = configuration["MelneVex:DataPath"];
        if (string.IsNullOrWhiteSpace(dataPath)) dataPath = DefaultDataPath;
        // With DataPath unset, the file is /data/melnevex/config/.install-id.
        _persistPath = Path.Combine(dataPath, "config", ".install-id");
    }

    public string GetInstallId()
    {
        if (_resolved is not null) return _resolved;

        // 1. Config takes precedence (predetermined provisioning)
        var configured = _configuration["MelneVex:LicenseAuthorityInstallId"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A configured id is trimmed and is never written to the persist file.
            _resolved = configured.Trim();
            return _resolved;
        }

        // 2. Persisted from earlier boot — keeps Release Token bound across restarts
        try
        {
            if (File.Exists(_persistPath))
            {
                // Surrounding whitespace or a trailing newline in the file is ignored; an empty or
                // whitespace-only file falls through to generating a new id, which overwrites it.
                var content = File.ReadAllText(_persistPath).Trim();
                if (!string.IsNullOrWhiteSpace(content))
                {
                    _resolved = content;
                    return _resolved;
                }
            }

            // 3. First boot — generate and persist (symmetric with MelneVex.Host's format)
            var generated = $"melnevex-{Guid.NewGuid().ToString("N")[..8]}";
            var dir = Path.GetDirectoryName(_persistPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // The stored id is "melnevex-" followed by the first 8 hex digits of a hyphen-free GUID,
            // for example melnevex-3f9a1c2e.
            File.WriteAllText(_persistPath, generated);
            _resolved = generated;
            return _resolved;
        }
        catch
        {
            // Persist failure shouldn't kill announce — fall back to an
            // in-memory generated value (won't survive restart).
            _resolved = $"melnevex-{Guid.NewGuid().ToString("N")[..8]}";
            // Any failure in the read, generate or write steps ends here; the id is still cached,
            // so it stays stable for this instance's lifetime but will differ after a restart.
            return _resolved;
        }
    }
}

/// <summary>
/// IInstallIdProvider implementation for MelneVex itself. Separate from the
/// SsoOptions.MelneVexProductKey path used by MelneVex.Host (which is a managed
/// child) — MelneVex.Host is a child of MelneVex itself, not a producer of
/// license-required work, so its own license is never blocked by its own
/// announce/heartbeat.
/// </summary>
public sealed class PlatformInstallIdAdapter : IInstallIdProvider
{
    private readonly PlatformInstallIdService _installIdService;

    public PlatformInstallIdAdapter(PlatformInstallIdService installIdService)
    {
        _installIdService = installIdService;
    }

    /// <summary>
    /// Pure delegation, so every adapter that shares one service instance returns the same cached
    /// id.
    /// </summary>
    public string GetInstallId() => _installIdService.GetInstallId();
}
