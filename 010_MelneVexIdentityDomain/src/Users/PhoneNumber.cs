/*
 * Holds a phone number reduced to its digits, checked for 5 to 20 digits after that reduction, and
 * compared by those digits, so "+1 (555) 010" and "1555010" are equal.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Phone number value object with validation
/// </summary>
public sealed class PhoneNumber : ValueObject
{
    public string Value { get; private set; }

    private const int MinLength = 5;
    private const int MaxLength = 20;

    private PhoneNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainException("EMPTY_PHONE_NUMBER", "Phone number cannot be empty.");

        // Keep only the digits
        var cleaned = new string(value.Where(char.IsDigit).ToArray());

        // Only digits count, so separators do not help: "12-34" has 4 digits and fails.
        if (cleaned.Length < MinLength)
            throw new DomainException(
                "PHONE_NUMBER_TOO_SHORT",
                $"Phone number must have at least {MinLength} digits."
            );

        if (cleaned.Length > MaxLength)
            throw new DomainException(
                "PHONE_NUMBER_TOO_LONG",
                $"Phone number cannot exceed {MaxLength} digits."
            );

        Value = cleaned;
    }

    public static PhoneNumber Of(string value) => new(value);

    /// <summary>
    /// Only null or blank input yields null; any other text still goes through the constructor, so
    /// "abc" throws PHONE_NUMBER_TOO_SHORT with zero digits.
    /// </summary>
    public static PhoneNumber? TryCreate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return new PhoneNumber(value);
    }

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;
}
