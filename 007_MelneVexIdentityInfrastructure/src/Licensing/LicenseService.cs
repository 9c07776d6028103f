/*
 * Keeps the licence last loaded through ILicenseProvider and answers feature checks from it.
 * Edition gates combine the licensed edition with licence validity. Email also needs a
 * configuration flag, while social login and MFA read configuration only. Self-registration
 * prefers stored Settings over configuration. Until RefreshAsync runs, _license is null, so every
 * edition gate is false and CurrentEdition reports Community.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Licensing;
using MelneVex.Identity.Domain.Settings;
using Microsoft.Extensions.Configuration;

namespace MelneVex.Identity.Infrastructure.Licensing;

public class LicenseService : ILicenseService
{
    private readonly ILicenseProvider _licenseProvider;
    private readonly IConfiguration _configuration;
    private readonly ISettingsRepository _settingsRepository;
    private Settings? _settings;
    /// <summary>
    /// A separate flag is needed so that a null result from the repository is also cached instead
    /// of fetched again on every call.
    /// </summary>
    private bool _settingsLoaded;
    private LicenseInfo? _license;

    public LicenseService(
        ILicenseProvider licenseProvider,
        IConfiguration configuration,
        ISettingsRepository settingsRepository)
    {
        _licenseProvider = licenseProvider;
        _configuration = configuration;
        _settingsRepository = settingsRepository;
    }

    public ProductEdition CurrentEdition => License?.Edition ?? ProductEdition.Community;
    public LicenseInfo? License => _license;

    public bool IsLicenseValid => _license is not null && !_license.IsExpired;
    /// <summary>
    /// The comparisons rely on enum ordering, so an edition declared after BusinessPro also passes this
    /// gate.
    /// </summary>
    public bool IsWebAuthnAllowed => CurrentEdition >= ProductEdition.BusinessPro && IsLicenseValid;
    public bool IsLdapAllowed => CurrentEdition >= ProductEdition.Enterprise && IsLicenseValid;
    public bool IsScimAllowed => CurrentEdition >= ProductEdition.Enterprise && IsLicenseValid;
    public bool IsExternalIdpAllowed => CurrentEdition >= ProductEdition.Enterprise && IsLicenseValid;
    public bool IsAuditExportAllowed => CurrentEdition >= ProductEdition.Enterprise && IsLicenseValid;
    public bool IsBrandingAllowed => CurrentEdition >= ProductEdition.Enterprise && IsLicenseValid;
    public bool IsEmailNotificationAllowed => CurrentEdition >= ProductEdition.BusinessPro && IsLicenseValid;

    /// <summary>
    /// Email needs both the edition allowance and the configuration flag, which defaults to false
    /// when absent.
    /// </summary>
    public bool IsEmailEnabled() =>
        IsEmailNotificationAllowed && _configuration.GetValue("Features:Email:Enabled", false);

    /// <summary>
    /// No edition or licence check applies here, only the configuration value.
    /// </summary>
    public bool IsSocialLoginEnabled() =>
        _configuration.GetValue("Features:SocialLogin:Enabled", false);

    public bool IsMfaRequired() =>
        _configuration.GetValue("Features:Mfa:Required", false);

    public async Task<bool> IsSelfRegistrationEnabledAsync(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsAsync(cancellationToken);
        // A stored false wins over configuration, and only a null setting, or no settings row,
        // falls through to the configuration value.
        if (settings?.SelfRegistrationEnabled is { } enabled)
            return enabled;
        return _configuration.GetValue("Features:SelfRegistration:Enabled", false);
    }

    public async Task<IEnumerable<string>> GetAllowedRegistrationDomainsAsync(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsAsync(cancellationToken);
        if (settings?.SelfRegistrationAllowedDomains is { Length: > 0 } domains)
        {
            // For example, "a.com, b.com,," yields a.com and b.com. An empty stored string skips
            // this branch and uses configuration instead.
            return domains.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        var config = _configuration.GetSection("Features:SelfRegistration:AllowedDomains").Get<string[]>();
        // A missing configuration section yields an empty sequence rather than null.
        return config ?? [];
    }

    private async Task<Settings?> GetSettingsAsync(CancellationToken cancellationToken)
    {
        if (_settingsLoaded) return _settings;
        _settings = await _settingsRepository.GetAsync(cancellationToken);
        _settingsLoaded = true;
        return _settings;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // This replaces the cached licence wholesale, so a null from the provider clears it and
        // turns off every edition gate.
        _license = await _licenseProvider.GetLicenseInfoAsync(cancellationToken);
    }
}
