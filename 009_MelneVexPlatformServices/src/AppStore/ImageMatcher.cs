/*
 * Splits container image references into registry, name and tag, and uses those parts to pick
 * local images that can stand in for a requested reference. SplitImageRef is the single parser. It
 * removes the tag first with SplitOnTag, then separates any registry with SplitOnRegistry.
 * NormalizeRef, FindBestMatch and FindCandidates all build on its output. Nothing is stored
 * between calls, so the methods can be used in any order.
 */
using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Image-reference matcher. Pure functions, no I/O.
///
/// Lets the AppStore find images that already exist in the local
/// docker before a package's install action pulls its declared
/// <c>image:</c>, so an image that is already present does not have
/// to be pulled again.
///
/// Matching is lenient: references are split into registry, name
/// and tag, and the looser passes compare names while ignoring the
/// registry (and, last of all, the tag).
/// </summary>
public sealed class ImageMatcher
{
    /// <summary>
    /// Normalise a generic image reference into the canonical
    /// <c>{registry}/{namespace}/{name}:{tag}</c> form. Bare names
    /// (e.g. <c>nginx</c>) get <c>docker.io/library/...</c>;
    /// namespaced names without a registry (e.g. <c>x/y</c>) get just
    /// <c>docker.io/</c>; missing tag defaults to <c>:latest</c>;
    /// missing registry defaults to <c>docker.io</c>.
    /// </summary>
    public static string NormalizeRef(string imageRef)
    {
        // Blank or null input yields an empty string, not a canonical reference, so callers should
        // check for empty before using the result.
        if (string.IsNullOrWhiteSpace(imageRef)) return "";

        // Reuse SplitImageRef for parsing, then re-assemble with
        // explicit defaults so we always emit the canonical form
        // regardless of what the caller gave us.
        var (registry, name, tag) = SplitImageRef(imageRef);
        // Defaults for the bare-name forms:
        //   nginx                    → docker.io/library/nginx:latest
        //   myregistry.local/svc     → myregistry.local/svc:latest
        //   vendor/agent             → docker.io/vendor/agent:latest
        // The library/<name> normalisation only fires when the
        // registry IS docker.io AND the name has no '/'.
        if (string.IsNullOrEmpty(registry)) registry = "docker.io";
        if (string.IsNullOrEmpty(tag)) tag = "latest";

        // Worked case: nginx:1.25 splits to an empty registry, name nginx and tag 1.25; the
        // registry becomes docker.io, and since the name has no slash it becomes library/nginx,
        // giving docker.io/library/nginx:1.25.
        if (string.Equals(registry, "docker.io", StringComparison.OrdinalIgnoreCase) &&
            !name.StartsWith("library/", StringComparison.OrdinalIgnoreCase) &&
            !name.Contains('/'))
        {
            name = "library/" + name;
        }

        return $"{registry}/{name}:{tag}";
    }

    /// <summary>
    /// Split a Docker image reference into registry / name /
    /// tag. Returns ("", name, tag) when no registry is given, so
    /// callers can safely test <c>string.IsNullOrEmpty(reg)</c>
    /// to detect "default Docker Hub". The tag is "" when none is given.
    /// </summary>
    public static (string Registry, string Name, string Tag) SplitImageRef(string imageRef)
    {
        // The tag is removed before the registry is looked for, so a port colon in the host, as in
        // registry.local:5000/app, is not taken for a tag; that input yields registry
        // registry.local:5000 and name app.
        var (regAndName, tag) = SplitOnTag(imageRef);
        var (registry, name) = SplitOnRegistry(regAndName);
        return (registry, name, tag);
    }

