/*
 * Revokes a user's sessions in bulk: the repository revokes all but the optional excepted one,
 * then the unit of work saves. The MediatR Handle entry point delegates to the named method.
 */
using System.Threading;
using System.Threading.Tasks;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Sessions.Commands;

public class RevokeAllUserSessionsCommandHandler(
    IUserSessionRepository repository,
    IUnitOfWork unitOfWork
) : IRequestHandler<RevokeAllUserSessionsCommand, int>
{
    private readonly IUserSessionRepository _repository = repository;
    private readonly IUnitOfWork _unitOfWork = unitOfWork;

    public async Task<int> RevokeAllUserSessionsCommandHandlerHandle(RevokeAllUserSessionsCommand request, CancellationToken ct)
    {
        // The raw Guid is wrapped as a UserId, and the excepted id passes through unchanged, null
        // included.
        await _repository.RevokeAllByUserIdAsync(UserId.From(request.UserId), request.ExceptSessionId, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return 0; // Revoke doesn't return count in this implementation
    }

    public Task<int> Handle(RevokeAllUserSessionsCommand request, CancellationToken cancellationToken)
        => RevokeAllUserSessionsCommandHandlerHandle(request, cancellationToken);
}
