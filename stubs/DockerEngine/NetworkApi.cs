/*
 * Stand-in for the Docker Engine: the network and volume calls. A network is a record of the
 * containers connected to it, each with an address from the network's own 172.x.0.0/16 range; a
 * volume is a name. Removing a network that still has containers, or a volume a container mounts,
 * is refused with 409 as the engine refuses it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static DockerEngine.EngineHost;

namespace DockerEngine;

/// <summary>
/// Serves the network and volume routes from the shared Store, with each handler holding
/// store.Lock.
/// </summary>
public static class NetworkApi
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/networks", (HttpRequest req) =>
        {
            var names = Filters(req).GetValueOrDefault("name");
            lock (store.Lock)
                return Json(store.Networks.Where(n => names is null || names.Any(n.Name.Contains)).Select(n => Describe(store, n)).ToList());
        });
        app.MapGet("/networks/{id}", (string id) =>
        {
            lock (store.Lock)
                return store.FindNetwork(id) is { } n ? Json(Describe(store, n)) : Error(404, $"network {id} not found");
        });
        app.MapPost("/networks/create", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var name = body["Name"]?.ToString() ?? "";
            lock (store.Lock)
            {
                if (name.Length == 0) return Error(400, "network name is required");
                if (store.FindNetwork(name) is { } existing && existing.Name == name) return Error(409, $"network with name {name} already exists");
                var network = store.AddNetwork(name, body["Driver"]?.ToString() is { Length: > 0 } d ? d : "bridge");
                return Json(new { Id = network.Id, Warning = "" }, 201);
            }
        });
        app.MapPost("/networks/{id}/connect", async (string id, HttpRequest req) =>
        {
            var containerId = (await Body(req))["Container"]?.ToString() ?? "";
            lock (store.Lock)
            {
                var network = store.FindNetwork(id);
                if (network is null) return Error(404, $"network {id} not found");
                var container = store.FindContainer(containerId);
                if (container is null) return Error(404, $"No such container: {containerId}");
                if (network.Endpoints.ContainsKey(container.Id))
                    return Error(403, $"endpoint with name {container.Name} already exists in network {network.Name}");
                store.Connect(network, container);
                return Results.Ok();
            }
        });
        app.MapDelete("/networks/{id}", (string id) =>
        {
            lock (store.Lock)
            {
                var network = store.FindNetwork(id);
                if (network is null) return Error(404, $"network {id} not found");
                if (network.Endpoints.Count > 0) return Error(409, $"error while removing network: network {network.Name} id {network.Id} has active endpoints");
                // Docker refuses to remove its predefined bridge, host and none networks, but this
                // stub removes them when they have no endpoints.
                store.Networks.Remove(network);
                return Results.NoContent();
            }
        });

        app.MapPost("/volumes/create", async (HttpRequest req) =>
        {
            var name = (await Body(req))["Name"]?.ToString();
            lock (store.Lock)
            {
                if (string.IsNullOrEmpty(name)) name = store.NewId("volume");
                var volume = store.Volumes.FirstOrDefault(v => v.Name == name);
                if (volume is null) store.Volumes.Add(volume = new VolumeRecord { Name = name });
                return Json(new
                {
                    volume.Name, Driver = "local", Mountpoint = $"/var/lib/docker/volumes/{name}/_data",
                    CreatedAt = Time(volume.Created), Scope = "local", Labels = new Dictionary<string, string>(),
                }, 201);
            }
        });
        app.MapDelete("/volumes/{name}", (string name) =>
        {
            lock (store.Lock)
            {
                var volume = store.Volumes.FirstOrDefault(v => v.Name == name);
                if (volume is null) return Error(404, $"get {name}: no such volume");
                // Only HostConfig.Binds is checked here, while Docker also counts a volume mounted
                // through HostConfig.Mounts as in use.
                var user = store.Containers.FirstOrDefault(c => c.Request["HostConfig"]?["Binds"]?.AsArray()
                    .Any(b => b!.ToString().Split(':')[0] == name) == true);
                if (user is not null) return Error(409, $"remove {name}: volume is in use - [{user.Id}]");
                store.Volumes.Remove(volume);
                return Results.NoContent();
            }
        });
    }

    /// <summary>
    /// Host and none networks get a subnet and gateway here too, unlike Docker, which lists none
    /// for them.
    /// </summary>
    private static object Describe(Store store, NetworkRecord n) => new
    {
        n.Name, n.Id, Created = Time(n.Created), Scope = "local", n.Driver,
        IPAM = new { Driver = "default", Config = new[] { new { Subnet = $"172.{n.Subnet}.0.0/16", Gateway = $"172.{n.Subnet}.0.1" } } },
        Containers = n.Endpoints.ToDictionary(e => e.Key, e => new
        {
            Name = store.Containers.FirstOrDefault(c => c.Id == e.Key)?.Name ?? "", EndpointID = Store.Digest(n.Id + e.Key),
            IPv4Address = e.Value + "/16",
        }),
    };
}
