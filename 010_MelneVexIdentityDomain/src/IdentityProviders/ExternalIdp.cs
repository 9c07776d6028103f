/*
 * Stores the configuration of an external sign-in provider: protocol, authority URL, client
 * credentials, callback path, scopes and provisioning rules. Create validates the name, authority
 * and client id, normalizes the text fields, builds the provider as active and raises a creation
 * event. Update rewrites everything except the name and keeps the stored secret when a blank one
 * is given. Activate and Deactivate flip the active flag. Every change except a no-op toggle
 * stamps UpdatedAt.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.IdentityProviders;

public class ExternalIdp : AggregateRoot<ExternalIdpId>
{
    public string Name { get; private set; } = default!;
    public string DisplayName { get; private set; } = default!;
    public IdpProtocol Protocol { get; private set; } = default!;
    public string Authority { get; private set; } = default!;
    public string ClientId { get; private set; } = default!;
    public string ClientSecret { get; private set; } = default!;
    public string CallbackPath { get; private set; } = default!;
    /// <summary>
    /// The list is separated by semicolons; the constructor and Update both fall back to this
    /// default whenever blank scopes are given.
    /// </summary>
    public string Scopes { get; private set; } = "openid;profile;email";
    public bool AutoProvisionUsers { get; private set; }
    public string AllowedDomains { get; private set; } = string.Empty;
    public bool IsActive { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }

    // EF Core
    private ExternalIdp() { }

    private ExternalIdp(
        ExternalIdpId id,
        string name,
        string displayName,
        IdpProtocol protocol,
        string authority,
        string clientId,
        string clientSecret,
        string callbackPath,
        string scopes,
        bool autoProvisionUsers,
        string allowedDomains) : base(id)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
        Authority = authority ?? throw new ArgumentNullException(nameof(authority));
        ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
        // The secret is stored exactly as given and is never trimmed.
        ClientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));
        CallbackPath = callbackPath ?? throw new ArgumentNullException(nameof(callbackPath));
        Scopes = string.IsNullOrWhiteSpace(scopes) ? "openid;profile;email" : scopes;
        AutoProvisionUsers = autoProvisionUsers;
        AllowedDomains = allowedDomains ?? string.Empty;
        IsActive = true;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public static ExternalIdp Create(
        string name,
        string displayName,
        IdpProtocol protocol,
        string authority,
        string clientId,
        string clientSecret,
        string callbackPath,
        string scopes,
        bool autoProvisionUsers,
        string allowedDomains)
    {
        // Validation runs on the raw inputs before trimming; ValidateName and ValidateAuthority
        // trim internally, so surrounding spaces do not affect those checks.
        ValidateName(name);
        ValidateAuthority(authority);
        ValidateClientId(clientId);

        var idp = new ExternalIdp(
            ExternalIdpId.New(),
            name.Trim(),
            displayName.Trim(),
            protocol,
            authority.Trim().TrimEnd('/'),
            clientId.Trim(),
            clientSecret,
            callbackPath.Trim(),
            scopes,
            autoProvisionUsers,
            allowedDomains);

        // The event carries the trimmed name.
        idp.RaiseDomainEvent(new ExternalIdpCreatedDomainEvent(idp.Id, idp.Name));
        return idp;
    }

    /// <summary>
    /// There is no name parameter, so the name stays as it was at creation.
    /// </summary>
    public void Update(
        string displayName,
        string authority,
        string clientId,
        string clientSecret,
        string callbackPath,
        string scopes,
        bool autoProvisionUsers,
        string allowedDomains)
    {
        ValidateAuthority(authority);
        ValidateClientId(clientId);

        DisplayName = displayName.Trim();
        Authority = authority.Trim().TrimEnd('/');
        ClientId = clientId.Trim();

        // A blank secret leaves the stored one in place, so callers can update the other fields
        // without resending it.
        if (!string.IsNullOrWhiteSpace(clientSecret))
            ClientSecret = clientSecret;

        CallbackPath = callbackPath.Trim();
        Scopes = string.IsNullOrWhiteSpace(scopes) ? "openid;profile;email" : scopes;
        AutoProvisionUsers = autoProvisionUsers;
        AllowedDomains = allowedDomains ?? string.Empty;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void Activate()
    {
        // Setting the flag to its current state returns early and leaves UpdatedAt untouched;
        // Deactivate works the same way.
        if (IsActive)
            return;

        IsActive = true;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void Deactivate()
    {
        if (!IsActive)
            return;

        IsActive = false;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("EMPTY_IDP_NAME", "IdP name cannot be empty.");

        // Length is counted after trimming, so "  corp  " measures 4.
        if (name.Trim().Length > 100)
            throw new DomainException("IDP_NAME_TOO_LONG", "IdP name cannot exceed 100 characters.");
    }

    private static void ValidateAuthority(string authority)
    {
        if (string.IsNullOrWhiteSpace(authority))
            throw new DomainException("EMPTY_IDP_AUTHORITY", "IdP authority cannot be empty.");

        if (!Uri.TryCreate(authority.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != "https" && uri.Scheme != "http"))
            throw new DomainException("INVALID_IDP_AUTHORITY", "IdP authority must be a valid URL.");
    }

    private static void ValidateClientId(string clientId)
    {
        // Only blankness is checked; no format is imposed on client ids.
        if (string.IsNullOrWhiteSpace(clientId))
            throw new DomainException("EMPTY_IDP_CLIENT_ID", "IdP client ID cannot be empty.");
    }
}
