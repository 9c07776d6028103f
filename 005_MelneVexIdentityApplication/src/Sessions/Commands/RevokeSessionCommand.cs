/*
 * Message naming a single session, by its session id, to revoke; the handler answers with a bool.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;

namespace MelneVex.Identity.Application.Sessions.Commands;

public sealed record RevokeSessionCommand(
    string SessionId
) : IRequest<bool>;
