/*
 * Fills in the platform's NATS connection settings at boot. It merges three sources per key, saves
 * the merged values into a KEY=value env file and then copies them into the live configuration.
 * Ensure only gates on the operating system, while EnsureBody does the work. The env file is read
 * twice: first into a map of non-empty assignments, then as a line list that is edited in place
 * and rewritten whole only when something was added or filled.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Self-wires the platform's own NATS client (URL, user, password) into the
/// platform env file on boot when the running configuration carries no
/// NATS URL.
///
/// For each key the value is taken from the running configuration first,
/// then from the env file, and only then from a canonical value: the
/// bundled service URL, the fixed <c>melnevex</c> user, and the admin password
/// resolved (or minted once) by <see cref="PlatformSecrets"/> — the same
/// value the conf writer renders into <c>nats-server.conf</c>.
///
/// Idempotent: only keys that are missing or empty in the env file are
/// written; the file is left untouched when it already carries all three.
/// The resolved values are also set on the live configuration. Never throws
/// into startup: any failure is logged and swallowed.
/// </summary>
public static class NatsClientSelfWiring
{
    /// <summary>
    /// The canonical container-local NATS client URL — the service name in
    /// the standard bundled install's compose stack.
    /// </summary>
    public const string CanonicalNatsUrl = "nats://melnevex-nats:4222";
    private const string UrlKey = "NATS:Url";
    private const string UserKey = "NATS:User";
    private const string PasswordKey = "NATS:Password";

    /// <summary>
    /// Pairs each env-file variable with its configuration key, where the double underscore is the
    /// environment-variable spelling of the colon separator. This order is also the order in which
    /// missing lines are appended.
    /// </summary>
    private static readonly (string EnvKey, string ConfigKey)[] Keys =
    [
        ("NATS__Url", UrlKey),
        ("NATS__User", UserKey),
        ("NATS__Password", PasswordKey),
    ];

    /// <summary>
    /// Platform-only: on a non-Linux host (e.g. a dev box) this is inert.
    /// </summary>
    public static void Ensure(IConfiguration configuration, ILoggerFactory? loggerFactory = null)
    {
        if (!OperatingSystem.IsLinux())
            return;
        EnsureBody(configuration, loggerFactory);
    }

    internal static void EnsureBody(IConfiguration configuration, ILoggerFactory? loggerFactory = null)
    {
        var logger = loggerFactory?.CreateLogger("NatsSelfWiring");
        try
        {
            // A present URL alone stops all work, even if user or password are empty, so neither
            // the file nor the configuration is touched.
            if (!string.IsNullOrWhiteSpace(configuration[UrlKey]))
            {
                logger?.LogDebug("[NatsSelfWiring] {Key} already configured — nothing to wire.", UrlKey);
                return;
            }
            var path = PlatformEnvFile.ResolvePath(configuration);

            // The env file's non-empty assignments.
            var fileKeys = new Dictionary<string, string>(StringComparer.Ordinal);
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    // Splits at the first '=' only, so a value containing '=' keeps its tail.
                    // Lines without '=' are ignored, and a later duplicate key overwrites an
                    // earlier one.
                    var parts = line.Split('=', 2);
                    if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1]))
                        fileKeys[parts[0].Trim()] = parts[1].Trim();
                }
            }

            // The password has no canonical value — resolved, or minted once, by PlatformSecrets.
            var adminPassword = PlatformSecrets.ResolveNatsAdminPassword(configuration, logger);

            var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            var changed = false;
            foreach (var (envKey, configKey) in Keys)
            {
                var configured = configuration[configKey];
                var fromFile = fileKeys.GetValueOrDefault(envKey);

                // Example: the configuration has no user and the file has NATS__User=svc, so the
                // value is svc; with neither, it is melnevex. The password fallback above is
                // resolved even when it goes unused.
                string value;
                if (!string.IsNullOrWhiteSpace(configured))
                    value = configured;      // set in this process
                else if (!string.IsNullOrWhiteSpace(fromFile))
                    value = fromFile;        // from the env file
                else
                    value = envKey switch
                    {
                        "NATS__Url" => CanonicalNatsUrl,
                        "NATS__User" => "melnevex",
                        _ => adminPassword,
                    };
                resolved[envKey] = value;

                // Write the key into the file only where it is missing or
                // empty; every other line stays as it is.
                var idx = lines.FindIndex(l =>
                {
                    var sp = l.Split('=', 2);
                    return sp.Length == 2 && sp[0].Trim() == envKey;
                });
                if (idx >= 0)
                {
                    // A matching line is rewritten only when its value is blank, so 'NATS__User='
                    // becomes 'NATS__User=melnevex'. A line that already holds a value stays as it
                    // is, even if the configuration resolved a different one.
                    if (string.IsNullOrWhiteSpace(lines[idx].Split('=', 2)[1]))
                    {
                        lines[idx] = envKey + "=" + value;
                        changed = true;
                    }
                }
                else
                {
                    lines.Add(envKey + "=" + value);
                    changed = true;
                }
            }
            // Writing only on a change is what leaves the file alone on later boots. The directory
            // is created first so a fresh data path works.
            if (changed)
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(path, lines);
                logger?.LogInformation(
                    "[NatsSelfWiring] wired the NATS client into {EnvFile} (url, user, password) — was previously unwired",
                    path);
            }
            // Only blank configuration keys are set, so process values win. This step also runs
            // when the file was unchanged.
            foreach (var (envKey, configKey) in Keys)
                if (string.IsNullOrWhiteSpace(configuration[configKey]))
                    configuration[configKey] = resolved[envKey];
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex,
                "[NatsSelfWiring] failed to wire the NATS client (non-fatal) — the platform event streams will stay unprovisioned until this succeeds");
        }
    }
}
