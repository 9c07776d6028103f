/*
 * Immutable result of one license read, holding the global edition, optional per-app editions,
 * dates and identity fields. Expiry is computed on each access, so a cached snapshot turns expired
 * without being rebuilt.
 */
namespace MelneVex.Licensing.Models;

public class LicenseState
{
    public ProductEdition CurrentEdition { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public DateTime? IssuedAt { get; init; }
    /// <summary>
    /// A null ExpiresAt never expires. IsValid is just the inverse and says nothing about the
    /// signature, which SignatureValid carries.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;
    public bool IsValid => !IsExpired;

    /// <summary>
    /// Relies on the enum's numeric order, so an edition counts as reaching every edition with a
    /// lower or equal value.
    /// </summary>
    public bool IsEditionOrHigher(ProductEdition edition) => CurrentEdition >= edition;

    public bool IsBusinessProOrHigher => IsEditionOrHigher(ProductEdition.BusinessPro);

    public bool IsEnterprise => CurrentEdition == ProductEdition.Enterprise;

    public ProductEdition GetEditionForApp(string appId)
    {
        // With no per-app entries every app gets CurrentEdition. Once any app is listed, unlisted
        // apps get Community, so Apps {crm: Enterprise} gives "wiki" Community even when
        // CurrentEdition is Enterprise.
        if (AppEditions.Count <= 0)
            return CurrentEdition;

        // Lookup uses the dictionary's own comparer, which ignores case when built by
        // ParseAppEditions, but the app id is not trimmed here.
        return AppEditions.TryGetValue(appId, out var edition)
            ? edition
            : ProductEdition.Community;
    }

    public string GetTierNameForApp(string appId)
        => ProductEditionParser.ToTierName(GetEditionForApp(appId));

    public bool SignatureValid { get; init; } = true;

    public IReadOnlyDictionary<string, ProductEdition> AppEditions { get; init; }
        = new Dictionary<string, ProductEdition>();

    /// <summary>The licensee's display name (the `Licensee` field in the key).</summary>
    public string LicenseeName { get; init; } = string.Empty;

    /// <summary>The issued-to value (the `IssuedTo` field, falls back to Licensee).</summary>
    public string IssuedTo { get; init; } = string.Empty;

    /// <summary>The installId the license was customized for. Empty when not set / unlicensed.</summary>
    public string InstallId { get; init; } = string.Empty;

    /// <summary>Stable id for this license. Empty when not set / unlicensed.</summary>
    public string LicenseId { get; init; } = string.Empty;

    /// <summary>The base64 payload of the license key as issued.</summary>
    public string LicenseKey { get; init; } = string.Empty;
}
