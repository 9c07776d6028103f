/*
 * Puts the licence tier of the requesting app into issued tokens, so consuming apps read their
 * entitlements from the access token. The tier is the lowercase edition name that the licence
 * tier resolver gives for the client's app id (community, businesspro, enterprise). On refresh the
 * old tier claim is replaced, so a licence change reaches the app with its next token.
 */
using System.Security.Claims;
using MelneVex.Licensing.Models;
using MelneVex.Licensing.Providers;
using OpenIddict.Abstractions;

namespace BradeTro.Web.Services.Identity;

/// <summary>
/// Adds and refreshes the "tier" claim.
/// </summary>
public class LicenseClaimService
{
    public const string TierClaimType = "tier";

    private readonly ILicenseTierResolver _tiers;

    public LicenseClaimService(ILicenseTierResolver tiers)
    {
        _tiers = tiers;
    }

    /// <summary>Adds the tier of the client's app, for the access and identity tokens.</summary>
    public async Task AddTierClaimAsync(ClaimsIdentity identity, string? clientId, CancellationToken ct = default)
    {
        var edition = await _tiers.GetEditionForAppAsync(clientId ?? string.Empty, ct);
        var claim = new Claim(TierClaimType, ProductEditionParser.ToTierName(edition));
        claim.SetDestinations(OpenIddictConstants.Destinations.AccessToken, OpenIddictConstants.Destinations.IdentityToken);
        identity.AddClaim(claim);
    }

    /// <summary>Replaces any carried tier claim with the current one.</summary>
    public async Task RefreshTierClaimAsync(ClaimsIdentity identity, string? clientId, CancellationToken ct = default)
    {
        foreach (var old in identity.FindAll(TierClaimType).ToList())
            identity.RemoveClaim(old);
        await AddTierClaimAsync(identity, clientId, ct);
    }
}
