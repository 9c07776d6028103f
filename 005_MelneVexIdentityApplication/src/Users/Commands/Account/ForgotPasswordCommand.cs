using MelneVex.Identity.Application.Common.Interfaces;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands.Account;

/// <summary>
/// Request a password reset email.
/// </summary>
public sealed record ForgotPasswordCommand(string Email) : IRequest<ForgotPasswordResult>;
