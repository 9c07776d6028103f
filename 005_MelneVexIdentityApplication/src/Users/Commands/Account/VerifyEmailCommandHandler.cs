/*
 * Confirms a mail address from a link token. It finds the user holding that verification token,
 * lets the entity verify it, and saves the entity only when the entity accepts it.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands.Account;

public class VerifyEmailCommandHandler : IRequestHandler<VerifyEmailCommand, bool>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;

    public VerifyEmailCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> Handle(VerifyEmailCommand request, CancellationToken cancellationToken)
    {
        // Find user by token
        var allUsers = await _userRepository.GetAllAsync(cancellationToken);
        var user = allUsers.FirstOrDefault(u => u.EmailVerificationToken == request.Token);

        if (user is null)
        {
            // False covers both an unknown token and one the entity refuses; nothing is saved in
            // either case.
            return false;
        }

        if (!user.VerifyEmailToken(request.Token))
        {
            return false;
        }

        // Persists whatever a successful VerifyEmailToken changed on the user.
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return true;
    }
}