    /// <summary>
    /// Return the best local image for the requested reference, or
    /// <c>null</c> if none shares its name.
    ///
    /// <list type="number">
    ///   <item><description>
    ///     <b>Pass 1</b>: a RepoTag equal to the requested
    ///     registry/name:tag.
    ///   </description></item>
    ///   <item><description>
    ///     <b>Pass 2</b>: a RepoTag with the same name and tag,
    ///     whatever its registry.
    ///   </description></item>
    ///   <item><description>
    ///     <b>Pass 3</b>: a RepoTag with the same name, whatever its
    ///     registry and tag.
    ///   </description></item>
    /// </list>
    /// </summary>
    public static Container.DockerImageSummary? FindBestMatch(
        string imageRef,
        IReadOnlyList<Container.DockerImageSummary> localImages)
    {
        // When several images qualify in one pass, the first in localImages wins, so list order
        // decides ties.
        if (string.IsNullOrWhiteSpace(imageRef) || localImages.Count == 0) return null;
        var (reg, name, tag) = SplitImageRef(imageRef);
        // Built from the raw split parts with no defaults filled in, so this string can equal a
        // RepoTag only when the request already carried both a registry and a tag, e.g.
        // registry.local/app:2.
        var requestedRef = $"{reg}/{name}:{tag}";
        if (string.IsNullOrEmpty(tag)) tag = "latest";

        // Pass 1: exact RepoTag match.
        foreach (var img in localImages)
        {
            if (img.RepoTags.Any(t => string.Equals(t, requestedRef, StringComparison.OrdinalIgnoreCase)))
                return img;
        }

        // Pass 2: same name and tag, registry ignored.
        foreach (var img in localImages)
        {
            foreach (var tRef in img.RepoTags)
            {
                // Local tags are split the same way, so registry.local/nginx:1.25 yields name
                // nginx and tag 1.25 and matches a request for nginx:1.25. Names are compared as
                // split, without the library/ prefix NormalizeRef adds, so library/nginx and nginx
                // differ here.
                var (r, n, tg) = SplitImageRef(tRef);
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(tg, tag, StringComparison.OrdinalIgnoreCase))
                {
                    return img;
                }
            }
        }

        // Pass 3: same name, registry and tag ignored.
        foreach (var img in localImages)
        {
            foreach (var tRef in img.RepoTags)
            {
                var (r, n, tg) = SplitImageRef(tRef);
                // Any tag of the same name qualifies, so a request for nginx:1.25 can return a
                // local nginx:latest whose tag differs from the one asked for.
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                    return img;
            }
        }
        return null;
    }

    /// <summary>
    /// Return every local image that shares the requested image's
    /// NAME (registry-and-tag wildcarded). A local RepoTag also counts
    /// when its name equals the last path segment of the requested
    /// name. Each image is listed at most once.
    /// </summary>
    public static List<Container.DockerImageSummary> FindCandidates(
        string imageRef,
        IReadOnlyList<Container.DockerImageSummary> localImages)
    {
        if (string.IsNullOrWhiteSpace(imageRef)) return [];
        var (_, normalisedName, _) = SplitImageRef(imageRef);
        // bareName is the last path segment: registry.local/team/agent:2 gives name team/agent and
        // bareName agent, so a local agent:latest also counts as a candidate.
        var bareName = normalisedName.Contains('/')
            ? normalisedName.Split('/').Last()
            : normalisedName;
        var candidates = new List<Container.DockerImageSummary>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var img in localImages)
        {
            // The Id is recorded before its tags are checked, so a later entry with the same Id is
            // skipped whether or not the earlier one matched.
            if (!seenIds.Add(img.Id)) continue;
            foreach (var t in img.RepoTags)
            {
                var (_, tagNormalisedName, _) = SplitImageRef(t);
                if (string.Equals(tagNormalisedName, normalisedName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tagNormalisedName, bareName, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(img);
                    // One matching tag is enough; breaking here keeps an image with several
                    // matching tags from being added twice.
                    break;
                }
            }
        }
        return candidates;
    }

    private static (string Registry, string Image) SplitOnTag(string s)
    {
        // Find the LAST ':' that's after the last '/' — that's the
        // tag. Everything before is part of the image reference
        // (registry + name).
        var lastSlash = s.LastIndexOf('/');
        var lastColon = s.LastIndexOf(':');
        // Only a colon after the last slash separates a tag: app:2 splits into app and 2. In
        // localhost:5000/app the colon comes before the slash, so the tag is empty. Input without
        // a colon comes back whole with an empty tag.
        if (lastColon > lastSlash)
        {
            return (s[..lastColon], s[(lastColon + 1)..]);
        }
        return (s, "");
    }

    private static (string Registry, string Name) SplitOnRegistry(string s)
    {
        var firstSlash = s.IndexOf('/');
        if (firstSlash < 0) return ("", s);
        // The first segment is treated as a registry when it contains
        // a '.' (e.g. docker.io, registry.local, gcr.io) or a ':' (a port),
        // or is "localhost". A bare org name does not.
        var maybeReg = s[..firstSlash];
        // Only the first segment is examined, so gcr.io/team/app yields registry gcr.io and name
        // team/app, while team/app keeps both segments as its name.
        if (maybeReg.Contains('.') || maybeReg.Contains(':') || string.Equals(maybeReg, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return (maybeReg, s[(firstSlash + 1)..]);
        }
        return ("", s);
    }
}
