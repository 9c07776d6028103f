/*
 * Stand-in for the Docker Engine API (the daemon behind /var/run/docker.sock), for machines where
 * no container engine can run. It listens on the unix socket given as its first argument (or in
 * DOCKER_ENGINE_SOCKET) and answers the Engine API calls that the program's DockerRuntimeService
 * makes through Docker.DotNet: ping, info, version, images, containers, exec, volumes and networks.
 * Everything is an in-memory record (Records.cs) built from what the caller sent; no registry is
 * reached and no process is run. Errors of a pull, load or build come inside the 200 progress
 * stream, as the Podman Docker-compatible API sends them; other errors are {"message": ...} with
 * the engine's status codes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DockerEngine;

public static class EngineHost
{
    public static async Task Main(string[] args)
    {
        var socket = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("DOCKER_ENGINE_SOCKET")
                     ?? throw new ArgumentException("usage: DockerEngine <socket path>");
        var app = Build(socket);
        await app.RunAsync();
    }

    /// <summary>The engine's web host on <paramref name="socketPath"/>, not yet started.</summary>
    public static WebApplication Build(string socketPath)
    {
        if (File.Exists(socketPath)) File.Delete(socketPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(socketPath))!);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.ListenUnixSocket(socketPath));
        var app = builder.Build();
        var store = new Store();
        MapSystem(app, store);
        ImageApi.Map(app, store);
        ContainerApi.Map(app, store);
        NetworkApi.Map(app, store);
        return app;
    }

    private static readonly JsonSerializerOptions Plain = new();

    /// <summary>JSON with the property names exactly as written (the Engine API's own casing).</summary>
    public static IResult Json(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, Plain), "application/json", Encoding.UTF8, status);

    public static IResult Error(int status, string message) => Json(new { message }, status);

    public static bool Flag(HttpRequest request, string name) =>
        request.Query[name].ToString() is "1" or "true" or "True";

    /// <summary>The "filters" query argument: {"label":{"a=b":true}} as filter name to its values.</summary>
    public static Dictionary<string, List<string>> Filters(HttpRequest request)
    {
        var result = new Dictionary<string, List<string>>();
        if (string.IsNullOrEmpty(request.Query["filters"])) return result;
        foreach (var (key, node) in JsonNode.Parse(request.Query["filters"]!)!.AsObject())
            result[key] = node is JsonObject o ? o.Where(kv => kv.Value?.GetValue<bool>() != false).Select(kv => kv.Key).ToList()
                : node!.AsArray().Select(v => v!.ToString()).ToList();
        return result;
    }

    public static async Task<JsonObject> Body(HttpRequest request) =>
        (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();

    public static string Time(DateTime? t) => (t ?? DateTime.MinValue).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");

    public static long Unix(DateTime t) => new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeSeconds();

    /// <summary>Writes one JSON message of a progress stream (pull, load, build) and sends it.</summary>
    public static async Task Message(HttpResponse response, object message)
    {
        await response.WriteAsync(JsonSerializer.Serialize(message, Plain) + "\r\n");
        await response.Body.FlushAsync();
    }

    private static void MapSystem(WebApplication app, Store store)
    {
        app.MapGet("/_ping", () => Results.Text("OK"));
        app.MapGet("/version", () => Json(new
        {
            Version = "stand-in", ApiVersion = "1.43", MinAPIVersion = "1.24", Os = "linux", Arch = "amd64",
            KernelVersion = Environment.OSVersion.Version.ToString(),
            Components = new[] { new { Name = "Engine", Version = "stand-in" } },
        }));
        app.MapGet("/info", () =>
        {
            lock (store.Lock)
                return Json(new
                {
                    Containers = store.Containers.Count,
                    ContainersRunning = store.Containers.Count(c => c.Status == "running"),
                    ContainersStopped = store.Containers.Count(c => c.Status != "running"),
                    Images = store.Images.Count,
                    Driver = "none", OperatingSystem = "Docker Engine stand-in", OSType = "linux", Architecture = "x86_64",
                    KernelVersion = Environment.OSVersion.Version.ToString(), NCPU = Environment.ProcessorCount,
                    MemTotal = ContainerApi.HostMemoryBytes(), ServerVersion = "stand-in", Name = Environment.MachineName,
                });
        });
    }
}
