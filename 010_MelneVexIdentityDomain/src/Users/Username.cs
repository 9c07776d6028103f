/*
 * Validates a username and stores it lowercased, so two names that differ only in letter case are
 * equal as value objects. Checks run in a fixed order (blank, too short, too long, then character
 * set), and each throws a DomainException with its own code.
 */
using MelneVex.Identity.Domain.Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelneVex.Identity.Domain.Users;

public sealed class Username : ValueObject
{
    private const int MinLength = 3;
    private const int MaxLength = 50;
    
    private static readonly Regex UsernameRegex = new(
        pattern: @"^[a-zA-Z0-9_\-\.]+$",
        options: RegexOptions.Compiled);

    public string Value { get; private set; }

    private Username(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainException("EMPTY_USERNAME", "Username cannot be empty.");

        // Limits are inclusive, so names of 3 and 50 characters both pass.
        if (value.Length < MinLength)
            throw new DomainException("USERNAME_TOO_SHORT", 
                $"Username must be at least {MinLength} characters long.");

        if (value.Length > MaxLength)
            throw new DomainException("USERNAME_TOO_LONG", 
                $"Username cannot exceed {MaxLength} characters.");

        if (!UsernameRegex.IsMatch(value))
            throw new DomainException("INVALID_USERNAME_FORMAT", 
                "Username can only contain letters, numbers, underscores, hyphens, and dots.");

        // Lowercasing happens after validation, so "Alice_1" passes the pattern and is stored as
        // "alice_1", equal to Username.Of("alice_1").
        Value = value.ToLowerInvariant();
    }

    public static Username Of(string value) => new(value);

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;
}
