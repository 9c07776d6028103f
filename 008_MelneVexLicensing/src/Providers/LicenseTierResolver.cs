/*
 * Answers edition questions for one app by asking the license provider for its current, possibly
 * cached, state and reading that app's edition from it. Every call fetches the state from the
 * provider again, so results follow activation, deactivation or expiry within the provider's cache
 * window.
 */
using MelneVex.Licensing.Models;

namespace MelneVex.Licensing.Providers;

public class LicenseTierResolver : ILicenseTierResolver
{
    private readonly ILicenseProvider _licenseProvider;

    public LicenseTierResolver(ILicenseProvider licenseProvider)
    {
        _licenseProvider = licenseProvider;
    }

    public async Task<LicenseState> GetStateAsync(CancellationToken ct = default)
        => await _licenseProvider.GetLicenseStateAsync();

    public async Task<ProductEdition> GetEditionForAppAsync(string appId, CancellationToken ct = default)
    {
        var state = await _licenseProvider.GetLicenseStateAsync();
        // A null app id is looked up as an empty string. Blank keys are never stored, so it gets
        // Community when per-app entries exist and the global edition otherwise.
        return state.GetEditionForApp(appId ?? string.Empty);
    }

    public async Task<AppLicenseStatus> GetAppStatusAsync(string appId, CancellationToken ct = default)
    {
        var state = await _licenseProvider.GetLicenseStateAsync();
        var edition = state.GetEditionForApp(appId ?? string.Empty);

        // Identity and dates describe the whole license, while the edition and its two flags come
        // from this app's edition. IsEnterprise is therefore false on an Enterprise license that
        // lists other apps but not this one.
        return new AppLicenseStatus
        {
            AppId = appId ?? string.Empty,
            Edition = ProductEditionParser.ToTierName(edition),
            EditionValue = (int)edition,
            LicenseId = state.LicenseId,
            IssuedTo = state.IssuedTo,
            InstallId = state.InstallId,
            IssuedAt = state.IssuedAt,
            ExpiresAt = state.ExpiresAt,
            IsValid = state.IsValid,
            IsExpired = state.IsExpired,
            IsBusinessProOrHigher = edition >= ProductEdition.BusinessPro,
            IsEnterprise = edition == ProductEdition.Enterprise
        };
    }
}
