/*
 * Guid-backed access group identifier whose equality compares only the Guid value; every factory
 * goes through the private constructor, which rejects Guid.Empty with a DomainException.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.AccessGroups;

/// <summary>
/// Identificador fuertemente tipado para AccessGroup.
/// </summary>
public sealed class AccessGroupId : ValueObject
{
    public Guid Value { get; private set; }

    private AccessGroupId() { }

    private AccessGroupId(Guid value)
    {
        if (value == Guid.Empty)
            throw new DomainException("INVALID_ACCESS_GROUP_ID", "Access Group ID cannot be empty.");
        Value = value;
    }

    public static AccessGroupId New() => new(Guid.NewGuid());
    public static AccessGroupId From(Guid value) => new(value);
    /// <summary>
    /// Guid.Parse throws for malformed text before the empty check is reached.
    /// </summary>
    public static AccessGroupId FromString(string value) => new(Guid.Parse(value));

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value.ToString();
}
