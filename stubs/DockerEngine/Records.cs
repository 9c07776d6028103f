/*
 * Stand-in for the Docker Engine: the in-memory records it keeps (images, containers, networks,
 * volumes) and the look-ups the API handlers share. Nothing is run: a container is a record whose
 * state changes on start, stop and restart, and whose log lines are the ones this engine writes for
 * those changes. Ids are SHA-256 digests of what the caller sent, so nothing here is random.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DockerEngine;

public sealed class ImageRecord
{
    public required string Id { get; init; }
    public List<string> Tags { get; } = new();
    public List<string> Digests { get; } = new();
    public DateTime Created { get; init; } = DateTime.UtcNow;
    public long Size { get; init; }
    public string Architecture { get; init; } = "amd64";
    public string Os { get; init; } = "linux";
    public Dictionary<string, string> Labels { get; init; } = new();
    public string? User { get; init; }
    public List<(DateTime Created, string CreatedBy, long Size, string Comment)> History { get; init; } = new();
}

public sealed class ContainerRecord
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public required string Image { get; init; }
    public required string ImageId { get; init; }
    /// <summary>The create request as the caller sent it (Config fields and HostConfig).</summary>
    public required JsonObject Request { get; init; }
    public DateTime Created { get; } = DateTime.UtcNow;
    public string Status { get; set; } = "created";
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public long ExitCode { get; set; }
    public List<(DateTime At, string Line)> Logs { get; } = new();
    public Dictionary<string, byte[]> Files { get; } = new();

    public Dictionary<string, string> Labels =>
        Request["Labels"] is JsonObject l ? l.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "") : new();

    public void Log(string line) => Logs.Add((DateTime.UtcNow, line));
}

public sealed class NetworkRecord
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Driver { get; init; } = "bridge";
    public int Subnet { get; init; }
    public DateTime Created { get; } = DateTime.UtcNow;
    /// <summary>Container id to the address it was given on this network.</summary>
    public Dictionary<string, string> Endpoints { get; } = new();
    public int NextHost { get; set; } = 2;
}

public sealed class VolumeRecord
{
    public required string Name { get; init; }
    public DateTime Created { get; } = DateTime.UtcNow;
}

/// <summary>All records of the engine; every handler works under <see cref="Lock"/>.</summary>
public sealed class Store
{
    public object Lock { get; } = new();
    public List<ImageRecord> Images { get; } = new();
    public List<ContainerRecord> Containers { get; } = new();
    public List<NetworkRecord> Networks { get; } = new();
    public List<VolumeRecord> Volumes { get; } = new();
    public Dictionary<string, string> Execs { get; } = new();
    private long _sequence;

    public Store()
    {
        // The networks every engine has from its start.
        foreach (var name in new[] { "bridge", "host", "none" }) AddNetwork(name, name == "bridge" ? "bridge" : name);
    }

    public static string Digest(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>A fresh id: the digest of what identifies the object plus the engine's own counter.</summary>
    public string NewId(string what) => Digest($"{what}/{Interlocked.Increment(ref _sequence)}");

    public NetworkRecord AddNetwork(string name, string driver)
    {
        var network = new NetworkRecord { Id = NewId("network/" + name), Name = name, Driver = driver, Subnet = 17 + Networks.Count };
        Networks.Add(network);
        return network;
    }

    /// <summary>"nginx" and "nginx:latest" name the same image; a digest reference stays as it is.</summary>
    public static string NormalizeTag(string reference)
    {
        if (reference.Contains('@')) return reference;
        var slash = reference.LastIndexOf('/');
        return reference.LastIndexOf(':') > slash ? reference : reference + ":latest";
    }

    public ImageRecord? FindImage(string reference)
    {
        var tag = NormalizeTag(reference);
        var hex = reference.StartsWith("sha256:") ? reference[7..] : reference;
        return Images.FirstOrDefault(i => i.Tags.Contains(tag) || i.Digests.Contains(reference))
               ?? (hex.Length >= 4 && hex.All(Uri.IsHexDigit) ? Images.FirstOrDefault(i => i.Id[7..].StartsWith(hex)) : null);
    }

    /// <summary>By id, id prefix, or name (with or without the leading slash).</summary>
    public ContainerRecord? FindContainer(string idOrName)
    {
        var name = idOrName.TrimStart('/');
        return Containers.FirstOrDefault(c => c.Id == idOrName || c.Name == name)
               ?? (idOrName.Length >= 4 ? Containers.FirstOrDefault(c => c.Id.StartsWith(idOrName)) : null);
    }

    public NetworkRecord? FindNetwork(string idOrName) =>
        Networks.FirstOrDefault(n => n.Name == idOrName || n.Id == idOrName)
        ?? (idOrName.Length >= 4 ? Networks.FirstOrDefault(n => n.Id.StartsWith(idOrName)) : null);

    /// <summary>Puts a tag on one image, taking it off any other image that had it.</summary>
    public void Tag(ImageRecord image, string tag)
    {
        foreach (var other in Images) other.Tags.Remove(tag);
        image.Tags.Add(tag);
    }

    public bool InUse(ImageRecord image) => Containers.Any(c => c.ImageId == image.Id);

    public string Connect(NetworkRecord network, ContainerRecord container)
    {
        var address = $"172.{network.Subnet}.0.{network.NextHost++}";
        network.Endpoints[container.Id] = address;
        return address;
    }
}
