/*
 * Passkey ceremonies in two steps each: a begin call produces a challenge, and the matching
 * complete call receives that challenge back with the browser's response. Completing an assertion
 * takes no user id, only the response and the challenge.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface IWebAuthnService
{
    Task<WebAuthnRegistrationChallengeResult> BeginRegistrationAsync(Guid userId, string username, string displayName, CancellationToken ct = default);
    Task<WebAuthnRegistrationResult> CompleteRegistrationAsync(Guid userId, string credentialName, string attestationResponse, string challenge, CancellationToken ct = default);
    Task<WebAuthnAssertionChallengeResult> BeginAssertionAsync(Guid userId, CancellationToken ct = default);
    Task<WebAuthnAssertionResult> CompleteAssertionAsync(string assertionResponse, string challenge, CancellationToken ct = default);
}
