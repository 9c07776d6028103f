/*
 * Creates, lists, revokes and validates access keys. Only a lowercase SHA-256 hex hash of each
 * full token is stored. CreateAsync and ValidateAsync both hash through ComputeHash, so a token
 * matches only when both sides hash the exact same string. A key is usable while RevokedAt is null
 * and ExpiresAt is null or not yet passed. The revoke methods only set RevokedAt and
 * RevokedReason, and never delete rows.
 */
using System.Security.Cryptography;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Result returned by ApiKeyService.CreateAsync. The plain text secret is only
/// available here — once discarded, the caller (UI) has no way to retrieve it
/// again since the database only stores the SHA-256 hash.
/// </summary>
public class ApiKeyCreateResult
{
    public ApiKey Key { get; set; } = null!;

    /// <summary>Plain-text secret to show the user once. Never stored.</summary>
    public string PlainTextSecret { get; set; } = null!;
}

public class ApiKeyService
{
    private readonly MelneVexDbContext _db;
    private readonly ILogger<ApiKeyService> _logger;

    /// <summary>
    /// Default prefix for new keys. ValidateAsync accepts only tokens that start with this prefix
    /// or with UserPrefix.
    /// </summary>
    private const string Prefix = "ahk_";
    private const string UserPrefix = "ahcc_live_";

    public ApiKeyService(MelneVexDbContext db, ILogger<ApiKeyService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Revoked keys are left out unless asked for. Expired but unrevoked keys are still listed,
    /// because only RevokedAt is filtered.
    /// </summary>
    public async Task<List<ApiKey>> ListAsync(bool includeRevoked = false)
    {
        var query = _db.ApiKeys.AsNoTracking();
        if (!includeRevoked) query = query.Where(k => k.RevokedAt == null);
        return await query.OrderByDescending(k => k.CreatedAt).ToListAsync();
    }

    public async Task<List<ApiKey>> ListForUserAsync(Guid userId, bool includeRevoked = false)
    {
        var query = _db.ApiKeys.AsNoTracking().Where(k => k.CreatedByUserId == userId);
        if (!includeRevoked) query = query.Where(k => k.RevokedAt == null);
        return await query.OrderByDescending(k => k.CreatedAt).ToListAsync();
    }

    /// <summary>
    /// The name is trimmed and cut to 100 characters. A blank name throws before anything is
    /// generated. A custom keyPrefix is trimmed, and ValidateAsync later rejects tokens that start
    /// with neither known prefix. Blank customer fields are stored as null.
    /// </summary>
    public async Task<ApiKeyCreateResult> CreateAsync(string name, string? scopes = null, string? createdBy = null, TimeSpan? lifetime = null, string? customerEmail = null, string? customerName = null, string? company = null, Guid? createdByUserId = null, string? keyPrefix = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));
        name = name.Trim();
        if (name.Length > 100) name = name[..100];

        var prefixToUse = string.IsNullOrWhiteSpace(keyPrefix) ? Prefix : keyPrefix.Trim();

        // Generate 32 random bytes → base64url encoding = 43 chars, plus the prefix.
        var bytes = RandomNumberGenerator.GetBytes(32);
        var secret = Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", "");
        var plainText = prefixToUse + secret;

        var hash = ComputeHash(plainText);
        // With the default 4-character prefix, this keeps the prefix plus the first 8 secret
        // characters. It is stored so a key can be recognised without its secret.
        var keyPrefixDisplay = plainText[..Math.Min(12, plainText.Length)];

        var key = new ApiKey
        {
            Name = name,
            KeyHash = hash,
            KeyPrefix = keyPrefixDisplay,
            Scopes = scopes,
            CustomerEmail = string.IsNullOrWhiteSpace(customerEmail) ? null : customerEmail.Trim(),
            CustomerName  = string.IsNullOrWhiteSpace(customerName)  ? null : customerName.Trim(),
            Company       = string.IsNullOrWhiteSpace(company)       ? null : company.Trim(),
            CreatedBy = createdBy,
            CreatedByUserId = createdByUserId,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = lifetime.HasValue ? DateTime.UtcNow.Add(lifetime.Value) : null
        };

