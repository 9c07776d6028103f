namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Current run state of an external app, with a human-readable detail.
/// </summary>
public sealed record ExternalAppDeployStatus(ExternalAppRunState State, string Detail);
