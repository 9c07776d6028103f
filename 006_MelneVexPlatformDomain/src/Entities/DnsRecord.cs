/*
 * One host name the built-in DNS responder answers, with its address; managed records are the
 * platform's own defaults and Source says where a record came from.
 */
namespace MelneVex.Platform.Domain.Entities;

public class DnsRecord
{
    public int Id { get; set; }
    public string Hostname { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public bool IsManaged { get; set; }
    public string? Source { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
