/*
 * Edits compose YAML as an untyped tree: it parses into nested Dictionary<object, object> and
 * List<object>, changes values in place and serializes back. ApplyImageOverride points every
 * service at one image. InjectMelneVexLabels rewrites subdomain-based container names to
 * instance-based ones and merges platform labels into each service, turning list-style labels into
 * a mapping. Both touch only entries under the top-level services mapping and leave other keys as
 * parsed. YAML comments and original formatting do not survive the round trip.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MelneVex.Platform.Services.AppStore;

public static class ComposeYamlEditor
{
    /// <summary>
    /// NullNamingConvention keeps keys exactly as written. Parsing into dictionaries rather than a
    /// typed model preserves every key, known or not.
    /// </summary>
    private static readonly IDeserializer s_deserializer = new DeserializerBuilder()
        .WithNamingConvention(NullNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// With aliases disabled, repeated values are written out in full instead of as anchors and
    /// references.
    /// </summary>
    private static readonly ISerializer s_serializer = new SerializerBuilder()
        .WithNamingConvention(NullNamingConvention.Instance)
        .DisableAliases()
        .Build();

    public static string ApplyImageOverride(string compose, string newImage)
    {
        var root = s_deserializer.Deserialize<Dictionary<object, object>>(compose)
            ?? throw new InvalidOperationException("Failed to parse compose YAML");

        // Without a services mapping, the compose is returned re-serialized and otherwise
        // unchanged.
        if (root.TryGetValue("services", out var servicesObj) && servicesObj is Dictionary<object, object> services)
        {
            foreach (var (_, svcObj) in services)
            {
                if (svcObj is Dictionary<object, object> svc)
                {
                    svc["image"] = newImage;
                    // Every service gets the same image, and pull_policy missing pulls it only
                    // when it is not already present locally.
                    svc["pull_policy"] = "missing";
                }
            }
        }

        return s_serializer.Serialize(root);
    }

    /// <summary>
    /// Exposed so callers doing their own edits produce YAML with the same settings as the methods
    /// here.
    /// </summary>
    public static string Serialize(Dictionary<object, object> yamlObject)
    {
        return s_serializer.Serialize(yamlObject);
    }

    public static Dictionary<object, object> Deserialize(string compose)
    {
        return s_deserializer.Deserialize<Dictionary<object, object>>(compose)
            ?? throw new InvalidOperationException("Failed to parse compose YAML");
    }

    public static string InjectMelneVexLabels(string compose, string appId, string instanceId, string subdomain, string baseDomain, string version, string displayName, int hostPort, int internalPort)
    {
        Dictionary<object, object> root;
        try
        {
            // Any parse failure, including an empty document, is rewrapped with a message saying
            // the container was not deployed.
            root = s_deserializer.Deserialize<Dictionary<object, object>>(compose)
                ?? throw new InvalidOperationException("Failed to parse compose YAML");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"InjectMelneVexLabels: failed to parse compose YAML ({ex.GetType().Name}: {ex.Message}). " +
                "The container was NOT deployed to avoid missing melnevex labels.", ex);
        }

        if (root.TryGetValue("services", out var servicesObj) && servicesObj is Dictionary<object, object> services)
        {
            foreach (var (_, svcObj) in services)
            {
                if (svcObj is Dictionary<object, object> svc)
                {
                    // Templates may hardcode `container_name: "melnevex-<sub>-<role>"`. When the
                    // same template is deployed under several subdomains those literal names
                    // collide, so a name with the `melnevex-<subdomain>` prefix is rewritten to
                    // `melnevex-<instanceId><role>`. Other container names are left alone.
                    string? cn = null;
                    // Non-string container_name values are stringified so the prefix checks below
                    // can run.
                    if (svc.TryGetValue("container_name", out var c) && c != null)
                        cn = c.ToString() ?? "";
                    if (!string.IsNullOrEmpty(cn))
                    {
                        string? role = null;
                        // Replace any literal `${MELNEVEX_SUBDOMAIN}` token left by the renderer
                        // so the prefix check below can match.
                        if (!string.IsNullOrEmpty(subdomain)
                            && cn.Contains("${MELNEVEX_SUBDOMAIN}", StringComparison.OrdinalIgnoreCase))
                        {
                            // The substitution changes only the local copy; it is written back
                            // only if the prefix check below matches.
                            cn = cn.Replace("${MELNEVEX_SUBDOMAIN}", subdomain, StringComparison.OrdinalIgnoreCase);
                        }

                        // Detect `melnevex-<subdomain>-<role>` shape and rebuild with instanceId.
                        var prefix = "melnevex-" + subdomain;
                        // With subdomain "blog" and instance "i42", "melnevex-blog-db" gives role
                        // "-db" and becomes "melnevex-i42-db". Names not starting with the prefix
                        // are left untouched.
                        if (!string.IsNullOrEmpty(subdomain) && cn.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // A name equal to the prefix leaves an empty role and becomes just
                            // "melnevex-" plus the instance id.
                            role = cn.Length > prefix.Length ? cn.Substring(prefix.Length) : "";
                            svc["container_name"] = "melnevex-" + instanceId + role;
                        }
                    }

                    // Ports are stored as strings, and these keys overwrite any same-named labels
                    // already on the service.
                    var labels = new Dictionary<object, object>
                    {
                        ["melnevex.managed-by"] = "melnevex-controlcenter",
                        ["melnevex.instance-id"] = instanceId,
                        ["melnevex.app-id"] = appId,
                        ["melnevex.subdomain"] = subdomain,
                        ["melnevex.base-domain"] = baseDomain,
                        ["melnevex.version"] = version,
                        ["melnevex.display-name"] = displayName,
                        ["melnevex.host-port"] = hostPort.ToString(),
                        ["melnevex.internal-port"] = internalPort.ToString(),
                    };

                    if (svc.TryGetValue("labels", out var labelsObj) && labelsObj != null)
                    {
                        // Mapping form: existing labels stay and platform keys overwrite matches.
                        if (labelsObj is Dictionary<object, object> labelsDict)
                        {
                            foreach (var (k, v) in labels)
                                labelsDict[k] = v;
                        }
                        else if (labelsObj is List<object> labelsList)
                        {
                            // List form: ["tier=web", "a=b=c"] becomes { tier: web, a: "b=c" }.
                            // The split is at the first '=', and entries with no '=' or an empty
                            // key are dropped.
                            var converted = new Dictionary<object, object>();
                            foreach (var item in labelsList)
                            {
                                var kv = item?.ToString() ?? "";
                                int eq = kv.IndexOf('=');
                                if (eq > 0)
                                {
                                    string k = kv.Substring(0, eq);
                                    string v = kv.Substring(eq + 1);
                                    converted[k] = v;
                                }
                            }
                            foreach (var (k, v) in labels)
                                converted[k] = v;
                            svc["labels"] = converted;
                        }
                    }
                    else
                    {
                        // A service without a labels key gets the platform labels as a new
                        // mapping.
                        svc["labels"] = labels;
                    }
                }
            }
        }

        try
        {
            // A serialization failure is wrapped like a parse failure, so callers see one
            // exception type for both.
            return s_serializer.Serialize(root);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"InjectMelneVexLabels: failed to serialize modified compose YAML ({ex.GetType().Name}: {ex.Message}). " +
                "The container was NOT deployed to avoid missing melnevex labels.", ex);
        }
    }
}
