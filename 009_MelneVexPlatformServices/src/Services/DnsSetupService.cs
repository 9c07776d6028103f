/*
 * Reports the DNS responder's state and builds readable guidance for pointing devices at this
 * server. GetStatus combines the current options with the responder's live record list.
 * DetectServerIp picks an IPv4 address. BuildInstructions joins that address, or one the caller
 * supplies, with the configured wildcard domain to produce three alternative setup procedures.
 * Configuration is read from IOptionsMonitor on every call and nothing is cached, so edits to the
 * bound settings show up without recreating the service.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelneVex.Platform.Services.Models;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Service that auto-detects the server's IP and generates setup instructions
/// for configuring network DNS so all devices can resolve the wildcard domain.
/// </summary>
public class DnsSetupService
{
    private readonly ILogger<DnsSetupService> _logger;
    /// <summary>
    /// A monitor rather than a fixed snapshot: every read of CurrentValue sees the most recently
    /// bound DnsConfig.
    /// </summary>
    private readonly IOptionsMonitor<DnsConfig> _config;
    private readonly DnsResponderService _responder;

    public DnsSetupService(
        ILogger<DnsSetupService> logger,
        IOptionsMonitor<DnsConfig> config,
        DnsResponderService responder)
    {
        _logger = logger;
        _config = config;
        _responder = responder;
    }

    /// <summary>
    /// Configurazione DNS corrente, letta fresca via IOptionsMonitor.
    /// </summary>
    public DnsConfig CurrentConfig => _config.CurrentValue;

    /// <summary>
    /// Gets the current DNS server status and registered records.
    /// </summary>
    public DnsStatus GetStatus()
    {
        // A single snapshot is taken so that every field in the returned status comes from the
        // same configuration version.
        var config = _config.CurrentValue;
        // A blank or whitespace-only upstream list is shown as placeholder text instead of an
        // empty string. Each registered record becomes one line, for example admin.lan.example ->
        // 192.168.1.50.
        return new DnsStatus
        {
            Enabled = config.Enabled,
            ListenPort = config.ListenPort,
            WildcardDomain = config.WildcardDomain,
            UpstreamServers = string.IsNullOrWhiteSpace(config.UpstreamServers)
                ? "(system default)"
                : config.UpstreamServers,
            RegisteredRecords = _responder.GetRecords()
                .Select(r => $"{r.Hostname} -> {r.IpAddress}")
                .ToList()
        };
    }

    /// <summary>
    /// Auto-detects the server's network IP address (best-effort).
    /// </summary>
    public string DetectServerIp()
    {
        // The helper's answer is used whenever it is non-empty; the interface scan below runs only
        // when it yields null or an empty string.
        var ip = LanIpHelper.AutoDetect();
        if (!string.IsNullOrEmpty(ip))
            return ip;

        // Fallback: prima interfaccia non-loopback operativa
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces are visited in the order the OS reports them. With several active
            // adapters, the result is the first IPv4 unicast address of the first adapter that is
            // up and not loopback. IPv6 addresses are ignored.
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            var props = nic.GetIPProperties();
            foreach (var addr in props.UnicastAddresses)
            {
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    return addr.Address.ToString();
            }
        }

        // An empty string, not null, means nothing was found, and callers embed it as-is in the
        // instruction text.
        return "";
    }

    /// <summary>
    /// Generates platform-specific setup instructions for configuring network DNS.
    /// </summary>
    public DnsSetupInstructions BuildInstructions(string? overrideIp = null)
    {
        var serverIp = overrideIp ?? DetectServerIp();
        var wildcard = _config.CurrentValue.WildcardDomain;

        var instructions = new DnsSetupInstructions
        {
            ServerIp = serverIp,
            WildcardDomain = wildcard
        };

        instructions.OptionA_Router = new DnsSetupOption
        {
            Title = "Option A - Set your router's primary DNS (recommended)",
            Description = "Best for home / small office networks. Once configured, every device on your LAN will resolve *.yourdomain automatically.",
            Steps = new[]
            {
                "Log in to your router's admin panel (usually http://192.168.0.1 or http://192.168.1.1).",
                "Find the DHCP / DNS settings (often under 'Internet' or 'Network').",
                "Set the primary DNS server to: " + serverIp,
                "Leave the secondary DNS blank (or set it to 1.1.1.1 as a fallback).",
                "Save and reboot the router (or wait for DHCP lease renewal).",
                "On any LAN device, open a terminal and run: nslookup admin." + wildcard + "  -- it should return " + serverIp,
            }
        };

        instructions.OptionB_PerDevice = new DnsSetupOption
        {
            Title = "Option B - Set DNS on each device",
            Description = "Useful when you can't change the router (e.g. managed office network) or want to test on a single device first.",
            Steps = new[]
            {
                "Set your device's primary DNS to: " + serverIp,
                "Windows: Settings > Network & Internet > your adapter > IPv4 > Preferred DNS",
                "macOS: System Settings > Network > your interface > Details > DNS",
                "Linux (NetworkManager): nmcli con mod <name> ipv4.dns \"" + serverIp + "\"",
                "iOS / Android: Wi-Fi settings > your network > Configure DNS > Manual",
                "Reconnect Wi-Fi for the change to take effect"
            }
        };

        // The record name is the wildcard domain with a *. prefix, so lan.example becomes
        // *.lan.example.
        instructions.OptionC_Wildcard = new DnsSetupOption
        {
            Title = "Option C - Add a wildcard record to your existing DNS server",
            Description = "Best for businesses with a managed DNS server (Windows DNS, BIND, Pi-hole, etc). One record covers every subdomain.",
            Steps = new[]
            {
                "Log in to your DNS server's admin console.",
                "Create a new A record with hostname: *." + wildcard,
                "Point it to: " + serverIp,
                "Save. New lookups for *.yourdomain will resolve immediately; cached ones may take up to the TTL to refresh.",
                "Verify: dig *." + wildcard + " @your-dns-server  should return " + serverIp,
            }
        };

        return instructions;
    }
}
