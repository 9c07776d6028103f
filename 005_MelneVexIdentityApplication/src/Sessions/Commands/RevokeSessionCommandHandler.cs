/*
 * Revokes one session by its session id, then commits through the unit of work. The answer is
 * always true, because the handler does not check whether any stored session matched the id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;

namespace MelneVex.Identity.Application.Sessions.Commands;

public class RevokeSessionCommandHandler(
    IUserSessionRepository repository,
    IUnitOfWork unitOfWork
) : IRequestHandler<RevokeSessionCommand, bool>
{
    public async Task<bool> Handle(RevokeSessionCommand request, CancellationToken ct)
    {
        await repository.RevokeBySessionIdAsync(request.SessionId, ct);
        await unitOfWork.SaveChangesAsync(ct);
        return true;
    }
}
