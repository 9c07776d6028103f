/*
 * Derives the single-sign-on authority, the cookie domain and the admin URL from the current LAN
 * domain, then applies configuration overrides. The three properties each call
 * ComputeWithOverrides with the provider's current domain on every read, so a domain change shows
 * on the next access and nothing is cached. Compute builds the plain values and rejects an empty
 * domain. ComputeWithOverrides layers the Development-only SSO settings and App:PublicUrl on top.
 */
using MelneVex.Platform.Services.Abstractions;

namespace MelneVex.Platform.Services.Abstractions;

/// <summary>
/// Computes SSO Authority, CookieDomain, and Admin URL at runtime from the
/// current LAN domain of the <see cref="ILanDomainProvider"/>.
///
/// In Development environment, the SSO configuration values win over derived values.
/// A configured App:PublicUrl always replaces the derived Admin URL.
/// </summary>
public sealed class RuntimeSsoConfig : IRuntimeSsoConfig
{
    private readonly ILanDomainProvider _domainProvider;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public RuntimeSsoConfig(
        ILanDomainProvider domainProvider,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _domainProvider = domainProvider;
        _configuration = configuration;
    }

    /// <summary>
    /// Each property recomputes all three values and keeps one. An empty current domain makes every
    /// property throw InvalidOperationException, even when overrides are configured, because
    /// Compute runs first.
    /// </summary>
    public string Authority => ComputeWithOverrides(_configuration, _domainProvider.CurrentDomain).Authority;
    public string CookieDomain => ComputeWithOverrides(_configuration, _domainProvider.CurrentDomain).CookieDomain;
    public string AdminUrl => ComputeWithOverrides(_configuration, _domainProvider.CurrentDomain).AdminUrl;

    /// <summary>
    /// Returns the SSO Authority, CookieDomain, and Admin URL applying
    /// config overrides on top of the runtime-computed values.
    /// </summary>
    public static (string Authority, string CookieDomain, string AdminUrl) ComputeWithOverrides(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        string baseDomain)
    {
        var (authority, cookieDomain, adminUrl) = Compute(baseDomain);

        // In Development, preserve existing appsettings.Development.json overrides.
        var isDevelopment = string.Equals(
            configuration["ASPNETCORE_ENVIRONMENT"],
            "Development",
            StringComparison.OrdinalIgnoreCase);
        // The environment name comes from the configuration key ASPNETCORE_ENVIRONMENT, compared
        // case-insensitively; outside Development the SSO: keys are ignored.
        if (isDevelopment)
        {
            var devAuthority = configuration["SSO:Authority"];
            if (!string.IsNullOrWhiteSpace(devAuthority))
                authority = devAuthority;
            var devCookieDomain = configuration["SSO:CookieDomain"];
            if (devCookieDomain is not null)  // allow empty string for host-only cookies
                cookieDomain = devCookieDomain;
        }

        // App:PublicUrl applies in every environment; a blank value keeps the derived admin URL.
        var appPublicUrl = configuration["App:PublicUrl"];
        if (!string.IsNullOrWhiteSpace(appPublicUrl))
            adminUrl = appPublicUrl;

        return (authority, cookieDomain, adminUrl);
    }

    /// <summary>Compute SSO URLs from a base domain. Throws if base domain is empty.</summary>
    public static (string Authority, string CookieDomain, string AdminUrl) Compute(string baseDomain)
    {
        if (string.IsNullOrWhiteSpace(baseDomain))
            throw new InvalidOperationException(
                "RuntimeSsoConfig.Compute: baseDomain is empty. " +
                "This indicates system-config.json was not loaded correctly during startup. " +
                "Contact your IT administrator.");

        var authority = "https://" + PlatformDefaults.SsoHostname + "." + baseDomain;
        var cookieDomain = "." + baseDomain;
        var adminUrl = "https://" + PlatformDefaults.AdminHostname + "." + baseDomain;
        return (authority, cookieDomain, adminUrl);
    }
}
