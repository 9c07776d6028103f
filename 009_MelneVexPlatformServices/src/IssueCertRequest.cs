/*
 * Carries a hostname and a validity period in days; constructing it without ValidityDays gives
 * 365.
 */
namespace MelneVex.Platform.Services;

public record IssueCertRequest(string Hostname, int ValidityDays = 365);
