/*
 * Handles self-service sign-up. It checks that self-registration is switched on, that the
 * address's domain is on the allowed list when such a list exists, and that no account already
 * uses the address, then builds the user with a hashed password. When mail is enabled, a
 * verification token is issued and mailed if a mail service was injected; otherwise the address is
 * confirmed at once. The user is then added and saved, and a USERS.created event is published.
 * Every refusal comes back as a result carrying an error message rather than as an exception.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Users.Commands.Account;

public sealed record RegisterUserCommand(
    string Email,
    string Username,
    string Password,
    string? FirstName = null,
    string? LastName = null) : IRequest<RegisterUserResult>;

/// <summary>
/// UserId is set only on success, to the raw id of the new user.
/// </summary>
public sealed record RegisterUserResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public Guid? UserId { get; init; }
}

public class RegisterUserCommandHandler : IRequestHandler<RegisterUserCommand, RegisterUserResult>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ILicenseService _licenseService;
    private readonly IEmailService? _emailService;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly ILogger<RegisterUserCommandHandler> _logger;
    private readonly string _baseUrl;

    public RegisterUserCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork,
        IPasswordHasher passwordHasher,
        ILicenseService licenseService,
        INatsEventPublisher eventPublisher,
        ILogger<RegisterUserCommandHandler> logger,
        IEmailService? emailService = null,
        IConfiguration? configuration = null)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
        _passwordHasher = passwordHasher;
        _licenseService = licenseService;
        _eventPublisher = eventPublisher;
        _logger = logger;
        _emailService = emailService;
        // The mail service and configuration are optional; without configuration, links fall back
        // to a fixed local base address.
        _baseUrl = configuration?["App:PublicUrl"] ?? "https://localhost:5000";
    }

    public async Task<RegisterUserResult> Handle(
        RegisterUserCommand request,
        CancellationToken cancellationToken)
    {
        if (!await _licenseService.IsSelfRegistrationEnabledAsync(cancellationToken))
        {
            return new RegisterUserResult
            {
                Success = false,
                Error = "Self-registration is not enabled."
            };
        }

        var allowedDomains = await _licenseService.GetAllowedRegistrationDomainsAsync(cancellationToken);
        // An empty list lets any domain register.
        if (allowedDomains.Any())
        {
            var domain = request.Email.Split('@').LastOrDefault() ?? "";
            if (!allowedDomains.Contains(domain))
            {
                return new RegisterUserResult
                {
                    Success = false,
                    Error = $"Registration is only allowed for domains: {string.Join(", ", allowedDomains)}"
                };
            }
        }

        // The domain test above runs on the raw request text, before Email.Of builds the value
        // object.
        var email = Email.Of(request.Email);
        var emailExists = await _userRepository.ExistsByEmailAsync(email, cancellationToken);
        if (emailExists)
        {
            return new RegisterUserResult
            {
                Success = false,
                Error = "An account with this email already exists."
            };
        }

        var username = Username.Of(request.Username);
        var password = Password.Create(request.Password, _passwordHasher);

        var user = User.Create(email, username, password, null, request.FirstName, request.LastName);

        // The token is generated before Add and the save, so it is stored together with the new
        // user.
        if (_licenseService.IsEmailEnabled())
        {
            var verificationToken = user.GenerateEmailVerificationToken();

            // Without an injected mail service, the token is still stored but no link is sent, so
            // the user stays unconfirmed.
            if (_emailService is not null)
            {
                var verifyUrl = $"{_baseUrl}/account/verify-email?token={verificationToken}";
                await _emailService.SendEmailVerificationAsync(request.Email, verifyUrl);
            }
        }
        else
        {
            // With mail off, nobody could confirm the address, so it is confirmed directly.
            user.ConfirmEmail();
        }

        _userRepository.Add(user);

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("[USER] Publishing USERS.created for self-registered user: {Email}", user.Email.Value);

        // The event is published only after the save completes; the map passed along is always
        // empty here.
        await _eventPublisher.PublishAsync("USERS.created", SsoEventDtoFactory.ToSsoSyncDto(
            user, new Dictionary<Guid, string>()));

        return new RegisterUserResult
        {
            Success = true,
            UserId = user.Id.Value
        };
    }
}
