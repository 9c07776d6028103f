/*
 * A LAN service published through the reverse proxy as {Subdomain}.{BaseDomain}, forwarding to
 * TargetHost:TargetPort; IsActive is set once its route is registered.
 */
namespace MelneVex.Platform.Domain.Entities;

public class ProxyTarget
{
    public int Id { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Subdomain { get; set; } = string.Empty;
    public string BaseDomain { get; set; } = string.Empty;
    public string TargetHost { get; set; } = string.Empty;
    public int TargetPort { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>The public host name, e.g. <c>cam.home.lan</c>.</summary>
    public string Fqdn => $"{Subdomain}.{BaseDomain}";

    /// <summary>The proxy destination, e.g. <c>http://192.168.1.20:8123</c>.</summary>
    public string Destination => $"http://{TargetHost}:{TargetPort}";
}
