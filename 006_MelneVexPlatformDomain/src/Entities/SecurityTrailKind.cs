/*
 * Kinds of entry written to the security trail for login and blocking events.
 */
namespace MelneVex.Platform.Domain.Entities;

public enum SecurityTrailKind
{
    AuthFailure = 0,
    AuthSuccess = 1,
    Blocked = 2,
    Unblocked = 3,
    AllowListed = 4
}
