/*
 * Supplies one install id per process for license binding. It prefers configuration, then a
 * persisted file, and otherwise generates a fresh value. The first answer is stored in _resolved
 * and returned on every later call, so the file is only touched on the first call.
 */
using Microsoft.Extensions.Configuration;

namespace MelneVex.Licensing.Providers;

/// <summary>
/// Resolves the stable install id for this machine.
///
/// Resolution order:
///   1. <c>MelneVex:LicenseAuthorityInstallId</c> configuration (env var
///      <c>MelneVex__LicenseAuthorityInstallId</c>) — explicit override wins so
///      ops can pin the install id post-migration.
///   2. Persisted id at <c>{MelneVex:DataPath}/config/.install-id</c>, so an
///      existing identity is reused instead of minting a new one.
///   3. Otherwise a new id is generated and written to that file. If the file
///      cannot be read or written (e.g. read-only volume), a new id is used
///      that is process-local.
///
/// Cached for the lifetime of the process — restarting the process is the
/// only way to re-read after a deliberate id change.
/// </summary>
public class ConfigurationInstallIdProvider : IInstallIdProvider
{
    private const string DefaultDataPath = "/data/melnevex";

    private readonly IConfiguration _configuration;
    private readonly string _persistPath;
    private string? _resolved;

    public ConfigurationInstallIdProvider(IConfiguration configuration)
    {
        _configuration = configuration;
        var dataPath = configuration["MelneVex:DataPath"];
        if (string.IsNullOrWhiteSpace(dataPath)) dataPath = DefaultDataPath;
        // With no DataPath configured, the file lives at /data/melnevex/config/.install-id.
        _persistPath = Path.Combine(dataPath, "config", ".install-id");
    }

    public string GetInstallId()
    {
        if (_resolved is not null) return _resolved!;

        var fromConfig = _configuration["MelneVex:LicenseAuthorityInstallId"];
        if (!string.IsNullOrWhiteSpace(fromConfig))
        {
            _resolved = fromConfig.Trim();
            return _resolved!;
        }

        try
        {
            if (File.Exists(_persistPath))
            {
                var existing = File.ReadAllText(_persistPath).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    _resolved = existing;
                    return _resolved!;
                }
            }

            // Ids take the form "melnevex-" plus the first 8 of the GUID's 32 hex digits, e.g.
            // "melnevex-3f9c2a1b". An empty or whitespace-only file falls through to here and is
            // overwritten.
            var generated = "melnevex-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var dir = Path.GetDirectoryName(_persistPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(_persistPath, generated);
            _resolved = generated;
            return _resolved!;
        }
        catch
        {
            // Any read or write error gives an id that is never persisted. A restart can then
            // produce a different id, and a license bound to the earlier id no longer matches.
            _resolved = "melnevex-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return _resolved!;
        }
    }
}
