/*
 * Reads and stages changes to passkey credentials through the shared IdentityDbContext; a
 * credential is found by its typed id or by the authenticator's raw credential id bytes. Nothing
 * is written until SaveChanges runs on the same context.
 */
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.WebAuthn;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class WebAuthnCredentialRepository : IWebAuthnCredentialRepository
{
    private readonly IdentityDbContext _context;

    public WebAuthnCredentialRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<WebAuthnCredential?> GetByIdAsync(WebAuthnCredentialId id, CancellationToken ct = default)
        => await _context.WebAuthnCredentials.FirstOrDefaultAsync(c => c.Id == id, ct);

    public async Task<WebAuthnCredential?> GetByCredentialIdAsync(byte[] credentialId, CancellationToken ct = default)
        => await _context.WebAuthnCredentials.FirstOrDefaultAsync(c => c.CredentialId == credentialId, ct);

    public async Task<IReadOnlyList<WebAuthnCredential>> GetByUserIdAsync(UserId userId, CancellationToken ct = default)
        => await _context.WebAuthnCredentials.Where(c => c.UserId == userId).OrderBy(c => c.CreatedAt).ToListAsync(ct);

    public async Task<bool> ExistsByCredentialIdAsync(byte[] credentialId, CancellationToken ct = default)
        => await _context.WebAuthnCredentials.AnyAsync(c => c.CredentialId == credentialId, ct);

    public async Task AddAsync(WebAuthnCredential credential, CancellationToken ct = default)
        => await _context.WebAuthnCredentials.AddAsync(credential, ct);

    public void Update(WebAuthnCredential credential) => _context.WebAuthnCredentials.Update(credential);

    public void Delete(WebAuthnCredential credential) => _context.WebAuthnCredentials.Remove(credential);
}
