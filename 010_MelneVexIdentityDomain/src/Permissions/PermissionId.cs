/*
 * Wraps a non-empty Guid as a permission identifier that compares by its value.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Permissions;

/// <summary>
/// Strongly-typed identifier for Permission.
/// </summary>
public sealed class PermissionId : ValueObject
{
    public Guid Value { get; private set; }

    private PermissionId() { } // for EF
    private PermissionId(Guid value)
    {
        // New, From and FromString all pass through this check, so none of them yields Guid.Empty;
        // FromString's Guid.Parse throws first on text that is not a Guid.
        if (value == Guid.Empty)
            throw new DomainException("INVALID_PERMISSION_ID", "Permission ID cannot be empty.");
        Value = value;
    }

    public static PermissionId New() => new(Guid.NewGuid());
    public static PermissionId From(Guid value) => new(value);
    public static PermissionId FromString(string value) => new(Guid.Parse(value));

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value.ToString();
}
