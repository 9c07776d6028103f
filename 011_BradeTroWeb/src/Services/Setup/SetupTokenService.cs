/*
 * Issues and checks a one-time setup token kept as a lowercase hex file in the data directory.
 * GetToken reuses the stored token or creates and saves a new one, IsValid compares a presented
 * value with it in constant time, and ClearToken deletes the file. It reads the same
 * MelneVex:DataPath setting and .setup-complete flag as FirstRunService, but falls back to a default
 * directory instead of throwing.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;

namespace BradeTro.Web.Services.Setup;

/// <summary>
/// One-time setup token gate for MelneVex Admin. Token comparison is constant-time.
///
/// Token file: {DataPath}/.setup-token (default /data/melnevex/.setup-token)
/// </summary>
public class SetupTokenService
{
    private readonly ILogger<SetupTokenService> _logger;
    private readonly string _dataDir;
    private readonly string _tokenPath;
    private readonly string _setupFlagPath;

    public SetupTokenService(
        ILogger<SetupTokenService> logger,
        IConfiguration config)
    {
        _logger = logger;
        // Use MelneVex:DataPath from appsettings.json
        _dataDir = config["MelneVex:DataPath"] ?? "/data/melnevex";
        _tokenPath = Path.Combine(_dataDir, ".setup-token");
        _setupFlagPath = Path.Combine(_dataDir, ".setup-complete");
    }

    public bool IsSetupComplete => File.Exists(_setupFlagPath);

    public string GetToken()
    {
        if (File.Exists(_tokenPath))
        {
            try
            {
                var token = File.ReadAllText(_tokenPath).Trim();
                // Contents shorter than 16 characters after trimming, including an empty file, are
                // treated as absent and replaced.
                if (token.Length >= 16) return token;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[SetupToken] Failed to read existing token, regenerating");
            }
        }

        // 32 random bytes become 64 lowercase hex characters.
        var generated = GenerateToken(32);
        try
        {
            Directory.CreateDirectory(_dataDir);
            using (var w = new StreamWriter(OwnerOnlyFile.Open(_tokenPath, FileMode.Create)))
                w.Write(generated);
            try
            {
                // Restricts the file to owner read and write; any failure, such as on Windows
                // where this call is unsupported, is ignored.
                File.SetUnixFileMode(_tokenPath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch { }
            _logger.LogInformation("[SetupToken] Generated setup token (install: https://admin.{{domain}}/setup?key={Token})", generated);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SetupToken] Failed to persist setup token");
        }

        // If saving failed, this token exists only for this call, and the next call generates a
        // different one.
        return generated;
    }

    public bool IsValid(string? presented)
    {
        if (string.IsNullOrWhiteSpace(presented)) return false;
        // GetToken may create the token file, so a validation attempt can generate the first
        // token.
        var expected = GetToken();
        if (string.IsNullOrEmpty(expected)) return false;
        // FixedTimeEquals returns false at once when lengths differ, so timing stays independent
        // of content only for equal-length inputs; the presented value is trimmed to match the
        // trimmed stored token.
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(presented.Trim()),
            System.Text.Encoding.UTF8.GetBytes(expected));
    }

    public void ClearToken()
    {
        try
        {
            if (File.Exists(_tokenPath)) File.Delete(_tokenPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SetupToken] Failed to clear setup token");
        }
    }

    private static string GenerateToken(int bytes)
    {
        var buffer = new byte[bytes];
        RandomNumberGenerator.Fill(buffer);
        return Convert.ToHexString(buffer).ToLowerInvariant();
    }
}
