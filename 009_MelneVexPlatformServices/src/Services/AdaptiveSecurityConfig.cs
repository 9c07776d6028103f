/// <summary>
/// AdaptiveSecurityConfig.cs — Adaptive Security Configuration System for MelneVex
/// ----------------------------------------------------------------------------------
/// Implements an "adaptive security" model that changes authentication requirements,
/// session timeouts, and 2FA levels based on where the user is connecting from:
///
/// - Home network (e.g. 192.168.1.0/24): relaxed security — long sessions, no 2FA prompt
/// - Local LAN (192.168.x.x, 10.x.x.x): standard security — normal sessions, login required
/// - Remote (internet): strict security — short sessions, mandatory 2FA, restricted operations
///
/// This makes MelneVex friendly at home while still being secure for remote access.
/// ----------------------------------------------------------------------------------
/// </summary>

namespace MelneVex.Platform.Services.Services;

using System.Net;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

/// <summary>
/// Network zone classification for adaptive security decisions.
/// </summary>
public enum SecurityLevel
{
    /// <summary>Client is on the user's home subnet — most relaxed security.</summary>
    Home,
    /// <summary>Client is on a local or private network — standard security.</summary>
    LocalNetwork,
    /// <summary>Client is accessing from outside the local network — strict security.</summary>
    Remote
}

/// <summary>
/// Required authentication level based on the client's security context.
/// </summary>
public enum RequiredAuthLevel
{
    /// <summary>No authentication required.</summary>
    None,
    /// <summary>Standard username + password login required.</summary>
    Standard,
    /// <summary>Full 2FA (TOTP) required for all operations.</summary>
    RequireFull2FA
}

/// <summary>
/// DTO for adaptive security configuration.
/// </summary>
public class AdaptiveSecurityConfigDto
{
    /// <summary>Whether adaptive security is enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>CIDR subnets considered "home" (e.g. "192.168.1.0/24").</summary>
    public List<string> HomeSubnets { get; set; } = new() { "192.168.1.0/24" };

    /// <summary>CIDR subnets considered "local/LAN" (e.g. "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16").</summary>
    public List<string> LocalSubnets { get; set; } = new() { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16" };

    /// <summary>Session timeout (minutes) for home network clients. Default: 8 hours.</summary>
    public int HomeSessionTimeoutMinutes { get; set; } = 480;

    /// <summary>Session timeout (minutes) for local network clients. Default: 4 hours.</summary>
    public int LocalSessionTimeoutMinutes { get; set; } = 240;

    /// <summary>Session timeout (minutes) for remote clients. Default: 1 hour.</summary>
    public int RemoteSessionTimeoutMinutes { get; set; } = 60;

    /// <summary>Whether remote clients require 2FA. Default: true.</summary>
    public bool RemoteRequires2FA { get; set; } = true;

    /// <summary>Whether remote clients have restricted operations (e.g. cannot shutdown, deploy). Default: true.</summary>
    public bool RemoteRestrictedOperations { get; set; } = true;
}

/// <summary>
/// Core service for adaptive security decisions based on client network location.
/// </summary>
public class AdaptiveSecurityService
{
    private readonly ILogger<AdaptiveSecurityService> _logger;
    private readonly string _configFilePath;
    private AdaptiveSecurityConfigDto _config;
    private readonly object _fileLock = new();

