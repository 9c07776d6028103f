/*
 * Validates a role name and stores it in lowercase, so names that differ only in case compare
 * equal.
 */
using System.Text.RegularExpressions;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Roles;

/// <summary>
/// Value object representing a role name.
/// </summary>
public sealed class RoleName : ValueObject
{
    private static readonly Regex NameRegex = new(@"^[a-zA-Z0-9_\-\.]+$", RegexOptions.Compiled);
    private const int MinLength = 2;
    private const int MaxLength = 50;

    public string Value { get; private set; }

    private RoleName(string value)
    {
        // The checks run in order: blank text, then length 2 to 50 on the raw text, then the
        // character set; the first failure throws its own error code.
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainException("EMPTY_ROLE_NAME", "Role name cannot be empty.");
        
        if (value.Length < MinLength)
            throw new DomainException("ROLE_NAME_TOO_SHORT", $"Role name must be at least {MinLength} characters long.");
            
        if (value.Length > MaxLength)
            throw new DomainException("ROLE_NAME_TOO_LONG", $"Role name cannot exceed {MaxLength} characters.");
            
        if (!NameRegex.IsMatch(value))
            throw new DomainException("INVALID_ROLE_NAME_FORMAT", "Role name can only contain letters, numbers, underscores, hyphens, and dots.");

        // Lowercasing happens after validation and only ASCII characters are allowed, so the
        // length is unchanged: "Admin" becomes "admin".
        Value = value.ToLowerInvariant();
    }

    public static RoleName Of(string value) => new(value);

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;
}
