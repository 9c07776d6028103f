/*
 * Lets an administrator replace a user's password by id without the current one: the handler loads
 * the user, builds a new password with the hasher, hands it to the user, and saves through the
 * unit of work.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Handler for SetUserPasswordCommand.
/// </summary>
public class SetUserPasswordCommandHandler : IRequestHandler<SetUserPasswordCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;

    public SetUserPasswordCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork,
        IPasswordHasher passwordHasher)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
        _passwordHasher = passwordHasher;
    }

    public async Task<Unit> Handle(SetUserPasswordCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);

        if (user is null)
            throw new NotFoundException(nameof(User), request.UserId);

        // No stored password options are loaded here and null is passed in their place, whereas
        // ChangePasswordCommandHandler reads them from settings; no event is published either.
        var newPassword = Password.Create(request.NewPassword, _passwordHasher, null);
        user.ChangePassword(newPassword);

        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
