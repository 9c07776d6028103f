/*
 * Storage contract for passkey credentials; the authenticator's raw credential ID bytes give a
 * second lookup beside the typed ID, and GetByUserIdAsync lists all of one user's credentials.
 */
using MelneVex.Identity.Domain.Users;

namespace MelneVex.Identity.Domain.WebAuthn;

public interface IWebAuthnCredentialRepository
{
    Task<WebAuthnCredential?> GetByIdAsync(WebAuthnCredentialId id, CancellationToken ct = default);
    Task<WebAuthnCredential?> GetByCredentialIdAsync(byte[] credentialId, CancellationToken ct = default);
    Task<IReadOnlyList<WebAuthnCredential>> GetByUserIdAsync(UserId userId, CancellationToken ct = default);
    Task<bool> ExistsByCredentialIdAsync(byte[] credentialId, CancellationToken ct = default);
    Task AddAsync(WebAuthnCredential credential, CancellationToken ct = default);
    void Update(WebAuthnCredential credential);
    void Delete(WebAuthnCredential credential);
}
