namespace MelneVex.Platform.Services.Container;

/// <summary>
/// Port-watch settings. Defaults: 30 s polling, 120 s minimum uptime.
/// </summary>
public sealed record PortWatchOptions
{
    /// <summary>Seconds between successive probes.</summary>
    public int IntervalSeconds { get; init; } = 30;

    /// <summary>
    /// Seconds an instance must be continuously healthy before it is considered steady.
    /// </summary>
    public int MinUptimeSeconds { get; init; } = 120;

    /// <summary>True to enable port watching.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// True to watch only MelneVex-managed instances.
    /// </summary>
    public bool ScopeToMelnevexManaged { get; init; } = true;

    /// <summary>Per-probe timeout in milliseconds.</summary>
    public int ProbeTimeoutMilliseconds { get; init; } = 2_000;
}
