/*
 * Plain DNS settings: an enable flag, an optional server IP, a wildcard domain, an upstream server
 * string and a listen port.
 */
namespace MelneVex.Platform.Services.Models;

public class DnsConfig
{
    public bool Enabled { get; set; }
    public string? ServerIp { get; set; }
    public string WildcardDomain { get; set; } = "mylan.test";
    public string UpstreamServers { get; set; } = "";
    public int ListenPort { get; set; } = 53;
}
