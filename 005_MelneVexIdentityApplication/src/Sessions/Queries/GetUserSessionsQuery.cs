using MediatR;

namespace MelneVex.Identity.Application.Sessions.Queries;

/// <summary>
/// Query to get all active sessions for a user.
/// </summary>
public sealed record GetUserSessionsQuery(Guid UserId) : IRequest<IReadOnlyList<UserSessionDto>>;
