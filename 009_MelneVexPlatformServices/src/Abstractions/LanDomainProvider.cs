/*
 * Exposes the LAN base domain and URLs built from it, backed by SystemConfigService, and relays
 * that service's DomainChanged event to its own subscribers. SystemConfigReader reads the same
 * domain straight from system-config.json on disk, falling back to the seed domain, for code that
 * runs before dependency injection is ready.
 */
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.Abstractions;

/// <summary>
/// Reads the LAN domain from SystemConfigService and relays its
/// DomainChanged notification.
/// </summary>
public sealed class LanDomainProvider : ILanDomainProvider
{
    private readonly SystemConfigService _systemConfig;
    private readonly string _adminHostname;

    public LanDomainProvider(
        SystemConfigService systemConfig,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _systemConfig = systemConfig;
        // Read once at construction; a Domain:AdminHostname value replaces the default admin
        // prefix for AdminUrl on this provider.
        _adminHostname = configuration["Domain:AdminHostname"] ?? PlatformDefaults.AdminHostname;

        // The lambda looks up DomainChanged only when the source fires, so handlers added later
        // are still notified; the subscription also keeps this provider referenced by
        // systemConfig.
        systemConfig.DomainChanged += () => DomainChanged?.Invoke();
    }

    /// <summary>
    /// Read from SystemConfigService.GetConfig() on every access; no copy of the domain is kept
    /// here.
    /// </summary>
    public string CurrentDomain => _systemConfig.GetConfig().BaseLanDomain;

    public string AdminHostname => _adminHostname;

    public string AdminUrl => "https://" + _adminHostname + "." + CurrentDomain;

    public string GetAppUrl(string subdomain) =>
        "https://" + subdomain + "." + CurrentDomain;

    public event Action? DomainChanged;
}

/// <summary>
/// Reads the LAN base domain from the system-config.json file using synchronous
/// file IO. Used by code that must run before DI is fully built.
/// </summary>
public static class SystemConfigReader
{
    public static string ReadBaseDomain(string dataPath)
    {
        // Every failure path returns the seed domain and nothing is thrown. That covers a blank
        // dataPath, a missing {dataPath}/config/system-config.json, unreadable or malformed JSON,
        // and a blank BaseLanDomain.
        if (string.IsNullOrWhiteSpace(dataPath)) return PlatformDefaults.SeedBaseLanDomain;
        var path = System.IO.Path.Combine(dataPath, "config", "system-config.json");
        if (!System.IO.File.Exists(path)) return PlatformDefaults.SeedBaseLanDomain;
        try
        {
            var json = System.IO.File.ReadAllText(path);
            var data = System.Text.Json.JsonSerializer.Deserialize<Services.SystemConfigData>(json);
            return string.IsNullOrWhiteSpace(data?.BaseLanDomain) ? PlatformDefaults.SeedBaseLanDomain : data!.BaseLanDomain;
        }
        catch { return PlatformDefaults.SeedBaseLanDomain; }
    }

    /// <summary>
    /// Uses the fixed admin prefix from PlatformDefaults, not the Domain:AdminHostname setting.
    /// </summary>
    public static string ReadAdminUrl(string dataPath) =>
        "https://" + PlatformDefaults.AdminHostname + "." + ReadBaseDomain(dataPath);
}
