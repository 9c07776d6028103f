/*
 * Credential-check state of one application and backing service pair (composite key AppSlug +
 * Service): the verification and live-connection columns of the AppCredentialStates table, plus
 * the probe record (resource, canonical secret file and its hash, last probe) that the credential
 * health checks read and write. Probe times are kept as ISO 8601 round-trip text.
 */
namespace MelneVex.Platform.Domain.Entities;

public class AppCredentialState
{
    public string AppSlug { get; set; } = string.Empty;
    public string Service { get; set; } = string.Empty;

    public DateTime LastVerifiedUtc { get; set; }
    public string LastVerificationSource { get; set; } = string.Empty;
    public bool LastVerificationSucceeded { get; set; }
    public DateTime? LastSuccessfulVerifiedUtc { get; set; }
    public int? LastHttpStatusCode { get; set; }
    public int? LastAppErrorCode { get; set; }
    public string LastFailureClassification { get; set; } = string.Empty;
    public int ConsecutiveFailureCount { get; set; }
    public string? PollingMode { get; set; }
    public string SseConnectionState { get; set; } = string.Empty;
    public DateTime? LastSsePayloadUtc { get; set; }
    public int SseExpectedRestartCount { get; set; }
    public int SseUnexpectedRestartCount { get; set; }
    public DateTime? LastSseRestartUtc { get; set; }
    public DateTime? LastVerificationStateChangeUtc { get; set; }

    public string ResourceName { get; set; } = string.Empty;
    public string CanonicalFile { get; set; } = string.Empty;
    public string? FileSha256 { get; set; }
    public string? FileMTime { get; set; }
    public string? LastProbeAt { get; set; }
    public string? LastProbeResult { get; set; }
    public string? LastProbeDiagnostic { get; set; }
    public bool ServerResourceExists { get; set; }
    public string? UpdatedAt { get; set; }
}
