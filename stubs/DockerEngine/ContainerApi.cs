/*
 * Stand-in for the Docker Engine: the container and exec calls. A container is a record: create
 * keeps the request, start/stop/restart change its state and write a log line of their own, the
 * logs call sends those lines as the engine's multiplexed stream. Health follows the container's
 * Healthcheck: "starting" until its start period and first interval have passed, then "healthy"
 * (no check command is run). Stats are zeros for CPU and memory use, with the host's memory as
 * the limit. Nothing runs, so waiting on a container ends it at once with exit code 127 (command
 * not run), and an exec answers with no output. Archive put keeps the files it is given, archive
 * get hands back those under the asked path.
 */
using System.Buffers.Binary;
using System.Formats.Tar;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static DockerEngine.EngineHost;

namespace DockerEngine;

public static class ContainerApi
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/containers/json", (HttpRequest req) => List(store, req));
        app.MapPost("/containers/create", async (HttpRequest req) => Create(store, req.Query["name"].ToString(), await Body(req)));
        app.MapPost("/containers/{id}/start", (string id) => With(store, id, c => Start(c)));
        app.MapPost("/containers/{id}/stop", (string id) => With(store, id, c => Stop(c, "stopped")));
        app.MapPost("/containers/{id}/restart", (string id) => With(store, id, c =>
        {
            Stop(c, "stopped for restart");
            return Start(c);
        }));
        app.MapDelete("/containers/{id}", (string id, HttpRequest req) => With(store, id, c => Remove(store, c, Flag(req, "force"))));
        app.MapGet("/containers/{id}/json", (string id) => With(store, id, c => Json(Inspect(store, c))));
        app.MapGet("/containers/{id}/stats", (string id) => With(store, id, c => Json(Stats(c))));
        app.MapPost("/containers/{id}/wait", (string id) => With(store, id, c =>
        {
            if (c.Status == "running") Stop(c, "command not run (the engine stand-in runs no process)", 127);
            return Json(new { StatusCode = c.ExitCode });
        }));
        app.MapGet("/containers/{id}/logs", (string id, HttpRequest req) => Logs(store, id, req));
        app.MapGet("/containers/{id}/archive", (string id, HttpRequest req) => GetArchive(store, id, req.Query["path"].ToString(), req.HttpContext.Response));
        app.MapPut("/containers/{id}/archive", (string id, HttpRequest req) => PutArchive(store, id, req));
        app.MapPost("/containers/{id}/exec", async (string id, HttpRequest req) =>
        {
            var body = await Body(req);
            return With(store, id, c =>
            {
                if (c.Status != "running") return Error(409, $"Container {c.Id} is not running");
                var execId = store.NewId("exec/" + c.Id);
                store.Execs[execId] = c.Id;
                return Json(new { Id = execId }, 201);
            });
        });
        app.MapPost("/exec/{id}/start", async (string id, HttpContext ctx) =>
        {
            lock (store.Lock)
                if (!store.Execs.Remove(id)) { ctx.Response.StatusCode = 404; return; }
            // The raw stream of the command's output, empty since nothing is run; started without a
            // length so that the client can take it over as its attached stream.
            ctx.Response.ContentType = "application/vnd.docker.raw-stream";
            await ctx.Response.StartAsync();
        });
    }

    private static IResult With(Store store, string id, Func<ContainerRecord, IResult> action)
    {
        lock (store.Lock)
        {
            var container = store.FindContainer(id);
            return container is null ? Error(404, $"No such container: {id}") : action(container);
        }
    }

    public static long HostMemoryBytes()
    {
        var line = File.Exists("/proc/meminfo") ? File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:")) : null;
        return line is null ? 0 : long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
    }

    private static IResult Create(Store store, string name, JsonObject request)
    {
        lock (store.Lock)
        {
            var imageRef = request["Image"]?.ToString() ?? "";
            var image = store.FindImage(imageRef);
            if (image is null) return Error(404, $"No such image: {imageRef}");
            var id = store.NewId($"container/{name}/{imageRef}");
            // When no name is given, the stub names the container after the first 12 characters of
            // its id, where Docker generates a random two-word name.
            if (string.IsNullOrEmpty(name)) name = id[..12];
            if (store.FindContainer(name) is { } taken && taken.Name == name)
                return Error(409, $"Conflict. The container name \"/{name}\" is already in use by container \"{taken.Id}\". You have to remove (or rename) that container to be able to reuse that name.");
            var mode = request["HostConfig"]?["NetworkMode"]?.ToString();
            var network = store.FindNetwork(string.IsNullOrEmpty(mode) || mode == "default" ? "bridge" : mode);
            if (network is null) return Error(404, $"network {mode} not found");
            var container = new ContainerRecord { Id = id, Name = name, Image = imageRef, ImageId = image.Id, Request = request };
            store.Containers.Add(container);
            if (network.Driver == "bridge") store.Connect(network, container);
            container.Log($"engine stand-in: created container {name} from image {imageRef}");
            return Json(new { Id = id, Warnings = Array.Empty<string>() }, 201);
        }
    }

    private static IResult Start(ContainerRecord c)
    {
        if (c.Status == "running") return Results.StatusCode(304);
        (c.Status, c.StartedAt, c.ExitCode) = ("running", DateTime.UtcNow, 0);
        c.Log("engine stand-in: started (no process is run)");
        return Results.NoContent();
    }

    private static IResult Stop(ContainerRecord c, string why, long exitCode = 0)
    {
        if (c.Status != "running") return Results.StatusCode(304);
        (c.Status, c.FinishedAt, c.ExitCode) = ("exited", DateTime.UtcNow, exitCode);
        c.Log($"engine stand-in: {why}, exit code {exitCode}");
        return Results.NoContent();
    }

    private static IResult Remove(Store store, ContainerRecord c, bool force)
    {
        if (c.Status == "running" && !force)
            return Error(409, $"You cannot remove a running container {c.Id}. Stop the container before attempting removal or force remove");
        store.Containers.Remove(c);
        foreach (var network in store.Networks) network.Endpoints.Remove(c.Id);
        return Results.NoContent();
    }

    /// <summary>The health of a started container with a Healthcheck, from its timings alone.</summary>
    private static (string Status, List<object> Log)? Health(ContainerRecord c)
    {
        var check = c.Request["Healthcheck"];
        var test = check?["Test"]?.AsArray().Select(t => t!.ToString()).ToList();
        if (test is not { Count: > 0 } || test[0] == "NONE" || c.StartedAt is null) return null;
        static TimeSpan Nanos(JsonNode? n, double fallbackSeconds) =>
            n is not null && n.GetValue<long>() > 0 ? TimeSpan.FromTicks(n.GetValue<long>() / 100) : TimeSpan.FromSeconds(fallbackSeconds);
        var interval = Nanos(check!["Interval"], 30);
        var firstCheck = c.StartedAt.Value + Nanos(check["StartPeriod"], 0) + interval;
        var end = c.Status == "running" ? DateTime.UtcNow : c.FinishedAt!.Value;
        var checks = new List<object>();
        for (var at = firstCheck; at <= end && checks.Count < 5; at += interval)
            checks.Add(new { Start = Time(at), End = Time(at), ExitCode = 0, Output = "engine stand-in: check not run" });
        return (checks.Count == 0 ? "starting" : "healthy", checks);
    }

    private static object Inspect(Store store, ContainerRecord c)
    {
        var config = JsonNode.Parse(c.Request.ToJsonString())!.AsObject();
        var host = config["HostConfig"];
        config.Remove("HostConfig");
        config.Remove("NetworkingConfig");
        return new
        {
            c.Id, Created = Time(c.Created), Name = "/" + c.Name, Image = c.ImageId,
            State = new
            {
                c.Status, Running = c.Status == "running", c.ExitCode, Error = "",
                StartedAt = Time(c.StartedAt), FinishedAt = Time(c.FinishedAt),
                Health = Health(c) is { } h ? new { h.Status, FailingStreak = 0, h.Log } : null,
            },
            Config = config, HostConfig = host,
            NetworkSettings = new
            {
                Networks = store.Networks.Where(n => n.Endpoints.ContainsKey(c.Id)).ToDictionary(n => n.Name, n => new
                {
                    NetworkID = n.Id, IPAddress = n.Endpoints[c.Id], IPPrefixLen = 16, Gateway = $"172.{n.Subnet}.0.1",
                }),
            },
        };
    }

    private static string Ago(DateTime t)
    {
        var d = DateTime.UtcNow - t;
        return d.TotalSeconds < 60 ? $"{(int)d.TotalSeconds} seconds" : d.TotalMinutes < 60 ? $"{(int)d.TotalMinutes} minutes"
            : d.TotalHours < 48 ? $"{(int)d.TotalHours} hours" : $"{(int)d.TotalDays} days";
    }

    private static IResult List(Store store, HttpRequest req)
    {
        var filters = Filters(req);
        var all = Flag(req, "all");
        lock (store.Lock)
        {
            // Only the label and name filters are applied here. Docker also filters on status, id,
            // ancestor and others, which this stub ignores, so such a query can list more
            // containers than Docker would.
            var list = store.Containers.Where(c => all || c.Status == "running")
                .Where(c => !filters.TryGetValue("label", out var labels) || labels.All(l =>
                    l.Split('=', 2) is var kv && c.Labels.TryGetValue(kv[0], out var v) && (kv.Length == 1 || v == kv[1])))
                .Where(c => !filters.TryGetValue("name", out var names) || names.Any(n => Regex.IsMatch(c.Name, n)))
                .Select(c =>
                {
                    var health = Health(c)?.Status;
                    return new
                    {
                        c.Id, Names = new[] { "/" + c.Name }, c.Image, ImageID = c.ImageId, Created = Unix(c.Created),
                        State = c.Status, c.Labels,
                        Status = c.Status switch
                        {
                            "running" => $"Up {Ago(c.StartedAt!.Value)}" + (health is null ? "" : $" ({health})"),
                            "exited" => $"Exited ({c.ExitCode}) {Ago(c.FinishedAt!.Value)} ago",
                            _ => "Created",
                        },
                    };
                }).ToList();
            return Json(list);
        }
    }

    private static object Stats(ContainerRecord c)
    {
        var cpu = new { cpu_usage = new { total_usage = 0, percpu_usage = Array.Empty<long>() }, system_cpu_usage = 0, online_cpus = Environment.ProcessorCount };
        // The memory limit is always the host total, or zero where /proc/meminfo is absent. Docker
        // instead reports the container's own limit when HostConfig sets one.
        return new
        {
            read = Time(DateTime.UtcNow), name = "/" + c.Name, id = c.Id, cpu_stats = cpu, precpu_stats = cpu,
            memory_stats = new { usage = 0, limit = HostMemoryBytes(), stats = new Dictionary<string, long>() },
        };
    }

    /// <summary>The container's log lines as stdout frames (8-byte header, then the line); with
    /// follow, new lines go on being sent while the container runs.</summary>
    private static async Task Logs(Store store, string id, HttpRequest req)
    {
        var response = req.HttpContext.Response;
        ContainerRecord? c;
        int sent = 0;
        List<(DateTime At, string Line)> lines = new();
        lock (store.Lock)
        {
            c = store.FindContainer(id);
            var tail = int.TryParse(req.Query["tail"], out var t) ? t : int.MaxValue;
            if (c is not null) (lines, sent) = (c.Logs.Skip(Math.Max(0, c.Logs.Count - tail)).ToList(), c.Logs.Count);
        }
        if (c is null)
        {
            response.StatusCode = 404;
            await response.WriteAsJsonAsync(new { message = $"No such container: {id}" });
            return;
        }
        response.ContentType = "application/vnd.docker.multiplexed-stream";
        await response.StartAsync();
        var follow = Flag(req, "follow");
        var ct = req.HttpContext.RequestAborted;
        while (true)
        {
            foreach (var (at, line) in lines)
            {
                // Every line gets a timestamp prefix and goes out as stdout, whatever the
                // timestamps, stdout, stderr, since and until options say. Docker adds timestamps
                // only when asked and honours those options.
                var payload = Encoding.UTF8.GetBytes($"{Time(at)} {line}\n");
                var header = new byte[8];
                header[0] = 1;
                BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)payload.Length);
                await response.Body.WriteAsync(header, ct);
                await response.Body.WriteAsync(payload, ct);
            }
            await response.Body.FlushAsync(ct);
            bool running;
            lock (store.Lock)
            {
                running = store.Containers.Contains(c) && c.Status == "running";
                lines = c.Logs.Skip(sent).ToList();
                sent = c.Logs.Count;
            }
            if (!follow || (!running && lines.Count == 0) || ct.IsCancellationRequested) return;
            if (lines.Count == 0) await Task.Delay(500, ct).ContinueWith(_ => { });
        }
    }

    private static async Task GetArchive(Store store, string id, string path, HttpResponse response)
    {
        List<(string Name, byte[] Data)> files;
        lock (store.Lock)
        {
            var dir = path.TrimEnd('.').TrimEnd('/') + "/";
            files = (store.FindContainer(id)?.Files ?? new()).Where(f => f.Key == path || f.Key.StartsWith(dir))
                .Select(f => (f.Key == path ? Path.GetFileName(path) : f.Key[dir.Length..], f.Value)).ToList();
        }
        if (files.Count == 0)
        {
            response.StatusCode = 404;
            await response.WriteAsJsonAsync(new { message = $"Could not find the file {path} in container {id}" });
            return;
        }
        // The stat has a fixed mode of 0644 and the current time, where Docker reports the path's
        // own mode and modification time.
        var stat = JsonSerializer.Serialize(new { name = Path.GetFileName(path), size = files.Sum(f => f.Data.Length), mode = 420, mtime = Time(DateTime.UtcNow), linkTarget = "" });
        response.Headers["X-Docker-Container-Path-Stat"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(stat));
        response.ContentType = "application/x-tar";
        using var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, leaveOpen: true))
        {
            foreach (var (name, data) in files)
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
        }
        await response.Body.WriteAsync(tar.ToArray());
    }

    private static async Task<IResult> PutArchive(Store store, string id, HttpRequest req)
    {
        var dir = req.Query["path"].ToString().TrimEnd('/');
        var files = new Dictionary<string, byte[]>();
        using var body = new MemoryStream();
        await req.Body.CopyToAsync(body);
        body.Position = 0;
        using (var reader = new TarReader(body))
        {
            while (reader.GetNextEntry() is { } entry)
            {
                if (entry.DataStream is null) continue;
                using var data = new MemoryStream();
                entry.DataStream.CopyTo(data);
                files[$"{dir}/{entry.Name.TrimStart('.', '/')}"] = data.ToArray();
            }
        }
        // Files are kept under any target path, where Docker answers 404 when that directory does
        // not exist in the container.
        return With(store, id, c =>
        {
            foreach (var (path, data) in files) c.Files[path] = data;
            return Results.Ok();
        });
    }
}
