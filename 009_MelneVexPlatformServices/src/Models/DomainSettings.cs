/*
 * Holds the default domain and host names, and builds https URLs as host, dot, DefaultDomain.
 */
namespace MelneVex.Platform.Services.Models;

public class DomainSettings
{
    public string DefaultDomain { get; set; } = "mylan.test";
    public string AdminHostname { get; set; } = "admin";
    public string WorkspaceHostname { get; set; } = "workspace";
    public List<string> SearchDomains { get; set; } = new();

    public string AdminUrl => $"https://{AdminHostname}.{DefaultDomain}";
    public string WorkspaceUrl => $"https://{WorkspaceHostname}.{DefaultDomain}";
    /// <summary>
    /// The subdomain is inserted unchecked, so an empty one yields a host that starts with a dot.
    /// </summary>
    public string GetAppUrl(string subdomain) => $"https://{subdomain}.{DefaultDomain}";
}
