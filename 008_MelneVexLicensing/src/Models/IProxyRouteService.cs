/*
 * Declares operations to add, remove and list app reverse-proxy routes, each keyed by an instance
 * id.
 */
namespace MelneVex.Licensing.Models;

public interface IProxyRouteService
{
    /// <summary>Adds an app reverse proxy route.</summary>
    void AddAppRoute(string instanceId, string host, string destinationAddress);

    /// <summary>Removes an app reverse proxy route.</summary>
    void RemoveAppRoute(string instanceId);

    /// <summary>Gets all registered routes.</summary>
    List<ProxyRouteInfo> GetRoutes();
}
