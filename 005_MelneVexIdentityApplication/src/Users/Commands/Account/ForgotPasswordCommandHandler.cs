/*
 * Starts a password reset when mail is enabled. It looks the account up by mail address, has the
 * user entity issue a reset token, saves it, and mails a link carrying that token. Unknown
 * addresses get the same success result as known ones, so only the mail-disabled case reports
 * failure. The token saved here is the value ResetPasswordCommandHandler later matches against.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Users.Commands.Account;

public sealed record ForgotPasswordResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
}

public class ForgotPasswordCommandHandler : IRequestHandler<ForgotPasswordCommand, ForgotPasswordResult>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEmailService _emailService;
    private readonly ILicenseService _licenseService;
    private readonly string _baseUrl;

    public ForgotPasswordCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork,
        IEmailService emailService,
        ILicenseService licenseService,
        IConfiguration configuration)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
        _emailService = emailService;
        _licenseService = licenseService;
        // This is the base of the mailed link; when App:PublicUrl is not set, links point at a
        // fixed local address.
        _baseUrl = configuration["App:PublicUrl"] ?? "https://localhost:5000";
    }

    public async Task<ForgotPasswordResult> Handle(
        ForgotPasswordCommand request,
        CancellationToken cancellationToken)
    {
        // Checked before any lookup, so with mail off nothing is read or changed.
        if (!_licenseService.IsEmailEnabled())
        {
            return new ForgotPasswordResult
            {
                Success = false,
                Error = "Email service is not enabled."
            };
        }

        var email = Email.Of(request.Email);
        var user = await _userRepository.GetByEmailAsync(email, cancellationToken);

        // Don't reveal whether user exists
        if (user is null)
        {
            return new ForgotPasswordResult { Success = true };
        }

        var token = user.GeneratePasswordResetToken();
        _userRepository.Update(user);
        // Saved before the mail goes out so that the token in the link can already be matched when
        // it is used.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The token is inserted exactly as the entity returned it; string interpolation does no
        // escaping.
        var resetUrl = $"{_baseUrl}/account/reset-password?token={token}";
        await _emailService.SendPasswordResetEmailAsync(request.Email, resetUrl);

        return new ForgotPasswordResult { Success = true };
    }
}
