/*
 * Sends a fresh verification link to an existing user. When mail is enabled and the address is not
 * yet confirmed, the entity issues a new token, which is saved and then mailed to the user's
 * stored address. Every path that does no work still returns Unit, so a caller learns nothing
 * about why no mail was sent.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Configuration;

namespace MelneVex.Identity.Application.Users.Commands.Account;

public class ResendVerificationEmailCommandHandler : IRequestHandler<ResendVerificationEmailCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IEmailService _emailService;
    private readonly ILicenseService _licenseService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly string _baseUrl;

    public ResendVerificationEmailCommandHandler(
        IUserRepository userRepository,
        IEmailService emailService,
        ILicenseService licenseService,
        IUnitOfWork unitOfWork,
        IConfiguration configuration)
    {
        _userRepository = userRepository;
        _emailService = emailService;
        _licenseService = licenseService;
        _unitOfWork = unitOfWork;
        _baseUrl = configuration["App:PublicUrl"] ?? "https://localhost:5000";
    }

    public async Task<Unit> Handle(ResendVerificationEmailCommand request, CancellationToken cancellationToken)
    {
        if (!_licenseService.IsEmailEnabled())
        {
            // With mail disabled this returns quietly instead of reporting an error, unlike the
            // forgot-password handler.
            return Unit.Value;
        }

        var user = await _userRepository.GetByIdAsync(UserId.From(request.UserId), cancellationToken);
        if (user is null)
        {
            // Only a missing user raises an exception; the user is found by the id in the request,
            // not by a mail address.
            throw new NotFoundException(nameof(User), request.UserId);
        }

        if (user.EmailConfirmed)
        {
            // An already confirmed user gets no new token, so the stored state stays untouched.
            return Unit.Value;
        }

        var token = user.GenerateEmailVerificationToken();
        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var verifyUrl = $"{_baseUrl}/account/verify-email?token={token}";
        // The link goes to the address stored on the user, not to anything taken from the request.
        await _emailService.SendEmailVerificationAsync(user.Email.Value, verifyUrl);

        return Unit.Value;
    }
}
