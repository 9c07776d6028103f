/*
 * Reads and changes UserSession rows through the shared IdentityDbContext. Adds, updates and
 * revocations only change tracked entities, so nothing reaches the database until SaveChanges runs
 * on that same context. Revocation loads each matching session and calls its own Revoke method.
 */
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Users;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class UserSessionRepository : IUserSessionRepository
{
    private readonly IdentityDbContext _context;

    public UserSessionRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<UserSession?> GetByIdAsync(UserSessionId id, CancellationToken ct = default)
    {
        return await _context.Set<UserSession>()
            .FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    public async Task<UserSession?> GetBySessionIdAsync(string sessionId, CancellationToken ct = default)
    {
        return await _context.Set<UserSession>()
            .FirstOrDefaultAsync(s => s.SessionId == sessionId, ct);
    }

    /// <summary>
    /// Only sessions flagged active are returned, with the most recent LastActivityAt first. An
    /// unknown user gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<UserSession>> GetActiveByUserIdAsync(UserId userId, CancellationToken ct = default)
    {
        return await _context.Set<UserSession>()
            .Where(s => s.UserId == userId && s.IsActive)
            .OrderByDescending(s => s.LastActivityAt)
            .ToListAsync(ct);
    }

    public async Task<int> GetActiveCountByUserIdAsync(UserId userId, CancellationToken ct = default)
    {
        return await _context.Set<UserSession>()
            .CountAsync(s => s.UserId == userId && s.IsActive, ct);
    }

    public async Task AddAsync(UserSession session, CancellationToken ct = default)
    {
        await _context.Set<UserSession>().AddAsync(session, ct);
    }

    /// <summary>
    /// Update marks the whole entity as modified, so all its columns are written on save.
    /// </summary>
    public void Update(UserSession session)
    {
        _context.Set<UserSession>().Update(session);
    }

    /// <summary>
    /// A null exceptSessionId revokes every active session of the user. Otherwise the session with
    /// that SessionId is skipped, such as the caller's own sign-in.
    /// </summary>
    public async Task RevokeAllByUserIdAsync(UserId userId, string? exceptSessionId = null, CancellationToken ct = default)
    {
        var sessions = await _context.Set<UserSession>()
            .Where(s => s.UserId == userId && s.IsActive)
            .ToListAsync(ct);

        foreach (var session in sessions)
        {
            if (exceptSessionId == null || session.SessionId != exceptSessionId)
            {
                session.Revoke();
            }
        }
    }

    public async Task RevokeBySessionIdAsync(string sessionId, CancellationToken ct = default)
    {
        var session = await GetBySessionIdAsync(sessionId, ct);
        // An unknown sessionId finds nothing, and the call returns without error.
        session?.Revoke();
    }
}
