/*
 * Wraps a Guid as the mapping identifier and compares by value; New draws a random Guid and Of
 * wraps the given one unchanged.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Ldap;

/// <summary>
/// Strongly-typed identifier for LdapGroupMapping.
/// </summary>
public sealed class LdapGroupMappingId : ValueObject
{
    public Guid Value { get; }

    private LdapGroupMappingId(Guid value)
    {
        Value = value;
    }

    public static LdapGroupMappingId New() => new(Guid.NewGuid());
    public static LdapGroupMappingId Of(Guid value) => new(value);

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value.ToString();
}
