/*
 * Validated access group name stored lower-cased, so names differing only in case compare equal.
 * Of rejects blank input and raw lengths above 50 with a DomainException; TryOf returns null
 * instead for any failure, including null input.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.AccessGroups;

public sealed class AccessGroupName : ValueObject
{
    public string Value { get; private set; } = null!;

    private AccessGroupName(string value)
    {
        Value = value.ToLowerInvariant();
    }

    public static AccessGroupName Of(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainException("Access group name cannot be empty");

        if (value.Length > 50)
            throw new DomainException("Access group name cannot exceed 50 characters");

        return new AccessGroupName(value);
    }

    public static AccessGroupName? TryOf(string? value)
    {
        try { return Of(value!); }
        catch { return null; }
    }

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value;
}
