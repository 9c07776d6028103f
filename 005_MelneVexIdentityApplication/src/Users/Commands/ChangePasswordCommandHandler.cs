/*
 * Lets users change their own password. The handler loads the user by id, checks the supplied
 * current password with the hasher, then reads password rules from settings and builds the new
 * password under them before saving through the unit of work. Each check can end the call with an
 * exception, and nothing is saved unless all of them pass.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Settings;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Handler for ChangePasswordCommand.
/// </summary>
public class ChangePasswordCommandHandler : IRequestHandler<ChangePasswordCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISettingsRepository _settingsRepository;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChangePasswordCommandHandler"/> class.
    /// </summary>
    /// <param name="userRepository">The user repository.</param>
    /// <param name="passwordHasher">The password hasher.</param>
    /// <param name="unitOfWork">The unit of work.</param>
    /// <param name="settingsRepository">The settings repository.</param>
    public ChangePasswordCommandHandler(
        IUserRepository userRepository,
        IPasswordHasher passwordHasher,
        IUnitOfWork unitOfWork,
        ISettingsRepository settingsRepository)
    {
        _userRepository = userRepository;
        _passwordHasher = passwordHasher;
        _unitOfWork = unitOfWork;
        _settingsRepository = settingsRepository;
    }

    /// <inheritdoc />
    public async Task<Unit> Handle(ChangePasswordCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);

        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);

        if (user is null)
        {
            throw new NotFoundException(nameof(User), request.UserId);
        }

        // The current password is checked before settings are read, so a wrong one fails with the
        // INVALID_PASSWORD DomainException and no new password is built.
        if (!user.Password.Verify(request.CurrentPassword, _passwordHasher))
        {
            throw new DomainException("INVALID_PASSWORD", "Current password is incorrect.");
        }


        var appSettings = await _settingsRepository.GetAsync(cancellationToken);
        // Falls back to PasswordOptions.Default both when no settings exist and when the settings
        // return no password options.
        var passwordOptions = appSettings?.GetPasswordOptions() ?? PasswordOptions.Default;

        var newPassword = Password.Create(request.NewPassword, _passwordHasher, passwordOptions);
        user.ChangePassword(newPassword);

        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
