/*
 * Records a sign-in session by looking it up by its session id, then either refreshing the stored
 * one or creating one for the user, and commits once at the end. Repository calls only stage
 * changes until the unit of work saves.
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

public class TrackSessionCommandHandler(
    IUserSessionRepository repository,
    IUnitOfWork unitOfWork
) : IRequestHandler<TrackSessionCommand>
{
    public async Task Handle(TrackSessionCommand request, CancellationToken ct)
    {
        // Try to get existing session
        var session = await repository.GetBySessionIdAsync(request.SessionId, ct);

        // When a match is found, its stored user, address and agent stay as they were, and only
        // its activity is refreshed.
        if (session is not null)
        {
            session.UpdateActivity();
            repository.Update(session);
        }
        else
        {
            session = UserSession.Create(
                UserId.From(request.UserId),
                request.SessionId,
                request.IpAddress,
                request.UserAgent);

            await repository.AddAsync(session, ct);
        }

        await unitOfWork.SaveChangesAsync(ct);
    }
}
