/*
 * Keeps first-run state in files under the configured data directory, with nothing cached in
 * memory. A .setup-complete flag file marks setup as done, and local-admin.json holds the admin
 * username, a BCrypt hash and a temporary plaintext password. CreateLocalAdmin generates or reuses
 * those credentials, and ValidateLocalAdmin checks a login against the stored hash. CompleteSetup
 * writes the flag, deletes the setup token file and blanks the plaintext password. ResetSetup
 * deletes the flag and the credentials to bring back first-run mode.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace BradeTro.Web.Services.Setup;

/// <summary>
/// Manages first-run setup state for MelneVex Admin.
/// Tracks setup completion and manages local admin credentials.
/// </summary>
public class FirstRunService
{
    private readonly ILogger<FirstRunService> _logger;
    private readonly string _dataDir;
    /// <summary>
    /// Only the existence of this file matters; its content, a UTC timestamp, is never read.
    /// </summary>
    private readonly string _setupFlagPath;
    private readonly string _localAdminPath;

    public FirstRunService(
        ILogger<FirstRunService> logger,
        IConfiguration config)
    {
        _logger = logger;
        // Fail closed on missing DataPath.
        var configured = config["MelneVex:DataPath"];
        // Whitespace-only counts as missing, so construction throws and nothing that depends on
        // this service can be created.
        if (string.IsNullOrWhiteSpace(configured))
        {
            const string msg =
                "MelneVex:DataPath is not configured in appsettings.json. "
                + "This must be set to the canonical data directory (e.g. /data/melnevex). "
                + "Contact your IT administrator.";
            _logger.LogCritical(msg);
            throw new InvalidOperationException(msg);
        }
        _dataDir = configured;
        _setupFlagPath = Path.Combine(_dataDir, ".setup-complete");
        _localAdminPath = Path.Combine(_dataDir, "local-admin.json");

        _logger.LogInformation("FirstRunService: dataDir={DataDir}", _dataDir);
    }

    /// <summary>
    /// Checked on disk at every access, so deleting the flag file switches back to first-run mode
    /// at once.
    /// </summary>
    public bool IsSetupComplete => File.Exists(_setupFlagPath);

    public bool IsFirstRun => !IsSetupComplete;

    /// <summary>
    /// Local login is allowed only while the setup flag file is absent.
    /// </summary>
    public bool UseLocalAuth => IsFirstRun;

    /// <summary>
    /// Returns null when the file is missing, unreadable or holds invalid JSON; a file holding the
    /// JSON literal null also yields null.
    /// </summary>
    public LocalAdminCredentials? GetLocalAdminCredentials()
    {
        if (!File.Exists(_localAdminPath))
            return null;

        try
        {
            var json = File.ReadAllText(_localAdminPath);
            return JsonSerializer.Deserialize<LocalAdminCredentials>(json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read local admin credentials from {Path}", _localAdminPath);
            return null;
        }
    }

    /// <summary>
    /// Creates (or regenerates) the local admin credentials. If existing
    /// credentials are found and already have a plainPassword present,
    /// returns those. Otherwise a fresh random password is generated.
    /// </summary>
    public LocalAdminCredentials CreateLocalAdmin()
    {
        var existing = GetLocalAdminCredentials();
        // While the plaintext is still on disk, repeated calls return the same password instead of
        // rotating it.
        if (existing is not null && !string.IsNullOrEmpty(existing.PlainPassword))
        {
            _logger.LogInformation("Local admin credentials already exist — returning existing");
            return existing;
        }

        // Once CompleteSetup has blanked the plaintext, a new password is made but the username
        // and CreatedAt carry over. With no readable file, the username is "admin" and CreatedAt
        // is the current time.
        var username = existing?.Username ?? "admin";
        var plainPassword = GenerateSecurePassword();
        // BCrypt embeds its random salt in the hash, so Verify needs only the stored string.
        var passwordHash = BCrypt.Net.BCrypt.HashPassword(plainPassword);

        var credentials = new LocalAdminCredentials
        {
            Username = username,
            PasswordHash = passwordHash,
            PlainPassword = plainPassword,
            CreatedAt = existing?.CreatedAt ?? DateTime.UtcNow
        };

        Directory.CreateDirectory(_dataDir);

        var json = JsonSerializer.Serialize(credentials);
        // Overwrites the whole file, and the plaintext sits beside the hash until CompleteSetup
        // clears it.
        File.WriteAllText(_localAdminPath, json);

        if (existing is null)
        {
            _logger.LogInformation("Local admin account created for first-run setup");
        }
        else
        {
            _logger.LogInformation("Local admin password regenerated (previous plaintext was cleared by CompleteSetup)");
        }
        return credentials;
    }

    public bool ValidateLocalAdmin(string username, string password)
    {
        var credentials = GetLocalAdminCredentials();
        if (credentials is null)
            return false;

        // Ordinal, case-sensitive comparison: "Admin" does not match "admin".
        if (username != credentials.Username)
            return false;

        return BCrypt.Net.BCrypt.Verify(password, credentials.PasswordHash);
    }

    public void CompleteSetup()
    {
        Directory.CreateDirectory(_dataDir);
        // The flag is written first, so setup counts as complete even if either cleanup step below
        // fails; those failures are only logged.
        File.WriteAllText(_setupFlagPath, DateTime.UtcNow.ToString("O"));

        // Clear the setup token so /setup can never be re-entered.
        try
        {
            // Same file that SetupTokenService reads; it is deleted here directly without going
            // through that service.
            var tokenPath = Path.Combine(_dataDir, ".setup-token");
            if (File.Exists(tokenPath)) File.Delete(tokenPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear setup token after completion (non-critical)");
        }

        // Clear the plain-text admin password. The credentials file is kept
        // for username + password_hash metadata, but the plainPassword field
        // must not linger on disk after first-run setup.
        try
        {
            var existing = GetLocalAdminCredentials();
            // When the plaintext is already blank, the file is not rewritten.
            if (existing != null && !string.IsNullOrEmpty(existing.PlainPassword))
            {
                existing.PlainPassword = "";
                var json = JsonSerializer.Serialize(existing);
                File.WriteAllText(_localAdminPath, json);
                _logger.LogInformation("Plain-text admin password cleared after setup completion");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear plain-text password (non-critical)");
        }

        _logger.LogInformation("First-run setup completed");
    }

    /// <summary>
    /// Leaves .setup-token in place; the next CreateLocalAdmin starts over with username "admin"
    /// and a new CreatedAt.
    /// </summary>
    public void ResetSetup()
    {
        if (File.Exists(_setupFlagPath))
            File.Delete(_setupFlagPath);
        if (File.Exists(_localAdminPath))
            File.Delete(_localAdminPath);
        _logger.LogWarning("Setup reset - first-run mode reactivated");
    }

    /// <summary>
    /// Draws from a 56-character alphabet that omits I, O, l, o, 0 and 1. Each random byte picks an
    /// index by modulo, so byte 200 gives index 200 % 56 = 32.
    /// </summary>
    private static string GenerateSecurePassword(int length = 16)
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        var bytes = new byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
    }
}

/// <summary>
/// Serialized with default System.Text.Json options, so property names go to the file exactly as
/// declared.
/// </summary>
public class LocalAdminCredentials
{
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    /// <summary>
    /// Plain-text password — kept in the credentials file until
    /// FirstRunService.CompleteSetup() clears it.
    /// </summary>
    public string PlainPassword { get; set; } = "";
    /// <summary>
    /// Kept across password regenerations, so it records when the account was first created.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
