/*
 * Answers one question for save flows: does a given key already appear as a live KEY=value line in
 * the .env file. It reads the file line by line on every call and looks only at key names, never
 * at values. It returns false rather than throwing when the name or path is missing or the file
 * cannot be read.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Guard the platform's own runtime properties against a blunt "merge over the
/// runtime .env" write. The melnevex container never re-reads .env after boot — its
/// own configuration source of truth is compose's literal env (see
/// <see cref="PlatformEnvFile"/> and the <c>melnevex.infra.md</c> compose convention).
/// A UI/API save that would stamp/overwrite one of these keys in the runtime .env
/// can never take effect (dead state) and the next boot keeps the compose default —
/// triple-confusion (operator types X, sees X in UI, restart silently restores Y).
///
/// <para>Scope is deliberately the platform's OWN properties only — a key that
/// belongs to an APP image (operator config a user app legitimately writes to .env,
/// read by its image at boot) is outside this guard's remit. The blocked set below
/// is derived from the settings that explicitly cite this rule:
/// EmailSettingsService ("belongs to env, not .env"), BaseDomainResolver &
/// DataDirectoryResolver ("2026-05-09 mini-incident — never let any melnevex flow
/// WRITE BASE_DOMAIN/DATA_PATH into .env"), DomainManagementService & ExposureRouting
/// ("domains are NOT managed by MelneVex … the compose file IS the source of truth");
/// and — the S8v9-08/09 sweep added ApiBase because SSO_API_URL keeps the compose
/// fallback (?? MelneVex:ApiBase) and PerInstanceSettingsService was already cited by
/// InstanceAppSettings as ".env is not" a per-instance-platform-property home —
/// and S8v10 pending#1 added DataPath: compose has no such env passthrough, so a
/// merge would seed an inert .env line (reads still serve appsettings.json) and
/// falsely imply the move takes effect with a container recreate). SmtpFromAddress
/// is blocked as the email redirect equivalent (EmailSettingsService).</para>
/// </summary>
public static class PlatformHostEnvGuard
{
    /// <summary>True when <paramref name="name"/> is already a live key in the
    /// melnevex container's .env file (exact key match, case-insensitive, comments and
    /// blank lines skipped). Guards the platform's own runtime properties against a
    /// blunt "merge over .env on save" that would stamp a dead, can-never-take-effect
    /// value in the wrong place (the container reads .env ONCE at boot). Keys that
    /// were never in .env return false — a SmtpUser that only exists in appsettings,
    /// and an SSO_API_URL that is an OPTIONAL override with a compose fallback
    /// (unlike the required compose-wired prod pair pinned by
    /// <c>PlatformHostEnvPinsTests</c>), can still be seeded by the admin UI.</summary>
    public static bool IsPlatformHostValue(string name, string? envFilePath)
    {
        // A blank name, a null or empty path, or a path with no file all count as "not a platform
        // value", so callers may save that key.
        if (string.IsNullOrWhiteSpace(name) ||
            string.IsNullOrEmpty(envFilePath) ||
            !File.Exists(envFilePath)) return false;

        // Only IOException and UnauthorizedAccessException are caught, and both map to false; any
        // other exception propagates.
        try
        {
            foreach (var line in File.ReadLines(envFilePath))
            {
                // Only leading whitespace is removed, so an indented "# KEY=1" is still skipped as
                // a comment and an indented "KEY=1" is still parsed.
                var trimmed = line.TrimStart();
                if (trimmed.StartsWith("#") || string.IsNullOrWhiteSpace(trimmed)) continue;
                var eq = trimmed.IndexOf('=');
                // eq == -1 means the line has no '=' at all, and eq == 0 means an empty key such
                // as "=value"; both kinds of line are skipped.
                if (eq <= 0) continue;
                // The key is the text before the first '=', trimmed, so "smtp_host = mail" matches
                // a name of SMTP_HOST; a line with an empty value such as "SMTP_HOST=" still
                // counts as present.
                if (string.Equals(trimmed[..eq].Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
