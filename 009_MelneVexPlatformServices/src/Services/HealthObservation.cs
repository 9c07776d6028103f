namespace MelneVex.Platform.Services.Services;

/// <summary>
/// What one observer round can tell us about one instance's container.
/// </summary>
public readonly record struct HealthObservation(
    bool Running,
    DateTimeOffset? StartedAt,
    int? ExitCode,
    string HealthStatus,
    bool ProbeOk,
    string ProbeDetail);
