/*
 * Creates a user on an administrator's command, with the UsersManage policy name exposed through
 * IAdminCommand. The validator checks the shape of the input. The handler builds domain value
 * objects, rejects a duplicate email or username, and applies the stored password rules. It then
 * saves the user, publishes a USERS.created event, and returns the new id as a Guid.
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Departments;
using MelneVex.Identity.Domain.Settings;
using MelneVex.Identity.Domain.Users;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Users.Commands.CreateUser;

public sealed record CreateUserCommand(
    string Email,
    string Username,
    string Password,
    string? FirstName = null,
    string? LastName = null,
    string? PhoneNumber = null,
    string? Department = null,
    List<string>? Groups = null,
    DepartmentId? DepartmentId = null) : ICommand<Guid>, IAdminCommand
{
    public string RequiredPolicy => "UsersManage";
}

public class CreateUserCommandHandler : IRequestHandler<CreateUserCommand, Guid>
{
    private readonly IUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISettingsRepository _settingsRepository;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly ILogger<CreateUserCommandHandler> _logger;

    public CreateUserCommandHandler(
        IUserRepository userRepository,
        IPasswordHasher passwordHasher,
        IUnitOfWork unitOfWork,
        ISettingsRepository settingsRepository,
        INatsEventPublisher eventPublisher,
        ILogger<CreateUserCommandHandler> logger)
    {
        _userRepository = userRepository;
        _passwordHasher = passwordHasher;
        _unitOfWork = unitOfWork;
        _settingsRepository = settingsRepository;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    /// <summary>
    /// Email and username become value objects before any repository call. The email check runs
    /// first, so a request whose email and username are both taken reports EMAIL_ALREADY_EXISTS.
    /// </summary>
    public async Task<Guid> Handle(CreateUserCommand request, CancellationToken cancellationToken)
    {
        var email = Email.Of(request.Email);
        var username = Username.Of(request.Username);

        // Check email uniqueness
        if (await _userRepository.ExistsByEmailAsync(email, cancellationToken))
        {
            throw new ConflictException("EMAIL_ALREADY_EXISTS", "A user with this email already exists.");
        }

        // Check username uniqueness
        if (await _userRepository.ExistsByUsernameAsync(username, cancellationToken))
        {
            throw new ConflictException("USERNAME_ALREADY_EXISTS", "A user with this username already exists.");
        }

        // Get password options from settings (or use defaults)
        var settings = await _settingsRepository.GetAsync(cancellationToken);
        // When no settings are stored, or they give no options, PasswordOptions.Default applies.
        // Password strength is enforced by Password.Create with these options, not by the
        // validator.
        var passwordOptions = settings?.GetPasswordOptions() ?? PasswordOptions.Default;

        // Validate and hash password
        var password = Password.Create(request.Password, _passwordHasher, passwordOptions);

        // Create phone number (optional)
        PhoneNumber? phoneNumber = null;
        // A null, empty or whitespace-only phone number leaves the user without one and never
        // reaches PhoneNumber.Of.
        if (!string.IsNullOrWhiteSpace(request.PhoneNumber))
        {
            phoneNumber = PhoneNumber.Of(request.PhoneNumber);
        }

        // Create user
        var user = User.Create(
            email,
            username,
            password,
            phoneNumber,
            request.FirstName,
            request.LastName);

        // Set department and groups if provided
        user.SetDepartment(request.Department);
        // Values are passed as given, including null when the request omits them.
        user.SetGroups(request.Groups);
        user.SetDepartmentId(request.DepartmentId);

        _userRepository.Add(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Publishing happens only after SaveChangesAsync completes, so the event goes out once the
        // user has been stored.
        _logger.LogInformation("[USER] Publishing USERS.created for user: {Email}", user.Email.Value);
        // The sync payload is built with an empty dictionary, so no Guid-to-name entries reach
        // ToSsoSyncDto.
        await _eventPublisher.PublishAsync(
            "USERS.created",
            user.ToSsoSyncDto(new Dictionary<Guid, string>()));

        return user.Id.Value;
    }
}

public class CreateUserCommandValidator : AbstractValidator<CreateUserCommand>
{
    public CreateUserCommandValidator()
    {
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage("Email is required")
            .EmailAddress().WithMessage("Invalid email format");

        // For example, "j.doe-1" passes, "jd" fails the three-character minimum, and "john doe"
        // fails because a space is not in the allowed set.
        RuleFor(x => x.Username)
            .NotEmpty().WithMessage("Username is required")
            .MinimumLength(3).WithMessage("Username must be at least 3 characters")
            .MaximumLength(50).WithMessage("Username cannot exceed 50 characters")
            .Matches("^[a-zA-Z0-9_\\-\\.]+$")
            .WithMessage("Username can only contain letters, numbers, underscores, hyphens, and dots");

        RuleFor(x => x.Password)
            .NotEmpty().WithMessage("Password is required");

        // The optional names and the phone number are length-checked only when present; null or
        // empty values skip the rule.
        RuleFor(x => x.FirstName)
            .MaximumLength(100).WithMessage("First name cannot exceed 100 characters")
            .When(x => !string.IsNullOrEmpty(x.FirstName));

        RuleFor(x => x.LastName)
            .MaximumLength(100).WithMessage("Last name cannot exceed 100 characters")
            .When(x => !string.IsNullOrEmpty(x.LastName));

        RuleFor(x => x.PhoneNumber)
            .MaximumLength(20).WithMessage("Phone number cannot exceed 20 characters")
            .When(x => !string.IsNullOrEmpty(x.PhoneNumber));
    }
}
