/*
 * Message asking for a sign-in session to be recorded: the handler creates it when its session id
 * is new, and otherwise refreshes its last activity.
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

public sealed record TrackSessionCommand(
    Guid UserId,
    string SessionId,
    string IpAddress,
    string UserAgent
) : IRequest;
