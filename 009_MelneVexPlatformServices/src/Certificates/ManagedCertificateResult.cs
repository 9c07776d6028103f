/*
 * Immutable outcome of a certificate operation: Ok and Failed set Success to match, and Message
 * holds either the success text or the operator-facing failure guidance.
 */
namespace MelneVex.Platform.Services.Certificates;

/// <summary>Outcome of a managed-certificate operation. Carries a status message on failure so the UI can show actionable guidance.</summary>
public sealed record ManagedCertificateResult
{
    public bool Success { get; init; }
    public string Domain { get; init; } = "";
    public string Message { get; init; } = "";

    public static ManagedCertificateResult Ok(string domain, string message) =>
        new() { Success = true, Domain = domain, Message = message };

    public static ManagedCertificateResult Failed(string domain, string message) =>
        new() { Success = false, Domain = domain, Message = message };
}
