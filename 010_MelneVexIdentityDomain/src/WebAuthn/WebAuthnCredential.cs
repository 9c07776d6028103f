/*
 * Defines a credential record bound to one user, with its own identifier that wraps a Guid and
 * compares by it. Create assigns a fresh identifier and creation time and keeps the credential ID
 * bytes, public key, starting sign counter, and optional name, attestation data and Aaguid. After
 * creation, UpdateSignCount and SetName are the only public methods that change it.
 */
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Users;

namespace MelneVex.Identity.Domain.WebAuthn;

/// <summary>
/// WebAuthn credential identifier value object
/// </summary>
public sealed class WebAuthnCredentialId : ValueObject
{
    public Guid Value { get; }

    private WebAuthnCredentialId(Guid value)
    {
        Value = value;
    }

    public static WebAuthnCredentialId New() => new(Guid.NewGuid());
    public static WebAuthnCredentialId Of(Guid value) => new(value);

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    /// <summary>
    /// Returns the Guid in its default hyphenated 36-character form.
    /// </summary>
    public override string ToString() => Value.ToString();
}

/// <summary>
/// WebAuthn credential entity
/// </summary>
public sealed class WebAuthnCredential : Entity<WebAuthnCredentialId>
{
    public UserId UserId { get; private set; }
    public byte[] CredentialId { get; private set; }
    public byte[] PublicKey { get; private set; }
    public uint SignCount { get; private set; }
    public string? Name { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? LastUsedAt { get; private set; }
    public byte[]? AttestationObject { get; private set; }
    public string? Aaguid { get; private set; }

    private WebAuthnCredential(
        WebAuthnCredentialId id,
        UserId userId,
        byte[] credentialId,
        byte[] publicKey,
        uint signCount,
        string? name,
        byte[]? attestationObject,
        string? aaguid
    ) : base(id)
    {
        // The user, credential ID and public key must be non-null, though empty arrays pass. The
        // arrays are kept by reference, not copied.
        UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        CredentialId = credentialId ?? throw new ArgumentNullException(nameof(credentialId));
        PublicKey = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
        SignCount = signCount;
        Name = name;
        AttestationObject = attestationObject;
        Aaguid = aaguid;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public static WebAuthnCredential Create(
        UserId userId,
        byte[] credentialId,
        byte[] publicKey,
        uint signCount,
        string? name = null,
        byte[]? attestationObject = null,
        string? aaguid = null)
    {
        return new WebAuthnCredential(
            WebAuthnCredentialId.New(),
            userId,
            credentialId,
            publicKey,
            signCount,
            name,
            attestationObject,
            aaguid
        );
    }

    /// <summary>
    /// Overwrites the counter with the given value, larger or smaller, and records the current time
    /// as the last use.
    /// </summary>
    public void UpdateSignCount(uint signCount)
    {
        SignCount = signCount;
        LastUsedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Replaces the label as given; LastUsedAt and CreatedAt stay unchanged.
    /// </summary>
    public void SetName(string name)
    {
        Name = name;
    }
}
