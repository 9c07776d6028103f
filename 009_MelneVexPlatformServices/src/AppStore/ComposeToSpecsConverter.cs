namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Input bundle for converting a rendered compose stack into
/// <see cref="ServiceSpec"/> records.
/// </summary>
public sealed record ComposeToSpecsInput
{
    /// <summary>
    /// Post-Tribute/Template-substitution compose YAML — what would run on disk.
    /// </summary>
    public required string RenderedCompose { get; init; }

    /// <summary>Per-instance identifier.</summary>
    public required string InstanceId { get; init; }

    /// <summary>Publisher / catalog identifier.</summary>
    public string? AppId { get; init; }

    /// <summary>Subdomain slug for the main service's Traefik router label.</summary>
    public string? Subdomain { get; init; }

    /// <summary>Fully-qualified base domain. Optional.</summary>
    public string? BaseDomain { get; init; }

    /// <summary>Network name injected into every service.</summary>
    public required string PerAppNetwork { get; init; }

    /// <summary>
    /// Whether the main service joins <i>shared-net</i> in addition to its per-app
    /// network. Defaults to <c>true</c>.
    /// </summary>
    public bool AttachMainToSharedNetwork { get; init; } = true;

    /// <summary>
    /// Absolute data root used for bind-mount validation.
    /// </summary>
    public string? DataPath { get; init; }

    /// <summary>
    /// Infrastructure service names (e.g. <c>postgres</c>, <c>redis</c>) the
    /// publisher manifest declares.
    /// </summary>
    public IReadOnlyList<string>? InfraNeeds { get; init; }
}

/// <summary>
/// Output of the compose-to-specs conversion.
/// </summary>
public sealed record ComposeToSpecsResult
{
    /// <summary>
    /// Every compose service, post-mutation, in topological order (dependencies
    /// first).
    /// </summary>
    public required IReadOnlyList<ServiceSpec> Services { get; init; }

    /// <summary>
    /// Service names in the same order as <see cref="Services"/>; mirrored
    /// here so callers can index without re-walking the spec list.
    /// </summary>
    public required IReadOnlyList<string> TopologicalOrder { get; init; }

    /// <summary>Service name flagged as the running interface.</summary>
    public string? MainService { get; init; }

    /// <summary>
    /// Non-fatal observations: reverse-proxy strips, container-name strips,
    /// external volumes, <c>version:</c> drops, bind-absolute warn-mode paths.
    /// </summary>
    public required IReadOnlyList<string> Warnings { get; init; }
}
