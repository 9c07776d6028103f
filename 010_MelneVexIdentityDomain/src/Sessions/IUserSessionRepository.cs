/*
 * Storage contract for user sessions, addressed by their own typed ID or by the session ID string;
 * active-session queries and revocation work either per user or per session string.
 */
using MelneVex.Identity.Domain.Users;

namespace MelneVex.Identity.Domain.Sessions;

public interface IUserSessionRepository
{
    Task<UserSession?> GetByIdAsync(UserSessionId id, CancellationToken ct = default);
    Task<UserSession?> GetBySessionIdAsync(string sessionId, CancellationToken ct = default);
    Task<IReadOnlyList<UserSession>> GetActiveByUserIdAsync(UserId userId, CancellationToken ct = default);
    Task<int> GetActiveCountByUserIdAsync(UserId userId, CancellationToken ct = default);
    Task AddAsync(UserSession session, CancellationToken ct = default);
    void Update(UserSession session);
    /// <summary>
    /// exceptSessionId names one session to leave out when revoking all of a user's sessions.
    /// </summary>
    Task RevokeAllByUserIdAsync(UserId userId, string? exceptSessionId = null, CancellationToken ct = default);
    Task RevokeBySessionIdAsync(string sessionId, CancellationToken ct = default);
}
