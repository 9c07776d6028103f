/*
 * Preflight check that reads a compose template as YAML and reports, as a critical finding, each
 * service whose container_name starts with "melnevex-" but lacks the literal ${MELNEVEX_SUBDOMAIN}
 * placeholder. CheckAsync walks from the root to services and then to each service mapping. It
 * returns without reporting when the app has no contract, the text is not valid YAML, or the
 * expected mappings are absent. ValidateContainerName holds the rule itself and needs no instance
 * state. All the work is synchronous, so a completed task is always returned.
 */
using Microsoft.Extensions.Logging;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Flags compose services whose container_name starts with "melnevex-" but
/// does not include ${MELNEVEX_SUBDOMAIN}, so it cannot be rewritten per instance.
/// </summary>
public sealed class ContainerNamePreflightCheck : IOrderedPreflightCheck, IPreflightCheck
{
    private readonly ILogger<ContainerNamePreflightCheck> _logger;

    public ContainerNamePreflightCheck(ILogger<ContainerNamePreflightCheck> logger)
    {
        _logger = logger;
    }

    public string Name => "ContainerName";

    public int Order => 301;

    public Task CheckAsync(PreflightContext context, PreflightReport report, CancellationToken ct)
    {
        // Apps without a contract path are not checked.
        if (string.IsNullOrEmpty(context.ContractPath))
            return Task.CompletedTask;

        YamlStream yaml;
        try
        {
            using var reader = new StringReader(context.RawTemplate);
            yaml = new YamlStream();
            yaml.Load(reader);
        }
        catch (YamlException)
        {
            // A template that does not parse is passed over here rather than reported.
            return Task.CompletedTask;
        }

        if (yaml.Documents.Count == 0)
            return Task.CompletedTask;

        if (yaml.Documents[0].RootNode is not YamlMappingNode root)
            return Task.CompletedTask;

        // Either a missing services key or a services value that is not a mapping ends the check.
        if (!root.Children.TryGetValue(new YamlScalarNode("services"), out var servicesNode) ||
            servicesNode is not YamlMappingNode services)
            return Task.CompletedTask;

        foreach (var (key, value) in services.Children)
        {
            if (value is not YamlMappingNode service) continue;

            var serviceName = ((YamlScalarNode)key).Value ?? "<unnamed>";
            // Only a scalar container_name is read; empty names are not validated.
            if (service.Children.TryGetValue(new YamlScalarNode("container_name"), out var nameNode) &&
                nameNode is YamlScalarNode nameScalar)
            {
                var containerName = nameScalar.Value ?? "";
                if (!string.IsNullOrEmpty(containerName))
                    ValidateContainerName(containerName, serviceName, report);
            }
        }

        return Task.CompletedTask;
    }

    internal static void ValidateContainerName(string name, string serviceName, PreflightReport report)
    {
        if (!name.StartsWith("melnevex-", StringComparison.OrdinalIgnoreCase))
            return;

        // Both tests ignore case, and the placeholder may appear anywhere:
        // "melnevex-${MELNEVEX_SUBDOMAIN}-redis" passes, "MelneVex-cache" is reported, and "cache" is
        // ignored.
        if (name.Contains("${MELNEVEX_SUBDOMAIN}", StringComparison.OrdinalIgnoreCase))
            return;

        report.Add(
            "critical",
            "container_name_not_rewritable",
            $"Service \"{serviceName}\" has container_name \"{name}\" which starts with " +
            "\"melnevex-\" but does not use ${MELNEVEX_SUBDOMAIN}. The platform rewrites container names to " +
            "melnevex-{instanceId} to prevent collisions on reinstall; this name will NOT be rewritten, so " +
            "reinstalling with the same subdomain will silently destroy the old container.",
            "Change the container_name to use ${MELNEVEX_SUBDOMAIN}, e.g. \"melnevex-${MELNEVEX_SUBDOMAIN}\" (primary) " +
            "or \"melnevex-${MELNEVEX_SUBDOMAIN}-postgres\" (sidecar). If this container should NOT be managed by " +
            "the platform, remove the \"melnevex-\" prefix (e.g. \"sso-postgres\").");
    }
}
