using MelneVex.Identity.Domain.Common;
using System.Text.RegularExpressions;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Email value object with validation
/// </summary>
public sealed class Email : ValueObject
{
    public string Value { get; private set; }

    private static readonly Regex EmailRegex = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    private Email(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainException("EMPTY_EMAIL", "Email cannot be empty.");

        if (!EmailRegex.IsMatch(value))
            throw new DomainException("INVALID_EMAIL_FORMAT", "Invalid email format.");

        Value = value.ToLowerInvariant().Trim();
    }

    public static Email Of(string value) => new(value);

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;
}