    public AdaptiveSecurityService(
        ILogger<AdaptiveSecurityService> logger,
        IConfiguration configuration)
    {
        _logger = logger;
        _configFilePath = configuration.GetValue<string>(
            "AdaptiveSecurity:ConfigFilePath", "/data/config/adaptive-security.json");

        // Try to load from disk first, fall back to configuration defaults
        _config = LoadFromDisk() ?? new AdaptiveSecurityConfigDto
        {
            Enabled = configuration.GetValue<bool>("AdaptiveSecurity:Enabled", true),
            HomeSubnets = configuration.GetSection("AdaptiveSecurity:HomeSubnets")
                .Get<List<string>>() ?? new List<string> { "192.168.1.0/24" },
            LocalSubnets = configuration.GetSection("AdaptiveSecurity:LocalSubnets")
                .Get<List<string>>() ?? new List<string> { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16" },
            HomeSessionTimeoutMinutes = configuration.GetValue<int>(
                "AdaptiveSecurity:HomeSessionTimeoutMinutes", 480),
            LocalSessionTimeoutMinutes = configuration.GetValue<int>(
                "AdaptiveSecurity:LocalSessionTimeoutMinutes", 240),
            RemoteSessionTimeoutMinutes = configuration.GetValue<int>(
                "AdaptiveSecurity:RemoteSessionTimeoutMinutes", 60),
            RemoteRequires2FA = configuration.GetValue<bool>(
                "AdaptiveSecurity:RemoteRequires2FA", true),
            RemoteRestrictedOperations = configuration.GetValue<bool>(
                "AdaptiveSecurity:RemoteRestrictedOperations", true)
        };

        _logger.LogInformation(
            "[AdaptiveSecurity] Initialized. Enabled: {Enabled}, Home subnets: {HomeSubnets}",
            _config.Enabled, string.Join(", ", _config.HomeSubnets));
    }

    /// <summary>
    /// Load adaptive security configuration from disk.
    /// </summary>
    private AdaptiveSecurityConfigDto? LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_configFilePath))
                return null;

