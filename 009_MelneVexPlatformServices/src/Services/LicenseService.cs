/*
 * Platform-side view of the product licence. It hands state reads, activation and deactivation
 * straight to the licensing provider (which verifies the signed key and binds it to this install)
 * and answers the synchronous feature gates that endpoint guards call from the provider's current
 * state: Business Pro features, premium apps and the Enterprise-only API audit log.
 */
using MelneVex.Licensing.Models;
using MelneVex.Licensing.Providers;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Licence state and edition gates for the platform endpoints.
/// </summary>
public sealed class LicenseService
{
    private readonly ILicenseProvider _provider;

    public LicenseService(ILicenseProvider provider)
    {
        _provider = provider;
    }

    public Task<LicenseState> GetLicenseStateAsync() => _provider.GetLicenseStateAsync();

    /// <summary>True only when the provider accepted and stored the key.</summary>
    public Task<bool> ActivateLicenseAsync(string licenseKeyText) => _provider.ActivateLicenseAsync(licenseKeyText);

    public Task DeactivateLicenseAsync() => _provider.DeactivateLicenseAsync();

    /// <summary>The provider caches its state, so reading it here is cheap.</summary>
    private LicenseState Current => _provider.GetLicenseStateAsync().GetAwaiter().GetResult();

    public ProductEdition CurrentEdition => Current.IsValid ? Current.CurrentEdition : ProductEdition.Community;

    public bool IsBusinessProOrHigher => CurrentEdition >= ProductEdition.BusinessPro;

    /// <summary>Premium catalog apps need Business Pro; open-source apps never pass this gate.</summary>
    public bool IsPremiumAppsAllowed => IsBusinessProOrHigher;

    /// <summary>The API audit log is an Enterprise feature.</summary>
    public bool IsAuditLogAllowed => CurrentEdition >= ProductEdition.Enterprise;
}
