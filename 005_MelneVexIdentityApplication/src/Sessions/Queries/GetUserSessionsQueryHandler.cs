/*
 * Lists a user's active sessions by wrapping the raw Guid in a UserId, asking the repository for
 * that user's active sessions and projecting each one onto a UserSessionDto.
 */
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Sessions.Queries;

/// <summary>
/// Handler for GetUserSessionsQuery.
/// </summary>
public class GetUserSessionsQueryHandler : IRequestHandler<GetUserSessionsQuery, IReadOnlyList<UserSessionDto>>
{
    private readonly IUserSessionRepository _repository;

    public GetUserSessionsQueryHandler(IUserSessionRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<UserSessionDto>> Handle(GetUserSessionsQuery request, CancellationToken ct)
    {
        // Active-only filtering is done by the repository; if it returns no sessions, the result
        // is an empty list.
        var sessions = await _repository.GetActiveByUserIdAsync(UserId.From(request.UserId), ct);

        // ToList materializes the projection once, and Id unwraps the strongly typed identifier
        // through Value.
        return sessions.Select(s => new UserSessionDto
        {
            Id = s.Id.Value,
            SessionId = s.SessionId,
            IpAddress = s.IpAddress,
            UserAgent = s.UserAgent,
            CreatedAt = s.CreatedAt,
            LastActivityAt = s.LastActivityAt,
            IsActive = s.IsActive
        }).ToList().AsReadOnly();
    }
}