            var jsonContent = File.ReadAllText(_configFilePath);
            var config = System.Text.Json.JsonSerializer.Deserialize<AdaptiveSecurityConfigDto>(jsonContent);
            if (config != null)
                _logger.LogInformation("[AdaptiveSecurity] Loaded config from {Path}", _configFilePath);
            return config;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[AdaptiveSecurity] Failed to load config from {Path}, using defaults", _configFilePath);
            return null;
        }
    }

    /// <summary>
    /// Save adaptive security configuration to disk.
    /// </summary>
    private void SaveToDisk()
    {
        try
        {
            lock (_fileLock)
            {
                var directory = Path.GetDirectoryName(_configFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var jsonContent = System.Text.Json.JsonSerializer.Serialize(
                    _config,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_configFilePath, jsonContent);
                _logger.LogInformation(
                    "[AdaptiveSecurity] Config saved to {Path}", _configFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[AdaptiveSecurity] Failed to save config to {Path}", _configFilePath);
        }
    }

    /// <summary>
    /// Determine the security level for a client based on their IP address.
    /// </summary>
    public SecurityLevel GetSecurityLevel(string clientIp)
    {
        if (!_config.Enabled)
            return SecurityLevel.LocalNetwork; // Default to standard when disabled

        if (IsHomeNetwork(clientIp))
            return SecurityLevel.Home;

        if (IsLocalNetwork(clientIp))
            return SecurityLevel.LocalNetwork;

        return SecurityLevel.Remote;
    }

    /// <summary>
    /// Check if the client IP is within a home subnet.
    /// </summary>
    public bool IsHomeNetwork(string clientIp)
    {
        if (!_config.Enabled)
            return false;

        foreach (var subnet in _config.HomeSubnets)
        {
            if (IsIpInSubnet(clientIp, subnet))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Check if the client IP is within a local/LAN subnet.
    /// </summary>
    public bool IsLocalNetwork(string clientIp)
    {
        foreach (var subnet in _config.LocalSubnets)
        {
            if (IsIpInSubnet(clientIp, subnet))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Get the required authentication level for a client.
    /// </summary>
    public RequiredAuthLevel GetRequiredAuthLevel(string clientIp)
    {
        if (!_config.Enabled)
            return RequiredAuthLevel.Standard;

        var level = GetSecurityLevel(clientIp);

        return level switch
        {
            SecurityLevel.Home => RequiredAuthLevel.Standard,
            SecurityLevel.LocalNetwork => RequiredAuthLevel.Standard,
            SecurityLevel.Remote => _config.RemoteRequires2FA
                ? RequiredAuthLevel.RequireFull2FA
                : RequiredAuthLevel.Standard,
            _ => RequiredAuthLevel.Standard
        };
    }

    /// <summary>
    /// Get the session timeout in minutes for a client.
    /// </summary>
    public int GetSessionTimeoutMinutes(string clientIp)
    {
        if (!_config.Enabled)
            return 240; // 4 hours default when disabled

        var level = GetSecurityLevel(clientIp);

        return level switch
        {
            SecurityLevel.Home => _config.HomeSessionTimeoutMinutes,
            SecurityLevel.LocalNetwork => _config.LocalSessionTimeoutMinutes,
            SecurityLevel.Remote => _config.RemoteSessionTimeoutMinutes,
            _ => _config.LocalSessionTimeoutMinutes
        };
    }

    /// <summary>
    /// Check if an operation is restricted for remote clients.
    /// </summary>
    public bool IsOperationRestricted(string clientIp, string operationPath)
    {
        if (!_config.Enabled || !_config.RemoteRestrictedOperations)
            return false;

        var level = GetSecurityLevel(clientIp);
        if (level != SecurityLevel.Remote)
            return false;

        var restrictedPrefixes = new[]
        {
            "/api/system/shutdown",
            "/api/system/restart",
            "/api/apps/deploy",
            "/api/network/failsafe/apply",
            "/api/hardware/permission/grant"
        };

        return restrictedPrefixes.Any(p =>
            operationPath.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Get the current adaptive security configuration.
    /// </summary>
    public AdaptiveSecurityConfigDto GetConfig()
    {
        return _config;
    }

    /// <summary>
    /// Update the adaptive security configuration and persist to disk.
    /// </summary>
    public void UpdateConfig(AdaptiveSecurityConfigDto newConfig)
    {
        _config = new AdaptiveSecurityConfigDto
        {
            Enabled = newConfig.Enabled,
            HomeSubnets = new List<string>(newConfig.HomeSubnets),
            LocalSubnets = new List<string>(newConfig.LocalSubnets),
            HomeSessionTimeoutMinutes = newConfig.HomeSessionTimeoutMinutes,
            LocalSessionTimeoutMinutes = newConfig.LocalSessionTimeoutMinutes,
            RemoteSessionTimeoutMinutes = newConfig.RemoteSessionTimeoutMinutes,
            RemoteRequires2FA = newConfig.RemoteRequires2FA,
            RemoteRestrictedOperations = newConfig.RemoteRestrictedOperations
        };
        _logger.LogInformation(
            "[AdaptiveSecurity] Config updated. Enabled: {Enabled}",
            _config.Enabled);
        SaveToDisk();
    }

    /// <summary>
    /// Check if an IP address is within a CIDR subnet.
    /// </summary>
    private bool IsIpInSubnet(string ipAddress, string cidrSubnet)
    {
        try
        {
            var parts = cidrSubnet.Split('/');
            if (parts.Length != 2)
                return false;

            if (!IPAddress.TryParse(ipAddress, out var ip))
                return false;

            if (!IPAddress.TryParse(parts[0], out var subnetIp))
                return false;

            if (!int.TryParse(parts[1], out var prefixLength))
                return false;

            // Both addresses must be of the same family
            if (ip.AddressFamily != subnetIp.AddressFamily)
                return false;

            var ipBytes = ip.GetAddressBytes();
            var subnetBytes = subnetIp.GetAddressBytes();

            if (ipBytes.Length != subnetBytes.Length)
                return false;

            int bytesToCheck = prefixLength / 8;
            int bitsToCheck = prefixLength % 8;

            for (int i = 0; i < bytesToCheck; i++)
            {
                if (ipBytes[i] != subnetBytes[i])
                    return false;
            }

            if (bitsToCheck > 0 && bytesToCheck < ipBytes.Length)
            {
                byte mask = (byte)(0xFF << (8 - bitsToCheck));
                if ((ipBytes[bytesToCheck] & mask) != (subnetBytes[bytesToCheck] & mask))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
