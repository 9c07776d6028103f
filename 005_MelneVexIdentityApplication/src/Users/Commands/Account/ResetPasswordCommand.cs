using MelneVex.Identity.Application.Common.Interfaces;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands.Account;

/// <summary>
/// Reset password using a valid reset token.
/// </summary>
public sealed record ResetPasswordCommand(string Token, string NewPassword) : IRequest<ResetPasswordResult>;
