/*
 * Works out where the platform .env file is so that callers can read values straight from the
 * file. The path is computed on every call, and the file itself is neither checked nor read here.
 */
using Microsoft.Extensions.Configuration;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Shared resolver for the platform .env file.
///
/// melnevex-platform does not see the env vars that live in .env because the
/// platform container is never restarted on env edits — restarting it would
/// kill the operator's session and trip the operational ban (see AGENTS.md).
/// CurrentValueFor reads the live container process (useless), so every place
/// that needs a .env value reads the file directly through this resolver.
///
/// Path resolution order:
///   1. ENV var MELNEVEX_ENV_FILE — explicit override (tests, custom layouts).
///   2. {MelneVex:DataPath}/.env   — live config, lives ON the data partition (M9.31).
///   3. /data/melnevex/.env        — defensive fallback; DataPath is always present in deployment.
///
/// DataPath comes from appsettings.json / MelneVex__DataPath, so this is fully
/// dockerized — no hardcoded host path, no ENV var baked into the image.
/// </summary>
public static class PlatformEnvFile
{
    /// <summary>
    /// Used when configuration is null or when MelneVex:DataPath is empty or whitespace.
    /// </summary>
    private const string DefaultDataPath = "/data/melnevex";

    /// <summary>
    /// ENV var name for explicit overrides of the .env path. Useful for unit
    /// tests that need to point at fixture files without touching the
    /// live-host file. Production should never set this — .env always lives
    /// under {MelneVex:DataPath}.
    /// </summary>
    public const string OverrideEnvVar = "MELNEVEX_ENV_FILE";

    public static string ResolvePath(IConfiguration? configuration = null)
    {
        var explicitPath = Environment.GetEnvironmentVariable(OverrideEnvVar);
        // Any non-empty value of the variable wins over configuration, and a relative value is
        // resolved against the process's current working directory.
        if (explicitPath is { Length: > 0 }) return Path.GetFullPath(explicitPath);

        var dataPath = configuration?["MelneVex:DataPath"];
        if (string.IsNullOrWhiteSpace(dataPath)) dataPath = DefaultDataPath;
        // With MelneVex:DataPath set to /srv/hub the result is /srv/hub/.env; with nothing
        // configured it is /data/melnevex/.env.
        return Path.Combine(dataPath, ".env");
    }
}
