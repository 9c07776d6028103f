/*
 * Request records for DNS entries, reverse-proxy routes keyed by app id, and replacing dnsmasq
 * configuration.
 */
namespace MelneVex.Platform.Services;

public record DnsRegisterRequest(string Domain, string IpAddress);
public record DnsUnregisterRequest(string Domain);
public record AddProxyRouteRequest(string AppId, string Host, string Destination);
public record RemoveRouteRequest(string AppId);
public record UpdateDnsmasqConfigRequest(string Content);
/// <summary>
/// Takes the address before the hostname, the reverse of DnsRegisterRequest.
/// </summary>
public record AddDnsEntryRequest(string IpAddress, string Hostname);
