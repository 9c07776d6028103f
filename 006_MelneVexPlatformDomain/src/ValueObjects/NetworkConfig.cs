/*
 * Network settings for a host, either static addressing or DHCP, with every text field defaulting
 * to empty.
 */
using System.ComponentModel.DataAnnotations;

namespace MelneVex.Platform.Domain.ValueObjects;

public record NetworkConfig
{
    /// <summary>
    /// The Required check rejects empty strings, so the default value fails validation until a
    /// hostname is set.
    /// </summary>
    [Required]
    public string Hostname { get; init; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string Netmask { get; init; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public string DnsServers { get; init; } = string.Empty;
    public bool IsDhcp { get; set; }
}
