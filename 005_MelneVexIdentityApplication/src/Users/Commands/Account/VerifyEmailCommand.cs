using MelneVex.Identity.Application.Common.Interfaces;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands.Account;

/// <summary>
/// Verify email address using verification token.
/// </summary>
public sealed record VerifyEmailCommand(string Token) : IRequest<bool>;

/// <summary>
/// Resend verification email to user.
/// </summary>
public sealed record ResendVerificationEmailCommand(Guid UserId) : IRequest<Unit>;
