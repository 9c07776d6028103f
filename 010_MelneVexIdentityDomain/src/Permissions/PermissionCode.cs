/*
 * Validates a permission code: it must be non-blank, 2 to 100 characters long, and made only of
 * lowercase ASCII letters, digits, underscores, hyphens and dots.
 */
using System.Text.RegularExpressions;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Permissions;

/// <summary>
/// Value object representing a permission code.
/// </summary>
public sealed class PermissionCode : ValueObject
{
    private static readonly Regex CodeRegex = new(@"^[a-z0-9_\-\.]+$", RegexOptions.Compiled);
    private const int MinLength = 2;
    private const int MaxLength = 100;

    public string Value { get; private set; }

    private PermissionCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainException("EMPTY_PERMISSION_CODE", "Permission code cannot be empty.");
        
        if (value.Length < MinLength)
            throw new DomainException("PERMISSION_CODE_TOO_SHORT", $"Permission code must be at least {MinLength} characters long.");
            
        if (value.Length > MaxLength)
            throw new DomainException("PERMISSION_CODE_TOO_LONG", $"Permission code cannot exceed {MaxLength} characters.");
            
        // The pattern has no uppercase range, so "Orders.Read" fails here with
        // INVALID_PERMISSION_CODE_FORMAT instead of being folded to lowercase, while "orders.read"
        // passes.
        if (!CodeRegex.IsMatch(value))
            throw new DomainException("INVALID_PERMISSION_CODE_FORMAT", "Permission code can only contain lowercase letters, numbers, underscores, hyphens, and dots.");

        // Uppercase was already rejected, so lowercasing leaves an accepted value unchanged.
        Value = value.ToLowerInvariant();
    }

    public static PermissionCode Of(string value) => new(value);

    protected override IEnumerable<object> GetEqualityComponents()
    {
        // Two codes are equal when their stored strings are equal.
        yield return Value;
    }

    public override string ToString() => Value;
}
