/*
 * Wraps a non-empty Guid as an external identity provider identifier. New, From and FromString all
 * pass through the one validating constructor.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.IdentityProviders;

/// <summary>
/// Value object representing an external identity provider identifier.
/// </summary>
public sealed class ExternalIdpId : ValueObject
{
    public Guid Value { get; }

    private ExternalIdpId(Guid value)
    {
        // Guid.Empty is refused, so From(Guid.Empty) throws a DomainException, and every instance
        // holds a generated or supplied non-empty Guid.
        if (value == Guid.Empty)
        {
            throw new DomainException("INVALID_EXTERNAL_IDP_ID", "External IdP ID cannot be empty.");
        }

        Value = value;
    }

    /// <summary>
    /// Generates a new unique external IdP ID.
    /// </summary>
    public static ExternalIdpId New() => new(Guid.NewGuid());

    /// <summary>
    /// Creates an external IdP ID from an existing GUID value.
    /// </summary>
    public static ExternalIdpId From(Guid value) => new(value);

    /// <summary>
    /// Creates an external IdP ID from a string representation of a GUID.
    /// </summary>
    public static ExternalIdpId FromString(string value) => new(Guid.Parse(value));

    /// <summary>
    /// Value is the only equality component yielded.
    /// </summary>
    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    /// <summary>
    /// Gives the Guid's default string form, which FromString can parse back.
    /// </summary>
    public override string ToString() => Value.ToString();
}
