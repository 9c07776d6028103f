/*
 * Stand-in for the Docker Engine: the image calls. A pull records the image it was asked for (no
 * registry is reached; its id is the digest of the reference, so pulling it again finds it up to
 * date) and fails only on a reference that is not a valid image reference. A load reads the
 * docker-save tarball it is given (manifest.json, the image config, the layer sizes). A build reads
 * the Dockerfile of the context it is given and records one history entry per instruction, running
 * none. Prune honours the dangling filter: dangling=true (the default) removes unused untagged
 * images, dangling=false every unused image.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static DockerEngine.EngineHost;

namespace DockerEngine;

public static partial class ImageApi
{
    // The image reference grammar: lowercase path components, an optional registry host first.
    [GeneratedRegex(@"^(?:[a-zA-Z0-9-]+(?:\.[a-zA-Z0-9-]+)*(?::[0-9]+)?/)?[a-z0-9]+(?:(?:[._]|__|-+)[a-z0-9]+)*(?:/[a-z0-9]+(?:(?:[._]|__|-+)[a-z0-9]+)*)*$")]
    private static partial Regex Repository();

    [GeneratedRegex(@"^[\w][\w.-]{0,127}$")]
    private static partial Regex TagPattern();

    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]*(?:[-_+.][A-Za-z][A-Za-z0-9]*)*:[0-9a-fA-F]{32,}$")]
    private static partial Regex DigestPattern();

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/images/json", (HttpRequest req) => List(store, req));
        app.MapPost("/images/create", (HttpRequest req) => Pull(store, req));
        app.MapPost("/images/load", (HttpRequest req) => Load(store, req));
        app.MapPost("/images/prune", (HttpRequest req) => Prune(store, req));
        app.MapPost("/build", (HttpRequest req) => Build(store, req));
        // Image names hold slashes, so the rest of the path is split here.
        app.Map("/images/{**rest}", (HttpRequest req, string rest) =>
        {
            lock (store.Lock)
            {
                var (name, op) = rest.EndsWith("/json") ? (rest[..^5], "json")
                    : rest.EndsWith("/history") ? (rest[..^8], "history")
                    : rest.EndsWith("/tag") ? (rest[..^4], "tag") : (rest, req.Method);
                var image = store.FindImage(name);
                if (image is null) return Error(404, $"No such image: {name}");
                return op switch
                {
                    "json" => Json(Inspect(image)),
                    "history" => Json(image.History.Select((h, i) => new
                    {
                        Id = i == image.History.Count - 1 ? image.Id : "<missing>", Created = Unix(h.Created),
                        h.CreatedBy, h.Size, h.Comment, Tags = i == image.History.Count - 1 ? image.Tags : null,
                    }).Reverse()),
                    "tag" => TagImage(store, image, req),
                    "DELETE" => Delete(store, image, name, Flag(req, "force")),
                    _ => Error(404, "page not found"),
                };
            }
        });
    }

    /// <summary>
    /// Config holds only Labels and User, while Docker's inspect gives the image's full config,
    /// including Env, Cmd, Entrypoint and ExposedPorts.
    /// </summary>
    private static object Inspect(ImageRecord i) => new
    {
        i.Id, RepoTags = i.Tags, RepoDigests = i.Digests, Created = Time(i.Created), i.Size, VirtualSize = i.Size,
        i.Architecture, i.Os, Config = new { i.Labels, i.User },
    };

    private static IResult List(Store store, HttpRequest req)
    {
        var filters = Filters(req);
        lock (store.Lock)
        {
            var images = store.Images.AsEnumerable();
            // Only the reference and dangling filters are applied. Docker's label, before and
            // since filters are ignored here, so such queries return more images than Docker
            // would.
            if (filters.TryGetValue("reference", out var refs))
                images = images.Where(i => i.Tags.Any(t => refs.Any(r => Matches(r, t))));
            if (filters.TryGetValue("dangling", out var dangling))
                images = images.Where(i => (i.Tags.Count == 0) == dangling.Contains("true"));
            return Json(images.Select(i => new
            {
                i.Id, RepoTags = i.Tags, RepoDigests = i.Digests, Created = Unix(i.Created), i.Size, VirtualSize = i.Size,
                i.Labels, Containers = store.Containers.Count(c => c.ImageId == i.Id),
            }).ToList());
        }
    }

    /// <summary>A reference filter names a repository (any tag) or repository:tag, with * as wildcard.</summary>
    private static bool Matches(string filter, string tag)
    {
        var pattern = "^" + Regex.Escape(filter).Replace(@"\*", "[^/]*") + "$";
        return Regex.IsMatch(tag, pattern) || Regex.IsMatch(tag[..tag.LastIndexOf(':')], pattern);
    }

    private static async Task Pull(Store store, HttpRequest req)
    {
        var repo = req.Query["fromImage"].ToString();
        var tag = req.Query["tag"].ToString();
        if (string.IsNullOrEmpty(tag) && repo.LastIndexOf(':') > repo.LastIndexOf('/')) (repo, tag) = (repo[..repo.LastIndexOf(':')], repo[(repo.LastIndexOf(':') + 1)..]);
        if (string.IsNullOrEmpty(tag)) tag = "latest";
        var isDigest = tag.Contains(':');
        var reference = isDigest ? $"{repo}@{tag}" : $"{repo}:{tag}";
        var response = req.HttpContext.Response;
        response.ContentType = "application/json";

        var problem = !Repository().IsMatch(repo) ? (repo.Any(char.IsUpper) ? "repository name must be lowercase" : "invalid reference format")
            : isDigest ? (DigestPattern().IsMatch(tag) ? null : "invalid digest format")
            : TagPattern().IsMatch(tag) ? null : "invalid tag format";
        if (problem is not null)
        {
            var text = $"invalid reference format: {problem} ({reference})";
            await Message(response, new { errorDetail = new { message = text }, error = text });
            return;
        }

        string status;
        lock (store.Lock)
        {
            var id = "sha256:" + Store.Digest(reference);
            var image = store.Images.FirstOrDefault(i => i.Id == id);
            status = image is null ? $"Downloaded newer image for {reference}" : $"Image is up to date for {reference}";
            if (image is null)
            {
                image = new ImageRecord { Id = id, History = { (DateTime.UtcNow, $"pulled {reference} (stand-in: no layers)", 0, "") } };
                store.Images.Add(image);
            }
            if (isDigest) { if (!image.Digests.Contains(reference)) image.Digests.Add(reference); }
            else store.Tag(image, reference);
        }
        await Message(response, new { status = $"Pulling from {repo}", id = tag });
        await Message(response, new { status = $"Digest: sha256:{Store.Digest(reference)}" });
        await Message(response, new { status = $"Status: {status}" });
    }

    private static async Task Load(Store store, HttpRequest req)
    {
        var response = req.HttpContext.Response;
        response.ContentType = "application/json";
        var files = new Dictionary<string, byte[]>();
        var sizes = new Dictionary<string, long>();
        try
        {
            using var buffer = new MemoryStream();
            await req.Body.CopyToAsync(buffer);
            buffer.Position = 0;
            Stream tar = buffer.Length > 2 && buffer.GetBuffer()[0] == 0x1f && buffer.GetBuffer()[1] == 0x8b
                ? new GZipStream(buffer, CompressionMode.Decompress) : buffer;
            using var reader = new TarReader(tar);
            while (reader.GetNextEntry() is { } entry)
            {
                sizes[entry.Name] = entry.Length;
                if (entry.DataStream is null || !(entry.Name == "manifest.json" || entry.Name.EndsWith(".json") || entry.Name.StartsWith("blobs/")) || entry.Length > 1 << 20) continue;
                using var ms = new MemoryStream();
                entry.DataStream.CopyTo(ms);
                files[entry.Name] = ms.ToArray();
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or EndOfStreamException)
        {
            files.Clear();
        }
        if (!files.TryGetValue("manifest.json", out var manifestBytes))
        {
            const string text = "open manifest.json: no such file or directory (the upload is not a docker-save tarball)";
            await Message(response, new { errorDetail = new { message = text }, error = text });
            return;
        }

        var loaded = new List<string>();
        lock (store.Lock)
        {
            foreach (var entry in JsonNode.Parse(manifestBytes)!.AsArray())
            {
                var configName = entry!["Config"]!.ToString();
                var configBytes = files.GetValueOrDefault(configName) ?? Array.Empty<byte>();
                var config = configBytes.Length > 0 ? JsonNode.Parse(configBytes) : null;
                var id = "sha256:" + Convert.ToHexString(SHA256.HashData(configBytes)).ToLowerInvariant();
                var image = store.Images.FirstOrDefault(i => i.Id == id);
                if (image is null)
                {
                    image = new ImageRecord
                    {
                        Id = id,
                        Created = DateTime.TryParse(config?["created"]?.ToString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var c) ? c : DateTime.UtcNow,
                        Size = entry["Layers"]?.AsArray().Sum(l => sizes.GetValueOrDefault(l!.ToString())) ?? 0,
                        Architecture = config?["architecture"]?.ToString() ?? "amd64",
                        Os = config?["os"]?.ToString() ?? "linux",
                        Labels = config?["config"]?["Labels"] is JsonObject labels ? labels.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "") : new(),
                        User = config?["config"]?["User"]?.ToString(),
                        History = config?["history"]?.AsArray().Select(h => (
                            DateTime.TryParse(h!["created"]?.ToString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var hc) ? hc : DateTime.UtcNow,
                            h["created_by"]?.ToString() ?? "", 0L, h["comment"]?.ToString() ?? "")).ToList() ?? new(),
                    };
                    store.Images.Add(image);
                }
                var tags = entry["RepoTags"]?.AsArray().Select(t => t!.ToString()).ToList() ?? new();
                foreach (var tag in tags) store.Tag(image, tag);
                loaded.AddRange(tags.Count > 0 ? tags.Select(t => "Loaded image: " + t) : new[] { "Loaded image ID: " + id });
            }
        }
        foreach (var line in loaded) await Message(response, new { stream = line + "\n" });
    }

    private static IResult Prune(Store store, HttpRequest req)
    {
        // Only the dangling filter is read. Docker's until and label prune filters are ignored, so
        // they narrow nothing here.
        var dangling = !Filters(req).TryGetValue("dangling", out var values) || values.Contains("true") || values.Contains("1");
        lock (store.Lock)
        {
            var gone = store.Images.Where(i => !store.InUse(i) && (!dangling || i.Tags.Count == 0)).ToList();
            foreach (var image in gone) store.Images.Remove(image);
            return Json(new
            {
                ImagesDeleted = gone.SelectMany(Removed).ToList(),
                SpaceReclaimed = gone.Sum(i => i.Size),
            });
        }
    }

    private static IResult TagImage(Store store, ImageRecord image, HttpRequest req)
    {
        var repo = req.Query["repo"].ToString();
        var tag = req.Query["tag"].ToString();
        if (!Repository().IsMatch(repo) || (tag.Length > 0 && !TagPattern().IsMatch(tag)))
            return Error(400, $"invalid reference format: {repo}:{tag}");
        store.Tag(image, $"{repo}:{(tag.Length > 0 ? tag : "latest")}");
        return Results.StatusCode(201);
    }

    private static IResult Delete(Store store, ImageRecord image, string name, bool force)
    {
        var tag = Store.NormalizeTag(name);
        // A name that is one of several tags only loses that tag.
        if (image.Tags.Contains(tag) && image.Tags.Count > 1)
        {
            image.Tags.Remove(tag);
            return Json(new[] { new { Untagged = tag } });
        }
        // With force the image is removed even when a running container uses it, where Docker
        // refuses that case even with force. An image named by its id also goes whole with every
        // tag, where Docker needs force when several repositories reference it.
        var user = store.Containers.FirstOrDefault(c => c.ImageId == image.Id);
        if (user is not null && !force)
            return Error(409, $"conflict: unable to remove repository reference \"{name}\" (must force) - container {user.Id[..12]} is using its referenced image {image.Id[7..19]}");
        store.Images.Remove(image);
        return Json(Removed(image).ToList());
    }

    /// <summary>The answer lines of a removal: each tag untagged, then the image deleted.</summary>
    private static IEnumerable<Dictionary<string, string>> Removed(ImageRecord image) =>
        image.Tags.Select(t => new Dictionary<string, string> { ["Untagged"] = t })
            .Append(new Dictionary<string, string> { ["Deleted"] = image.Id });

    private static async Task Build(Store store, HttpRequest req)
    {
        var response = req.HttpContext.Response;
        response.ContentType = "application/json";
        var dockerfileName = req.Query["dockerfile"].ToString() is { Length: > 0 } d ? d : "Dockerfile";
        using var context = new MemoryStream();
        await req.Body.CopyToAsync(context);
        var contextBytes = context.ToArray();
        context.Position = 0;
        string? dockerfile = null;
        // The context is read as a plain tar. Docker also accepts it compressed with gzip, bzip2
        // or xz, and such a context is not unpacked here.
        using (var reader = new TarReader(context))
        {
            while (reader.GetNextEntry() is { } entry)
            {
                if (entry.DataStream is null || entry.Name.TrimStart('.', '/') != dockerfileName.TrimStart('.', '/')) continue;
                dockerfile = new StreamReader(entry.DataStream).ReadToEnd();
            }
        }
        if (dockerfile is null)
        {
            var text = $"Cannot locate specified Dockerfile: {dockerfileName}";
            await Message(response, new { errorDetail = new { message = text }, error = text });
            return;
        }

        // Instructions with their continuation lines joined; comments and blank lines dropped.
        var steps = Regex.Replace(dockerfile, @"\\\r?\n", " ").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        var labels = new Dictionary<string, string>();
        string? user = null;
        // Only USER and LABEL are read. ARG and ENV are not applied, so variables in labels stay
        // unexpanded, and no instruction is rejected, not even a missing FROM, where Docker fails
        // such a build.
        foreach (var step in steps)
        {
            var (word, rest) = (step.Split(' ', 2)[0].ToUpperInvariant(), step.Contains(' ') ? step.Split(' ', 2)[1].Trim() : "");
            if (word == "USER") user = rest;
            if (word == "LABEL")
                foreach (Match m in Regex.Matches(rest, "([^\\s=]+)=(\"[^\"]*\"|\\S+)")) labels[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
        }
        var image = new ImageRecord
        {
            Id = "sha256:" + Convert.ToHexString(SHA256.HashData(contextBytes)).ToLowerInvariant(),
            Size = contextBytes.Length, Labels = labels, User = user,
            History = steps.Select(s => (DateTime.UtcNow, s + " (stand-in: not run)", 0L, "")).ToList(),
        };
        // Only the t query option is used here; Docker's labels and buildargs build options are
        // ignored.
        var tags = req.Query["t"].Select(t => Store.NormalizeTag(t!)).ToList();
        lock (store.Lock)
        {
            var existing = store.Images.FirstOrDefault(i => i.Id == image.Id);
            if (existing is null) store.Images.Add(image);
            foreach (var tag in tags) store.Tag(existing ?? image, tag);
        }
        for (var i = 0; i < steps.Count; i++) await Message(response, new { stream = $"Step {i + 1}/{steps.Count} : {steps[i]}\n" });
        await Message(response, new { aux = new { ID = image.Id } });
        await Message(response, new { stream = $"Successfully built {image.Id[7..19]}\n" });
        foreach (var tag in tags) await Message(response, new { stream = $"Successfully tagged {tag}\n" });
    }
}
