/*
 * Immutable records describing one compose service and its health check. Collection properties
 * default to empty instances and scalars to fixed defaults, so consumers need null checks only on
 * properties declared nullable. A service's Healthcheck, when present, carries the probe command
 * and its timing.
 */
using System.Linq;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeTypeResolvers;
using YamlDotNet.Core;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Descriptor for a single service discovered inside a Docker Compose file.
/// </summary>
public sealed record ServiceSpec
{
    public required string ServiceName { get; init; }
    public required string ContainerName { get; init; }
    public required string Image { get; init; }

    /// <summary>
    /// Uses the default case-sensitive key comparer, so names differing only in case are separate
    /// entries.
    /// </summary>
    public Dictionary<string, string> Environment { get; init; } = new();
    public List<string> Volumes { get; init; } = new();
    public List<string> Ports { get; init; } = new();
    public List<string> Networks { get; init; } = new();
    public List<string> DependsOn { get; init; } = new();

    public string Restart { get; init; } = "unless-stopped";

    // ── Additional fields from compose ──
    public List<string> Command { get; init; } = new();
    public List<string> Entrypoint { get; init; } = new();
    public List<string> ExtraHosts { get; init; } = new();
    /// <summary>
    /// Nullable so that "not set" stays distinct from an explicit false.
    /// </summary>
    public bool? Init { get; init; }
    public string? WorkingDir { get; init; }
    public string? User { get; init; }
    /// <summary>
    /// Null means the service carries no healthcheck data.
    /// </summary>
    public HealthcheckSpec? Healthcheck { get; init; }
    public bool IsMain { get; init; }
    public Dictionary<string, string> Labels { get; init; } = new();

    /// <summary>Human-readable one-line label: ServiceName (Image).</summary>
    public string Display => ServiceName + " (" + Image + ")";

    /// <summary>
    /// Set to a known shared infra kind name when this shared infra service was pre-resolved
    /// from a prior deployment. When non-null the generator will emit an external network reference
    /// instead of a self-contained service definition.
    /// </summary>
    public string? SharedInfraKind { get; init; }
}

/// <summary>
/// Healthcheck metadata extracted from a compose service block.
/// </summary>
public sealed record HealthcheckSpec
{
    public required string Command { get; init; }
    /// <summary>
    /// An initializer that sets only Command gets a 30-second interval and timeout, three retries
    /// and no start period.
    /// </summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    public int Retries { get; init; } = 3;
    public TimeSpan StartPeriod { get; init; } = TimeSpan.Zero;
}
