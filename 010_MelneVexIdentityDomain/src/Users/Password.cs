/*
 * Holds a stored password as a hash plus an optional salt, together with the length and character
 * rules a new plain-text password must pass. Create and CreateRaw both run
 * ValidatePasswordStrength before hashing, so a rejected password is never hashed. Create hands
 * hashing to an IPasswordHasher, while CreateRaw uses SHA-256 directly and leaves Salt null.
 * FromHash rebuilds an instance from stored values without any strength check. Verify passes the
 * stored hash and salt back to the hasher, and equality looks at Hash alone.
 */
using MelneVex.Identity.Domain.Common;
using System.Text;
using System.Security.Cryptography;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Password configuration options
/// </summary>
public class PasswordOptions
{
    public int MinLength { get; set; } = 12;
    public int MaxLength { get; set; } = 128;
    public bool RequireUppercase { get; set; } = false;
    public bool RequireLowercase { get; set; } = false;
    public bool RequireDigit { get; set; } = false;
    public bool RequireSpecialCharacter { get; set; } = false;
    public string SpecialCharacters { get; set; } = "!@#$%^&*()_+-=[]{}|;:,.<>?";

    /// <summary>
    /// Returns a new instance on each access with the same values as the property initializers, so
    /// only the 12 to 128 length range is enforced, and a caller that changes it affects only its
    /// own copy.
    /// </summary>
    public static PasswordOptions Default => new()
    {
        MinLength = 12,
        MaxLength = 128,
        RequireUppercase = false,
        RequireLowercase = false,
        RequireDigit = false,
        RequireSpecialCharacter = false
    };
}

/// <summary>
/// Password value object with hashing
/// </summary>
public sealed class Password : ValueObject
{
    public string Hash { get; private set; }
    public string? Salt { get; private set; }

    private Password(string hash, string? salt = null, bool allowEmptyHash = false)
    {
        // Blank hashes are rejected except the exact empty string when allowEmptyHash is set, so
        // FromHash("") succeeds while FromHash("  ") throws.
        if (string.IsNullOrWhiteSpace(hash) && !(allowEmptyHash && hash == string.Empty))
            throw new DomainException("EMPTY_PASSWORD_HASH", "Password hash cannot be empty.");

        Hash = hash;
        Salt = salt;
    }

    /// <summary>
    /// Creates a password from an existing hash (for loading from database/LDAP)
    /// </summary>
    public static Password FromHash(string hash, string? salt = null) => new(hash, salt, allowEmptyHash: true);

    public static Password Create(
        string plainPassword,
        IPasswordHasher hasher,
        PasswordOptions? options = null
    )
    {
        ValidatePasswordStrength(plainPassword, options ?? PasswordOptions.Default);
        var (hash, salt) = hasher.Hash(plainPassword);
        return new Password(hash, salt);
    }

    /// <summary>
    /// Creates a password by hashing it with SHA256 (simple implementation).
    /// </summary>
    public static Password CreateRaw(string plainPassword, PasswordOptions? options = null)
    {
        ValidatePasswordStrength(plainPassword, options ?? PasswordOptions.Default);
        // The UTF-8 bytes are hashed and Base64-encoded, which gives a 44-character string, and no
        // salt is stored.
        var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(plainPassword)));
        return new Password(hash, null);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so an 11-character password with
    /// no digit under MinLength 12 reports PASSWORD_TOO_SHORT, not PASSWORD_NO_DIGIT. Length counts
    /// UTF-16 chars.
    /// </summary>
    public static void ValidatePasswordStrength(string password, PasswordOptions options)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new DomainException("EMPTY_PASSWORD", "Password cannot be empty.");

        if (password.Length < options.MinLength)
            throw new DomainException(
                "PASSWORD_TOO_SHORT",
                $"Password must be at least {options.MinLength} characters long."
            );

        if (password.Length > options.MaxLength)
            throw new DomainException(
                "PASSWORD_TOO_LONG",
                $"Password cannot exceed {options.MaxLength} characters."
            );

        if (options.RequireUppercase && !password.Any(char.IsUpper))
            throw new DomainException(
                "PASSWORD_NO_UPPERCASE",
                "Password must contain at least one uppercase letter."
            );

        if (options.RequireLowercase && !password.Any(char.IsLower))
            throw new DomainException(
                "PASSWORD_NO_LOWERCASE",
                "Password must contain at least one lowercase letter."
            );

        if (options.RequireDigit && !password.Any(char.IsDigit))
            throw new DomainException(
                "PASSWORD_NO_DIGIT",
                "Password must contain at least one digit."
            );

        // When SpecialCharacters is null or empty, the special-character rule is skipped even if
        // RequireSpecialCharacter is set.
        if (options.RequireSpecialCharacter && !string.IsNullOrEmpty(options.SpecialCharacters))
        {
            var hasSpecial = password.Any(c => options.SpecialCharacters.Contains(c));
            if (!hasSpecial)
                throw new DomainException(
                    "PASSWORD_NO_SPECIAL",
                    $"Password must contain at least one special character ({options.SpecialCharacters})."
                );
        }
    }

    public bool Verify(string plainPassword, IPasswordHasher hasher)
    {
        return hasher.Verify(plainPassword, Hash, Salt);
    }

    /// <summary>
    /// Salt is left out, so two instances with the same hash but different salts compare equal.
    /// </summary>
    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Hash;
    }

    public override string ToString() => "***";
}
