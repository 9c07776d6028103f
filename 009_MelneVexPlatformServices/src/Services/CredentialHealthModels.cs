/*
 * Classifies whether an app's stored credentials for one backing service still match: healthy,
 * drifted on the server or in the file, or unknown. Checks cover one service or all of them, and
 * each probe's outcome is recorded with its details.
 */
namespace MelneVex.Platform.Services.Services;

public enum CredentialHealthState
{
    Healthy,
    ServerDrift,
    FileDrift,
    Unknown
}

public interface ICredentialHealthService
{
    Task<CredentialHealth> CheckAsync(string appSlug, string service, CancellationToken ct = default);
    Task<IReadOnlyList<CredentialHealth>> CheckAllAsync(string appSlug, CancellationToken ct = default);
    Task RecordSuccessfulProbeAsync(string appSlug, string service, string resourceName, string canonicalFile, string probeDiagnostic, bool serverResourceExists, CancellationToken ct = default);
    Task RecordFailedProbeAsync(string appSlug, string service, string resourceName, string canonicalFile, string probeResult, string probeDiagnostic, bool serverResourceExists, CancellationToken ct = default);
}
