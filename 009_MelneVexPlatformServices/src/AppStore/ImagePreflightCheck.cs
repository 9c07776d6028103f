/*
 * Before deployment, scans the raw compose template for image lines and probes the registry of
 * each image that is neither templated nor in the local image set, using a TCP connect to port 443
 * (or the port given in the reference) with a three-second limit. A failed probe adds a critical
 * "image_not_pullable" entry. The local
 * set is built once per run from the Docker image list plus any refs the context marks as
 * pre-pulled. If listing local images fails, the error is logged and the check continues with the
 * context refs alone.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Preflight check: Ensures every image referenced in the compose is either
/// (a) already pulled locally, (b) pullable from the registry (DNS resolved + port open),
/// or (c) obviously unpullable — warning before we even start deployment.
///
/// This catches the actual failure modes seen in practice:
///   - DNS not configured (registry host not in /etc/hosts)
///   - Firewall blocking port 443 to private registry
/// </summary>
public sealed class ImagePreflightCheck : IOrderedPreflightCheck
{
    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<ImagePreflightCheck> _logger;

    public string Name => "Image";

    /// <summary>
    /// Images regex: matches any `image: "some.registry/..."` line.
    /// Keeps detection simple — we don't need a full YAML pipeline because
    /// the existing ComposeFileParser already handles the authoritative parsing.
    /// </summary>
    private static readonly Regex ImageRefRegex = new(
        @"^\s*image\s*:\s*[""']?(?<ref>[^""'#\s]+)[""']?",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Sort key among ordered preflight checks; PortPreflightCheck uses 500.
    /// </summary>
    public int Order => PreflightOrders.Image;

    public ImagePreflightCheck(IDockerRuntimeService docker, ILogger<ImagePreflightCheck> logger)
    {
        _docker = docker;
        _logger = logger;
    }

    public async Task CheckAsync(PreflightContext context, PreflightReport report, CancellationToken ct)
    {
        // The capture stops at a quote, # or whitespace, so a value like "ghcr.io/org/app:1.0" #
        // note yields ghcr.io/org/app:1.0. Duplicate refs are kept, and each one is probed.
        var refs = ExtractImageRefs(context.RawTemplate);
        var localImages = await LoadLocalImageSetAsync(context, ct);

        foreach (var imgRef in refs)
        {
            // Skip templated refs — those are platform-resolved at deploy time (e.g. {{.PGPORT}})
            if (imgRef.StartsWith("{{") || imgRef.StartsWith("${") || imgRef == "scratch")
                continue;

            if (IsLocalRef(imgRef, localImages))
                continue;

            // Local image store lacks it — check registry reachability
            var (registryHost, _, _) = ImageMatcher.SplitImageRef(imgRef);
            // When the split yields no host, the ref is probed as docker.io, which
            // CanReachRegistryAsync maps to registry-1.docker.io.
            var registry = string.IsNullOrEmpty(registryHost) ? "docker.io" : registryHost;
            var reachable = await CanReachRegistryAsync(registry);

            // Only an unreachable registry is reported; no authentication or manifest lookup is
            // attempted.
            if (!reachable)
            {
                report.Add("critical", "image_not_pullable",
                    $"Image '{imgRef}' is not in the local Docker image store, and the registry '{registry}' is unreachable.",
                    fix: $"Pre-pull the image manually:\n  docker pull {imgRef}\n\nOr in the Review step, click 'Rescan local images' after pulling.");
            }
        }
    }

    /// <summary>
    /// Loads the set of locally available image references.
    /// Includes repo tags present in the local store plus any pre-pulled refs from context.
    /// </summary>
    private async Task<HashSet<string>> LoadLocalImageSetAsync(PreflightContext context, CancellationToken ct)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var localImages = await _docker.ListImagesAsync();
            foreach (var img in localImages)
            {
                foreach (var tag in img.RepoTags)
                {
                    // Untagged images report this placeholder, which must not enter the set.
                    if (string.IsNullOrEmpty(tag) || tag == "<none>:<none>")
                        continue;

                    set.Add(tag);
                    // Besides the full tag, the host/repository and bare repository forms are
                    // added so IsLocalRef can match a compose ref at any of those levels. The
                    // third part of the split is never used as a key.
                    var (registryHost, repository, _) = ImageMatcher.SplitImageRef(tag);
                    if (!string.IsNullOrEmpty(repository))
                    {
                        if (!string.IsNullOrEmpty(registryHost))
                            set.Add($"{registryHost}/{repository}");
                        set.Add(repository);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Preflight image check: failed to list local images");
        }

        // The context builder may also have populated PrePulledImages explicitly (from platform scan)
        if (context.PrePulledImages != null)
        {
            // These refs are added verbatim, without the extra forms derived for Docker tags.
            foreach (var imgRef in context.PrePulledImages)
                set.Add(imgRef);
        }

        return set;
    }

    /// <summary>
    /// Extracts top-level image references from a composeYaml string.
    /// Returns refs like "ghcr.io/org/app:1.0".
    /// </summary>
    private static List<string> ExtractImageRefs(string composeYaml)
    {
        var refs = new List<string>();
        var matches = ImageRefRegex.Matches(composeYaml);

        foreach (Match m in matches)
        {
            var imgRef = m.Groups["ref"].Value.Trim();
            if (string.IsNullOrWhiteSpace(imgRef))
                continue;

            // Strip quotes already handled by regex
            refs.Add(imgRef);
        }

        return refs;
    }

    private static bool IsLocalRef(string imgRef, HashSet<string> localImages)
    {
        var (registryHost, repository, _) = ImageMatcher.SplitImageRef(imgRef);

        // Tries the full ref, then host/repository, then the bare repository. With an empty host
        // part the middle key begins with "/", which is never added for Docker tags, so such refs
        // match only by full ref or repository.
        return localImages.Contains(imgRef) ||
               localImages.Contains($"{registryHost}/{repository}") ||
               localImages.Contains(repository);
    }

    /// <summary>
    /// Attempts a TCP connect to the registry host on its explicit port, or 443 (HTTPS) when none is given.
    /// Returns true if we can open a socket — does NOT validate authentication.
    /// </summary>
    private static async Task<bool> CanReachRegistryAsync(string registry)
    {
        if (string.IsNullOrEmpty(registry))
            return false;

        // Map well-known registry names to their hosts
        var host = registry switch
        {
            "docker.io" => "registry-1.docker.io",
            "ghcr.io" => "ghcr.io",
            "gcr.io" => "gcr.io",
            "quay.io" => "quay.io",
            "dev.sydelix.test" => "dev.sydelix.test",
            _ => registry
        };

        if (host == "docker.io")
            host = "registry-1.docker.io";

        var port = 443;
        var colon = host.LastIndexOf(':');
        if (colon > host.LastIndexOf(']') && int.TryParse(host.Substring(colon + 1), out var explicitPort))
        {
            port = explicitPort;
            host = host.Substring(0, colon);
        }

        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(3));

            // A connect that completes within three seconds and leaves the client connected
            // returns true. A timeout returns false. A connect that fails early also finishes
            // first but leaves the client unconnected, so it returns false as well.
            var completed = await Task.WhenAny(connectTask, timeoutTask);
            return completed == connectTask && client.Connected;
        }
        catch
        {
            // Any exception raised while starting the probe counts as unreachable.
            return false;
        }
    }
}
