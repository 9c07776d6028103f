/*
 * Limits an identity provider's protocol to 'oidc' or 'saml'. Input is lowercased and trimmed, and
 * anything else is rejected. Oidc, Saml and Of all build through the validating constructor, and
 * each read of Oidc or Saml creates a new instance.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.IdentityProviders;

/// <summary>
/// Value object representing the protocol used by an identity provider.
/// </summary>
public sealed class IdpProtocol : ValueObject
{
    public string Value { get; }

    private IdpProtocol(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new DomainException("EMPTY_IDP_PROTOCOL", "IdP protocol cannot be empty.");
        }

        // Normalizing first means input such as ' SAML ' becomes 'saml' before the allowed-value
        // check, and that lowercase form is what Value stores.
        var normalizedValue = value.ToLowerInvariant().Trim();
        
        if (normalizedValue != "oidc" && normalizedValue != "saml")
        {
            throw new DomainException("INVALID_IDP_PROTOCOL", "IdP protocol must be either 'oidc' or 'saml'.");
        }

        Value = normalizedValue;
    }

    /// <summary>
    /// OpenID Connect protocol.
    /// </summary>
    public static IdpProtocol Oidc => new("oidc");

    /// <summary>
    /// Security Assertion Markup Language protocol.
    /// </summary>
    public static IdpProtocol Saml => new("saml");

    /// <summary>
    /// Creates an IdP protocol from a string value.
    /// </summary>
    public static IdpProtocol Of(string value) => new(value);

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Value;
    }

    /// <summary>
    /// Shows the protocol in uppercase, such as 'OIDC', while Value stays lowercase.
    /// </summary>
    public override string ToString() => Value.ToUpperInvariant();
}
