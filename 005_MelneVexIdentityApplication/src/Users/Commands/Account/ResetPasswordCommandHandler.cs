/*
 * Completes a password reset. It finds the user whose stored reset token equals the supplied one,
 * lets the entity confirm that the token is still acceptable, then hashes and sets the new
 * password and saves. An unknown token and a token the entity rejects produce the same error, so
 * callers cannot tell the two apart.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands.Account;

public sealed record ResetPasswordResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
}

public class ResetPasswordCommandHandler : IRequestHandler<ResetPasswordCommand, ResetPasswordResult>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;

    public ResetPasswordCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork,
        IPasswordHasher passwordHasher)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
        _passwordHasher = passwordHasher;
    }

    public async Task<ResetPasswordResult> Handle(
        ResetPasswordCommand request,
        CancellationToken cancellationToken)
    {
        // Find user by token
        var allUsers = await _userRepository.GetAllAsync(cancellationToken);
        // The match is exact string equality over every loaded user; with no match, user is null.
        var user = allUsers.FirstOrDefault(u => u.PasswordResetToken == request.Token);

        if (user is null)
        {
            return new ResetPasswordResult
            {
                Success = false,
                Error = "Invalid or expired reset token."
            };
        }

        // A matching stored value is not enough: the entity's own check has the final say, and its
        // refusal is reported the same way as a missing token.
        if (!user.VerifyPasswordResetToken(request.Token))
        {
            return new ResetPasswordResult
            {
                Success = false,
                Error = "Invalid or expired reset token."
            };
        }

        // Password.Create turns the plain text into a hashed value through the injected hasher
        // before the entity receives it.
        var password = Password.Create(request.NewPassword, _passwordHasher);
        user.ChangePassword(password);
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return new ResetPasswordResult { Success = true };
    }
}