        _db.ApiKeys.Add(key);
        _logger.LogInformation(
            "ApiKeyService.CreateAsync: about to save. Name='{Name}', Prefix='{Prefix}', CreatedByUserId={UserId}, ExpiresAt={ExpiresAt:O}",
            key.Name, key.KeyPrefix, key.CreatedByUserId, key.ExpiresAt);

        int saved;
        try
        {
            // Save failures are logged with the database provider name and rethrown, so the caller
            // gets no result and no secret. key.Id is read only after a successful save.
            saved = await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ApiKeyService.CreateAsync: SaveChanges failed. Name='{Name}', CreatedByUserId={UserId}, Provider={Provider}",
                key.Name, key.CreatedByUserId, _db.Database.ProviderName);
            throw;
        }
        _logger.LogInformation(
            "ApiKeyService.CreateAsync: saved {RowCount} row(s), key Id={Id} (prefix: {Prefix})",
            saved, key.Id, keyPrefixDisplay);

        return new ApiKeyCreateResult { Key = key, PlainTextSecret = plainText };
    }

    /// <summary>
    /// Returns false for a missing or already revoked key. A second revoke therefore keeps the
    /// first RevokedAt and reason.
    /// </summary>
    public async Task<bool> RevokeAsync(int id, string? reason = null)
    {
        var key = await _db.ApiKeys.FindAsync(id);
        if (key is null || key.RevokedAt is not null) return false;

        key.RevokedAt = DateTime.UtcNow;
        key.RevokedReason = reason;
        await _db.SaveChangesAsync();

        _logger.LogInformation("API key revoked: {Name} (id={Id})", key.Name, id);
        return true;
    }

    /// <summary>
    /// Revoke a key only if the caller is the owner. Use from self-service UI:
    /// regular users can disable their own keys but not anyone else's.
    /// </summary>
    public async Task<bool> RevokeForUserAsync(int id, Guid userId, string? reason = null)
    {
        var key = await _db.ApiKeys.FindAsync(id);
        // A key with no CreatedByUserId never matches a user, so it can only be revoked through
        // RevokeAsync.
        if (key is null || key.CreatedByUserId != userId || key.RevokedAt is not null) return false;

        key.RevokedAt = DateTime.UtcNow;
        key.RevokedReason = reason;
        await _db.SaveChangesAsync();
        _logger.LogInformation("API key revoked by owner: {Name} (id={Id})", key.Name, id);
        return true;
    }

    /// <summary>
    /// Validate an api-token. Returns the key record if valid (not revoked, not expired),
    /// else null. Updates LastUsedAt on success.
    /// </summary>
    public async Task<ApiKey?> ValidateAsync(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return null;
        // Tokens without a known prefix are refused before any hashing or database lookup.
        if (!plainText.StartsWith(Prefix) && !plainText.StartsWith(UserPrefix)) return null;

        var hash = ComputeHash(plainText);
        var key = await _db.ApiKeys.AsNoTracking()
            .FirstOrDefaultAsync(k => k.KeyHash == hash);

        if (key is null) return null;
        if (key.RevokedAt is not null) return null;
        // The comparison is strict, so a key whose ExpiresAt equals the current time is still
        // accepted.
        if (key.ExpiresAt is not null && key.ExpiresAt.Value < DateTime.UtcNow) return null;

        // Awaited: the request-scoped context is disposed when the request ends, so an unawaited
        // LastUsedAt UPDATE never reached the database.
        await Task.Run(async () =>
        {
            try
            {
                // The key was read without tracking, so it is loaded again by Id through the
                // context to be tracked before LastUsedAt is changed and saved.
                var tracked = await _db.ApiKeys.FindAsync(key.Id);
                if (tracked is not null)
                {
                    tracked.LastUsedAt = DateTime.UtcNow;
                    await _db.SaveChangesAsync();
                }
            }
            catch { /* tolerate failures — auth still succeeded */ }
        });

        return key;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes. Changing the encoding or letter
    /// case here would stop every stored KeyHash from matching.
    /// </summary>
    private static string ComputeHash(string input)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(input);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
