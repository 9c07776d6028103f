/*
 * Issues HMAC-SHA256 signed access tokens and reads the user id back out of them, all with one
 * symmetric secret that the constructor resolves once. The secret comes from configuration when
 * set, otherwise from a key file under the data path, otherwise from a freshly generated key that
 * is written to that file for later starts. Refresh tokens are separate random strings, checked
 * here only for blankness and length, and nothing in this class stores them.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using MelneVex.Identity.Application.Common.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace MelneVex.Identity.Infrastructure.Security;

public class JwtTokenGenerator : ITokenGenerator
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<JwtTokenGenerator> _logger;
    private readonly string _secretKey;
    private readonly string _issuer;
    private readonly string _audience;
    private readonly int _accessTokenExpirationMinutes;

    // Persisted under the configured data path so the key survives
    // restarts. The file is created on first run when no explicit
    // Jwt:SecretKey is configured.
    internal const string PersistedKeyFileName = "jwt-secret.key";

    public JwtTokenGenerator(
        IConfiguration configuration,
        ILogger<JwtTokenGenerator> logger)
    {
        _configuration = configuration;
        _logger = logger;

        // _configuration and _logger are assigned first because the key lookup reads configuration
        // and logs through the logger.
        _secretKey = ResolveOrCreateSecretKey();
        _issuer = configuration["Jwt:Issuer"] ?? "MelneVex";
        _audience = configuration["Jwt:Audience"] ?? "MelneVex";
        // The nullable read lets an absent setting fall back to 60 minutes.
        _accessTokenExpirationMinutes = configuration.GetValue<int?>("Jwt:AccessTokenExpirationMinutes") ?? 60;
    }

    private string ResolveOrCreateSecretKey()
    {
        // A non-blank configured key wins and is used exactly as given, with no file access.
        var configured = _configuration["Jwt:SecretKey"];
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;

        var dataPath = _configuration["MelneVex:DataPath"] ?? "/data/melnevex";
        var keyFile = Path.Combine(dataPath, PersistedKeyFileName);

        try
        {
            if (File.Exists(keyFile))
            {
                // Surrounding whitespace such as a trailing newline is trimmed; a blank file falls
                // through to generating a new key, which then overwrites it.
                var persisted = File.ReadAllText(keyFile).Trim();
                if (!string.IsNullOrWhiteSpace(persisted))
                    return persisted;
            }
        }
        catch (Exception ex)
        {
            // A read failure is not fatal; control continues to generating a key and trying to
            // write the file.
            _logger.LogWarning(ex,
                "[JWT] Could not read persisted secret at {Path}; falling back to in-memory random key", keyFile);
        }

        var generated = GenerateSecureKey();

        try
        {
            Directory.CreateDirectory(dataPath);
            using (var w = new StreamWriter(new FileStream(keyFile, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite })))
                w.Write(generated);
            // A new file is created owner read/write; one that was there already is narrowed here.
            TryRestrictFilePermissions(keyFile);
            _logger.LogInformation(
                "[JWT] Jwt:SecretKey was not configured. Generated a new key and persisted it to {Path}. " +
                "Process restarts will reuse this key, so existing access tokens remain valid.", keyFile);
        }
        catch (Exception ex)
        {
            // If the write fails the in-memory key is still returned, so tokens work until the
            // process stops.
            _logger.LogWarning(ex,
                "[JWT] Could not persist generated secret to {Path}; using in-memory random key for this session. " +
                "All issued tokens will be invalidated on restart.", keyFile);
        }

        return generated;
    }

    private void TryRestrictFilePermissions(string path)
    {
        try
        {
            // UserRead | UserWrite = 0600. Best-effort on POSIX; Windows ACLs stay default.
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex)
        {
            // Failing to narrow permissions only logs at debug level; the key is still used.
            _logger.LogDebug(ex, "[JWT] Could not set restrictive permissions on {Path}", path);
        }
    }

    private static string GenerateSecureKey()
    {
        // 64 random bytes encode to an 88-character Base64 string, and that text itself becomes
        // the key material.
        var bytes = RandomNumberGenerator.GetBytes(64);
        return Convert.ToBase64String(bytes);
    }

    public string GenerateAccessToken(Guid userId, IEnumerable<string> roles, IEnumerable<string> claims)
    {
        // The key bytes are the UTF-8 bytes of the secret string, not its Base64-decoded value, so
        // a generated key yields 88 bytes of HMAC key.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_secretKey));
        var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        // A fresh jti makes each token distinct even for the same user within one second; iat is
        // Unix seconds typed as a 64-bit integer.
        var tokenClaims = new List<Claim>
        {
            new("sub", userId.ToString()),
            new("jti", Guid.NewGuid().ToString()),
            new("iat", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
        };

        foreach (var role in roles)
            tokenClaims.Add(new Claim("role", role));

        // Each entry of the claims argument becomes a permission claim.
        foreach (var claim in claims)
            tokenClaims.Add(new Claim("permission", claim));

        var token = new JwtSecurityToken(
            issuer: _issuer,
            audience: _audience,
            claims: tokenClaims,
            expires: DateTime.UtcNow.AddMinutes(_accessTokenExpirationMinutes),
            signingCredentials: credentials
        );

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    public string GenerateRefreshToken()
    {
        // Same 64-byte Base64 form as a generated signing key, giving an 88-character string.
        var bytes = RandomNumberGenerator.GetBytes(64);
        return Convert.ToBase64String(bytes);
    }

    public bool ValidateRefreshToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        // Any non-blank string of at least 64 characters returns true; an 88-character token from
        // GenerateRefreshToken passes, and the value is not looked up anywhere.
        if (token.Length < 64)
            return false;

        return true;
    }

    public Guid? GetUserIdFromToken(string token)
    {
        try
        {
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_secretKey));

            // Inbound claim mapping stays off, so the "sub" claim keeps its name.
            var tokenHandler = new JwtSecurityTokenHandler { MapInboundClaims = false };
            // Signature, issuer and audience must match this instance's settings, but lifetime is
            // not checked, so an expired token still yields its user id.
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = key,
                ValidateIssuer = true,
                ValidIssuer = _issuer,
                ValidateAudience = true,
                ValidAudience = _audience,
                ValidateLifetime = false,
                ClockSkew = TimeSpan.Zero
            };

            var principal = tokenHandler.ValidateToken(token, validationParameters, out _);
            var userIdClaim = principal.FindFirst("sub");

            // A missing sub claim or one that is not a GUID gives null, just as a failed
            // validation does through the catch.
            return userIdClaim != null && Guid.TryParse(userIdClaim.Value, out var userId)
                ? userId
                : null;
        }
        catch
        {
            return null;
        }
    }
}
