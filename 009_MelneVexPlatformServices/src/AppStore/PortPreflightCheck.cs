/*
 * Compares every host port mapped in the raw compose template against the ports
 * SystemConfigService records for installed apps, and adds a critical "port_already_allocated"
 * entry for each collision. Mappings come from a line regex instead of a YAML parse, so the check
 * is synchronous and returns a completed task.
 */
using System.Text.RegularExpressions;
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Preflight check: Detects host port collisions between the new app and
/// already-allocated (or about-to-be-allocated) MelneVex app ports.
/// </summary>
public sealed class PortPreflightCheck : IOrderedPreflightCheck
{
    private readonly SystemConfigService _configService;

    public string Name => "Port";
    public int Order => PreflightOrders.Port;

    /// <summary>
    /// Matches lines like "- 39100:5432" or "- '39100:5432/tcp'" or "- 39100:5432:8085"
    /// inside the first service's ports list (we check the whole document — duplicates are tolerable
    /// because we just need to know if ANY host port collides).
    /// </summary>
    private static readonly Regex PortMappingRegex = new(
        @"^\s*-\s*[""']?(?<mapping>(?:\d{1,3}(?:\.\d{1,3}){3}:)?\d{1,5}(?::\d{1,5}){0,2}(?:/\w+)?)[""']?\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    public PortPreflightCheck(SystemConfigService configService)
    {
        _configService = configService;
    }

    public Task CheckAsync(PreflightContext context, PreflightReport report, CancellationToken ct)
    {
        // The map's values are the allocated ports; a set gives constant-time lookup however many
        // apps are installed.
        var allocatedPorts = new HashSet<int>(_configService.GetAppPortMap().Values);
        var hostPorts = ExtractHostPorts(context.RawTemplate);

        foreach (var (host, container) in hostPorts)
        {
            if (allocatedPorts.Contains(host))
            {
                report.Add("critical", "port_already_allocated",
                    $"Host port {host} is already allocated to another MelneVex app.",
                    fix: "Change the compose's host port to a different number, or undeploy the app using this port first.");
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Extracts host:container port pairs from a compose YAML string.
    /// Uses regex rather than the nested ComposeFileParser so this check stays self-contained.
    /// </summary>
    private static List<(int Host, int Container)> ExtractHostPorts(string composeYaml)
    {
        var result = new List<(int, int)>();
        var matches = PortMappingRegex.Matches(composeYaml);

        foreach (Match m in matches)
        {
            var mapping = m.Groups["mapping"].Value;
            // Strip protocol suffix if present (e.g. "39100:5432/tcp")
            var slashIdx = mapping.IndexOf('/');
            // "39100:5432/tcp" becomes "39100:5432" here.
            if (slashIdx > 0)
                mapping = mapping[..slashIdx];

            var parts = mapping.Split(':');
            int host = 0, container = 0;

            // "39100:5432" gives host 39100 and container 5432. A bare "- 8080" also matches the
            // regex, but it splits into one part, so host stays 0 and the line is dropped.
            if (parts.Length == 2)
            {
                int.TryParse(parts[0], out host);
                int.TryParse(parts[1], out container);
            }
            else if (parts.Length == 3)
            {
                // host_ip:host_port:container_port — ignore the IP part
                int.TryParse(parts[1], out host);
                // "39100:5432:8085" yields host 5432 and container 8085, since the first part is
                // skipped.
                int.TryParse(parts[2], out container);
            }

            // A failed parse leaves host at 0, so unparsable or zero host ports are never
            // reported.
            if (host > 0)
                result.Add((host, container));
        }

        return result;
    }
}
