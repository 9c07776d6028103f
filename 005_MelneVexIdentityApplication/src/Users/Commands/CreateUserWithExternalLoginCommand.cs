/*
 * Creates or finds an account for an outside sign-in. The handler looks the email up first and, if
 * an account exists, returns its id with nothing else done. Otherwise it builds a user with a
 * random placeholder password, marks the email confirmed, attaches the provider and key, saves,
 * logs, and publishes the new user on "USERS.created". The returned Guid is the account id in both
 * cases.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Command to create a new user with an initial external login (e.g. Google).
/// </summary>
/// <param name="Email">User email (required for Google).</param>
/// <param name="Username">User username.</param>
/// <param name="FirstName">First name.</param>
/// <param name="LastName">Last name.</param>
/// <param name="Provider">External provider name (e.g. "Google").</param>
/// <param name="ProviderKey">External key (e.g. "sub" claim).</param>
public sealed record CreateUserWithExternalLoginCommand(
    string Email,
    string Username,
    string FirstName,
    string LastName,
    string Provider,
    string ProviderKey
) : IRequest<Guid>;

/// <summary>
/// Handler for CreateUserWithExternalLoginCommand.
/// </summary>
public class CreateUserWithExternalLoginCommandHandler : IRequestHandler<CreateUserWithExternalLoginCommand, Guid>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly Microsoft.Extensions.Logging.ILogger<CreateUserWithExternalLoginCommandHandler> _logger;

    public CreateUserWithExternalLoginCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork,
        IPasswordHasher passwordHasher,
        INatsEventPublisher eventPublisher,
        Microsoft.Extensions.Logging.ILogger<CreateUserWithExternalLoginCommandHandler> logger)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
        _passwordHasher = passwordHasher;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    public async Task<Guid> Handle(CreateUserWithExternalLoginCommand request, CancellationToken cancellationToken)
    {
        var email = Email.Of(request.Email);

        // Check if user already exists
        var existing = await _userRepository.GetByEmailAsync(email, cancellationToken);
        if (existing is not null)
        {
            // An existing email wins: the provider and key from this request are not linked to
            // that account and no event is sent; linking to an existing account is what
            // AddExternalLoginCommand handles.
            return existing.Id.Value;
        }

        // Create dummy password because domain requires it
        var dummyPassword = Password.CreateRaw(Guid.NewGuid().ToString("N"), null);
        var username = Username.Of(request.Username);
        
        // The placeholder password is a new Guid written as 32 hex digits ("N" format) and is
        // never returned or logged here, so no caller receives a password for this account.
        var user = User.Create(
            email,
            username,
            dummyPassword,
            null,
            request.FirstName,
            request.LastName);

        // Email is marked confirmed without a separate check, and the provider link is added
        // before the save so both are stored together with the new user.
        user.ConfirmEmail();
        user.AddExternalLogin(request.Provider, request.ProviderKey, null);

        _userRepository.Add(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("[USER] Publishing USERS.created for external user: {Email}", user.Email.Value);
        
        // Publish SSO event so current multi-tenant applications sync this user
        await _eventPublisher.PublishAsync(
            "USERS.created",
            SsoEventDtoFactory.ToSsoSyncDto(user, new Dictionary<Guid, string>()));

        // The created event carries an empty role map, since no roles are assigned in this
        // handler, and it is sent only after the save succeeds.
        return user.Id.Value;
    }
}
