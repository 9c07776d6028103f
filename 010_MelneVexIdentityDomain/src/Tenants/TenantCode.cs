/*
 * Validates a tenant code as 2 to 50 characters of lowercase letters, digits, underscores and
 * hyphens, and compares codes by their stored value. Checks run in this order: blank, short, long,
 * then format, and each throws a DomainException with its own code.
 */
using MelneVex.Identity.Domain.Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelneVex.Identity.Domain.Tenants;

public sealed class TenantCode : ValueObject
{
    private const int MinLength = 2;
    private const int MaxLength = 50;
    
    private static readonly Regex CodeRegex = new(
        pattern: @"^[a-z0-9_\-]+$",
        options: RegexOptions.Compiled);

    public string Value { get; private set; }

    private TenantCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainException("EMPTY_TENANT_CODE", "Tenant code cannot be empty.");

        if (value.Length < MinLength)
            throw new DomainException("TENANT_CODE_TOO_SHORT", 
                $"Tenant code must be at least {MinLength} characters long.");

        if (value.Length > MaxLength)
            throw new DomainException("TENANT_CODE_TOO_LONG", 
                $"Tenant code cannot exceed {MaxLength} characters.");

        // The pattern has no uppercase range, so "Acme" is rejected here rather than folded to
        // "acme"; dots are refused too, unlike in Username.
        if (!CodeRegex.IsMatch(value))
            throw new DomainException("INVALID_TENANT_CODE_FORMAT", 
                "Tenant code can only contain lowercase letters, numbers, underscores, and hyphens.");

        Value = value.ToLowerInvariant();
    }

    /// <summary>
    /// Of is the only factory, so every instance holds a checked value.
    /// </summary>
    public static TenantCode Of(string value) => new(value);

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;
}
