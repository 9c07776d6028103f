/*
 * Message revoking every session of one user, optionally keeping the session named by
 * ExceptSessionId; null revokes them all.
 */
using System;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;

namespace MelneVex.Identity.Application.Sessions.Commands;

public sealed record RevokeAllUserSessionsCommand(
    Guid UserId,
    string? ExceptSessionId = null
) : IRequest<int>;
