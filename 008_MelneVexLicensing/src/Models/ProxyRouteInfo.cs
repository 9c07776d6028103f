/*
 * Holds a route id, cluster id, host and destination as settable strings, all defaulting to empty.
 */
namespace MelneVex.Licensing.Models;

public class ProxyRouteInfo
{
    public string RouteId { get; set; } = string.Empty;
    public string ClusterId { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
}
