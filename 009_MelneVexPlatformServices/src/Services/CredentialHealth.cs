namespace MelneVex.Platform.Services.Services;

/// <summary>
/// One credential's managed state, as surfaced to the Docker App Control Plane.
/// <c>LiveFileSha256</c> / <c>DbFileSha256</c> are compared SHA256s (never raw
/// values) so two files are compared without ever logging the secret itself.
/// </summary>
public sealed record CredentialHealth(
    string AppSlug,
    string Service,
    CredentialHealthState State,
    string? DriftReason,
    string? LastProbeResult,
    string? LastProbeDiagnostic,
    DateTime? LastProbeAt,
    string? CanonicalFile,
    bool CanonicalFileExists,
    string? LiveFileSha256,
    string? DbFileSha256);
