/*
 * Read model for one user sign-in session, with client address and agent, creation and
 * last-activity times, and whether it is still active.
 */
using System;
using MelneVex.Identity.Domain.Sessions;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Sessions.Queries;

public sealed record UserSessionDto
{
    public Guid Id { get; init; }
    public string SessionId { get; init; } = string.Empty;
    public string IpAddress { get; init; } = string.Empty;
    public string UserAgent { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset LastActivityAt { get; init; }
    public bool IsActive { get; init; }
}
