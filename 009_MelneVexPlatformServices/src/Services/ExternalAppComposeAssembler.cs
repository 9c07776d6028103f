/*
 * Parses compose YAML text into a node tree, edits each service mapping in place, and then turns
 * the tree back into text by walking it and emitting YAML events. Assemble drives the flow. It
 * loads the text and checks the root, then runs the environment, network and extra-hosts injectors
 * on each service whose value is a mapping. After that it declares the shared network at the top
 * level and passes the root to WriteNode. The injectors share only the sorted key set that
 * Assemble passes to the environment step, and that set becomes the result's key list. Input with
 * no usable services mapping comes back as the original text.
 */
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Result of assembling glue into a user compose file.
/// </summary>
public sealed record ExternalAppAssembleResult(
    string Yml,
    IReadOnlyList<string> InjectedEnvKeys,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Injects MelneVex glue environment variables, the <c>melnevex_private_lan</c>
/// network, and optional SSO <c>extra_hosts</c> alias into every service of
/// a user-supplied compose YAML using <c>YamlDotNet.RepresentationModel</c>.
/// </summary>
/// <remarks>
/// <para>
/// Glue vars win on conflict.
/// The network entry is APPENDED to a service's existing <c>networks:</c>
/// list (a service always ends up attached to both its user-declared network
/// and the shared LAN). A <c>networks:</c> node with an unrecognised YAML
/// shape (e.g. a bare top-level scalar) is left untouched, and a service
/// already declaring a network with the same key as the shared one is not
/// altered either — the assembler never overwrites an existing mapping entry.
/// </para>
/// <para>
/// Re-parsing the user's own compose uses the permissive RepresentationModel
/// API and <see cref="YamlDotNet.Core.Emitter"/> directly (NOT the typed
/// deserializer).
/// </para>
/// </remarks>
public static class ExternalAppComposeAssembler
{
    /// <summary>Pinned MelneVex LAN network name.</summary>
    public const string SharedNetworkName = "melnevex_private_lan";

    /// <summary>
    /// Rootless-podman host-gateway alias IP, the value
    /// <see cref="SsoHostAliasIp"/> injects when the runtime is podman.
    /// </summary>
    public const string PodmanRootlessHostAliasIp = "169.254.1.2";

    /// <summary>
    /// The <c>--add-host name:ip</c> value MelneVex injects on every service: the
    /// host gateway for Docker, the rootless-podman gateway alias when the SSO
    /// host provider is podman.
    /// </summary>
    public static string SsoHostAliasIp(bool runtimeIsPodman)
        => runtimeIsPodman ? PodmanRootlessHostAliasIp : "host-gateway";

    /// <summary>
    /// Assembles <paramref name="sourceCompose"/> by layering MelneVex glue on top.
    /// </summary>
    /// <param name="sourceCompose">The user's raw compose YAML.</param>
    /// <param name="glueEnvVars">
    /// Glue env vars to inject per service; injected AFTER the user's own
    /// <c>environment:</c> entries so glue keys win on conflict.
    /// </param>
    /// <param name="ssoHost">
    /// When not <see langword="null"/>, an <c>extra_hosts:</c> entry is added
    /// to every service mapping <paramref name="ssoHost"/> to the host alias.
    /// Injection is skipped when null.
    /// </param>
    /// <param name="runtimeIsPodman">
    /// True when the SSO host provider runs podman. The host gateway differs by
    /// runtime, so rootless podman gets the alias IP instead of the Docker
    /// <c>host-gateway</c> keyword. Ignored when <paramref name="ssoHost"/>
    /// is null.
    /// </param>
    /// <returns>The assembled YAML plus the injected-key and warning lists.</returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when <paramref name="sourceCompose"/> is not valid YAML.
    /// </exception>
    public static ExternalAppAssembleResult Assemble(
        string sourceCompose,
        IReadOnlyDictionary<string, string> glueEnvVars,
        string? ssoHost = null,
        bool runtimeIsPodman = true)
    {
        // Only the empty-services branch adds a warning, so every other path returns this list
        // empty.
        var warnings = new List<string>();

        YamlStream stream;
        try
        {
            stream = new YamlStream();
            // A null source is read as empty text, which loads zero documents and takes the
            // unchanged-return branch below.
            stream.Load(new StringReader(sourceCompose ?? ""));
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            // Only parse errors are converted here, and the YamlException is kept as the inner
            // exception.
            throw new InvalidOperationException(
                "The compose content is not valid YAML and cannot be assembled.", ex);
        }

        // Only the first document is examined and emitted, so any later documents in a
        // multi-document stream are not part of the output.
        if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root)
        {
            // Empty or non-mapping root (e.g. a bare list). Nothing to inject,
            // so return the content unchanged.
            return new ExternalAppAssembleResult(
                sourceCompose ?? "",
                Array.Empty<string>(),
                warnings);
        }

        // This covers a missing services key, a services value that is not a mapping (for example
        // a list), and an empty mapping; each returns the source text untouched with one warning.
        if (!root.Children.TryGetValue(new YamlScalarNode("services"), out var servicesNode) ||
            servicesNode is not YamlMappingNode services ||
            services.Children.Count == 0)
        {
            warnings.Add("no top-level services found — nothing to inject");
            return new ExternalAppAssembleResult(
                sourceCompose ?? "",
                Array.Empty<string>(),
                warnings);
        }

        // The ordinal sorted set lists a glue key injected into several services only once and
        // keeps the list in ordinal order; for example, glue keys "B" and "A" yield ["A","B"].
        var injectedEnvKeys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var entry in services.Children)
        {
            // Services written as a scalar or null are skipped with no warning and get no
            // injection.
            if (entry.Value is not YamlMappingNode service)
            {
                continue;
            }

            InjectEnvironment(service, glueEnvVars, injectedEnvKeys);
            InjectSharedNetwork(service);
            if (ssoHost is not null)
            {
                InjectExtraHosts(service, ssoHost, runtimeIsPodman);
            }
        }

        // This runs once, after the loop, and only when at least one service exists, because the
        // early returns above leave the text as it was.
        EnsureTopLevelNetwork(root);

        // Emit via YamlDotNet.Core's Emitter so the result is a plain string.
        var sb = new StringBuilder();
        using (var writer = new StringWriter(sb))
        {
            var emitter = new Emitter(writer);
            // The emitter expects this event order: stream start, document start, the root node's
            // events, document end, stream end.
            emitter.Emit(new StreamStart());
            // The implicit flag on DocumentStart and DocumentEnd means no explicit document
            // markers are written, so the output begins directly with the root mapping.
            emitter.Emit(new DocumentStart(null, null, true));
            WriteNode(emitter, root);
            emitter.Emit(new DocumentEnd(true));
            emitter.Emit(new StreamEnd());
        }

        // The text is read only after the writer block has ended, once the stream-end event has
        // been emitted.
        return new ExternalAppAssembleResult(
            sb.ToString(),
            injectedEnvKeys.ToArray(),
            warnings);
    }

    // ---------------------------------------------------------------------
    // Injection helpers — RepresentationModel (permissive)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Sets/merges glue vars into the service's <c>environment:</c> node.
    /// Glue vars overwrite the user's own entry key on conflict; user-only
    /// keys are preserved. The node may already be a mapping
    /// (<c>environment: {KEY: VALUE}</c>) or a sequence of <c>KEY=VALUE</c>
    /// scalars (<c>environment: ["KEY=VALUE"]</c>); both shapes are handled,
    /// the sequence is normalised to a mapping.
    /// </summary>
    private static void InjectEnvironment(
        YamlMappingNode service,
        IReadOnlyDictionary<string, string> glueEnvVars,
        ISet<string> injectedEnvKeys)
    {
        // With no glue vars the environment node is left exactly as written, including a sequence
        // shape that would otherwise be rebuilt as a mapping.
        if (glueEnvVars.Count == 0)
        {
            return;
        }

        // Holds the user's entries as plain strings so that glue values can overwrite them by key
        // before the node is rebuilt.
        var existing = new Dictionary<string, string>(StringComparer.Ordinal);

        if (service.Children.TryGetValue(new YamlScalarNode("environment"), out var envNode))
        {
            if (envNode is YamlMappingNode envMap)
            {
                foreach (var kv in envMap.Children)
                {
                    if (kv.Key is YamlScalarNode keyNode)
                    {
                        // Entries with non-scalar keys are skipped and are not carried into the
                        // rebuilt node, and a non-scalar value such as a nested mapping is
                        // recorded as an empty string.
                        existing[keyNode.Value ?? ""] = (kv.Value as YamlScalarNode)?.Value ?? "";
                    }
                }
            }
            else if (envNode is YamlSequenceNode envSeq)
            {
                foreach (var item in envSeq.Children)
                {
                    var text = (item as YamlScalarNode)?.Value;
                    // Non-scalar items and empty items are skipped.
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }

                    // Splits at the first '=' only, so "URL=a=b" gives key "URL" and value "a=b",
                    // while "DEBUG" with no '=' gives key "DEBUG" and an empty value.
                    var eq = text.IndexOf('=');
                    var key = eq >= 0 ? text[..eq] : text;
                    var val = eq >= 0 ? text[(eq + 1)..] : "";
                    existing[key] = val;
                }
            }
        }

        // Glue wins on conflict: set/overwrite the key.
        foreach (var (key, value) in glueEnvVars)
        {
            // For example, a user entry "PORT=80" with glue PORT "8080" ends up as PORT: 8080.
            existing[key] = value;
            // Only glue keys are recorded, so keys set only by the user never appear in the
            // result's key list.
            injectedEnvKeys.Add(key);
        }

        // Rebuild the environment node as a mapping (normalises any
        // sequence-style environment block into key:value shape).
        var newEnv = new YamlMappingNode();
        foreach (var (key, value) in existing)
        {
            // Keys have an unspecified style, so WriteNode emits them as plain-implicit; non-empty
            // values are double-quoted so they stay strings, and empty values keep the unspecified style.
            newEnv.Add(new YamlScalarNode(key), new YamlScalarNode(value)
            {
                Style = string.IsNullOrEmpty(value) ? ScalarStyle.Any : ScalarStyle.DoubleQuoted
            });
        }
        // Assigning through the indexer replaces the old node whatever its shape, or adds the key
        // if the service had no environment.
        service.Children[new YamlScalarNode("environment")] = newEnv;
    }

    /// <summary>
    /// Ensures the service's <c>networks:</c> node contains the shared MelneVex
    /// LAN network, ADDING it to the user's existing list rather than
    /// replacing it — a service always ends up attached to both its
    /// user-declared network and <c>melnevex_private_lan</c>, so a user whose
    /// backend owns a separate (e.g. internal database) network keeps that
    /// attachment. An absent node starts a fresh list; a bare scalar node
    /// (unusual shorthand) and any other unrecognised shape is left untouched.
    /// </summary>
    private static void InjectSharedNetwork(YamlMappingNode service)
    {
        // Looking up with a freshly built scalar node works because YamlDotNet nodes compare by
        // content.
        if (!service.Children.TryGetValue(new YamlScalarNode("networks"), out var netNode))
        {
            // For example, a service with no networks key gets a block list holding only
            // melnevex_private_lan.
            service.Children[new YamlScalarNode("networks")] =
                new YamlSequenceNode(new YamlNode[] { new YamlScalarNode(SharedNetworkName) });
            return;
        }

        // Sequence-style: ADD the shared network to the list unless the user
        // already declared a network with that name.
        if (netNode is YamlSequenceNode seq)
        {
            // Only scalar list items are compared, and they must match the shared name exactly.
            if (!seq.Children.Any(n => n is YamlScalarNode s && s.Value == SharedNetworkName))
            {
                seq.Children.Add(new YamlScalarNode(SharedNetworkName));
            }

            return;
        }

        // Mapping-style: add the shared-network entry unless already declared.
        // Never overwrite an existing entry.
        if (netNode is YamlMappingNode map)
        {
            if (!map.Children.ContainsKey(new YamlScalarNode(SharedNetworkName)))
            {
                // The empty mapping value attaches the service to the shared network with no
                // per-network options.
                map.Children[new YamlScalarNode(SharedNetworkName)] = new YamlMappingNode();
            }
        }

        // Any other node shape (bare scalar, tagged node, ...) is left
        // untouched: "never overwrite an existing entry".
    }

    /// <summary>
    /// Ensures the service's <c>extra_hosts:</c> node maps
    /// <paramref name="ssoHost"/> to the runtime-specific host alias
    /// (<see cref="SsoHostAliasIp"/>): the host gateway for Docker, the
    /// rootless-podman IP alias otherwise.
    /// </summary>
    private static void InjectExtraHosts(YamlMappingNode service, string ssoHost, bool runtimeIsPodman)
    {
        var mapping = ssoHost + ":" + SsoHostAliasIp(runtimeIsPodman);

        if (!service.Children.TryGetValue(new YamlScalarNode("extra_hosts"), out var hostsNode))
        {
            service.Children[new YamlScalarNode("extra_hosts")] =
                new YamlSequenceNode(new YamlNode[] { new YamlScalarNode(mapping) });
            return;
        }

        // Sequence-style: append if not already present (a bare scalar node is
        // treated as a single-element sequence).
        if (hostsNode is YamlSequenceNode seq)
        {
            // Only an identical "host:target" string counts as already present, which keeps
            // repeated assembly of the same output from adding the entry twice.
            if (!seq.Children.Any(n => n is YamlScalarNode s && s.Value == mapping))
            {
                seq.Children.Add(new YamlScalarNode(mapping));
            }

            return;
        }

        if (hostsNode is YamlScalarNode single)
        {
            // The user's single value stays first in the new list, and the SSO mapping is appended
            // after it unless the two strings are equal.
            var replaced = new YamlSequenceNode(new YamlNode[] { single });
            if (single.Value != mapping)
            {
                replaced.Children.Add(new YamlScalarNode(mapping));
            }

            service.Children[new YamlScalarNode("extra_hosts")] = replaced;
        }

        // Any other node shape (mapping-style extra_hosts is itself invalid
        // Compose) is left untouched: "never overwrite an existing entry".
    }

    /// <summary>
    /// Ensures the top-level <c>networks:</c> mapping declares
    /// <c>melnevex_private_lan: {external: true}</c>, so compose fails when the
    /// shared LAN network doesn't exist instead of creating a plain project
    /// network. An invalid shape is left untouched, matching the service-level
    /// network injection rule.
    /// </summary>
    private static void EnsureTopLevelNetwork(YamlMappingNode root)
    {
        var sharedKey = new YamlScalarNode(SharedNetworkName);

        if (!root.Children.TryGetValue(new YamlScalarNode("networks"), out var netsNode))
        {
            // With no top-level networks key, a new mapping is added that declares only the shared
            // network, marked external.
            root.Children[new YamlScalarNode("networks")] =
                new YamlMappingNode(new YamlNode[]
                {
                    sharedKey,
                    new YamlMappingNode(new YamlNode[] { new YamlScalarNode("external"), new YamlScalarNode("true") })
                });
            return;
        }

        if (netsNode is not YamlMappingNode netsMap)
        {
            // A top-level networks value that is not a mapping (for example a list) is kept as is,
            // and no external declaration is added.
            return;
        }

        if (!netsMap.Children.TryGetValue(sharedKey, out var existing))
        {
            netsMap.Children[sharedKey] = new YamlMappingNode(new YamlNode[]
            {
                new YamlScalarNode("external"),
                new YamlScalarNode("true")
            });
            return;
        }

        // An existing mapping entry gets the external flag if it lacks one;
        // any other shape is left untouched.
        if (existing is YamlMappingNode existingMap)
        {
            // A network the user declared keeps its own settings, and an explicit external value,
            // including false, is left in place.
            if (!existingMap.Children.ContainsKey(new YamlScalarNode("external")))
            {
                existingMap.Children[new YamlScalarNode("external")] = new YamlScalarNode("true");
            }
        }
    }

    // ---------------------------------------------------------------------
    // Emitter helpers — walk the node tree and emit events.
    // ---------------------------------------------------------------------

    private static void WriteNode(IEmitter emitter, YamlNode node)
    {
        switch (node)
        {
            case YamlMappingNode map:
                // Every mapping and sequence is forced into block style, so flow input such as {A:
                // b} comes back as indented lines, while anchors and tags are carried over.
                emitter.Emit(new MappingStart(map.Anchor, map.Tag, isImplicit: true, MappingStyle.Block));
                foreach (var entry in map.Children)
                {
                    WriteNode(emitter, entry.Key);
                    WriteNode(emitter, entry.Value);
                }
                emitter.Emit(new MappingEnd());
                break;

            case YamlSequenceNode seq:
                emitter.Emit(new SequenceStart(seq.Anchor, seq.Tag, isImplicit: true, SequenceStyle.Block));
                foreach (var item in seq.Children)
                {
                    WriteNode(emitter, item);
                }
                emitter.Emit(new SequenceEnd());
                break;

            case YamlScalarNode scalar:
                // Plain (or unspecified) scalars are plain-implicit; any other
                // style is quoted-implicit.
                var isPlainStyle = scalar.Style == ScalarStyle.Plain || scalar.Style == ScalarStyle.Any;
                var plainImplicit = isPlainStyle;
                var quotedImplicit = !isPlainStyle;
                
                // Scalars loaded from the source keep their original style, so quoted values stay
                // quoted, and the implicit flags let the emitter leave out the tag.
                emitter.Emit(new Scalar(
                    scalar.Anchor, scalar.Tag, scalar.Value ?? "",
                    scalar.Style, plainImplicit, quotedImplicit));
                break;
        }
    }
}
