/*
 * Wraps a non-empty Guid as a role identifier that compares by its value.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Roles;

/// <summary>
/// Strongly-typed identifier for Role.
/// </summary>
public sealed class RoleId : ValueObject
{
    public Guid Value { get; private set; }

    private RoleId() { } // for EF
    private RoleId(Guid value)
    {
        // New, From and FromString all go through this check, so none of them yields Guid.Empty;
        // FromString's Guid.Parse throws first on text that is not a Guid.
        if (value == Guid.Empty)
            throw new DomainException("INVALID_ROLE_ID", "Role ID cannot be empty.");
        Value = value;
    }

    public static RoleId New() => new(Guid.NewGuid());
    public static RoleId From(Guid value) => new(value);
    public static RoleId FromString(string value) => new(Guid.Parse(value));

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value.ToString();
}
