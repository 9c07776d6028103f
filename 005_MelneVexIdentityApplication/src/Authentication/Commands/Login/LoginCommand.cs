/*
 * Signs a user in with a username or e-mail plus a password and returns a new access and refresh
 * token pair; a FluentValidation validator checks the command's input. The handler resolves the
 * identifier to a user, refuses inactive and locked-out accounts, verifies the password through
 * IPasswordHasher and records the failed or successful attempt on the user. It then resolves role
 * IDs to names and passes the user ID, role names and claim values to ITokenGenerator. All
 * refusals come back as a result with Success false and an ErrorCode rather than as exceptions.
 */
namespace MelneVex.Identity.Application.Authentication.Commands.Login;

using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Users;
using FluentValidation;
using MediatR;

/// <summary>
/// Command to authenticate a user with username or email and password.
/// Returns an OAuth 2.0 access token and refresh token.
///
/// Request parameters:
/// - Identifier: The user's username or email address
/// - Password: The user's plain text password
/// - ClientId: The OAuth 2.0 client identifier (for service tokens)
/// - ClientSecret: The OAuth 2.0 client secret (optional for public clients)
/// </summary>
/// <param name="Identifier">The user's username or email address</param>
/// <param name="Password">The user's plain text password</param>
/// <param name="ClientId">The OAuth 2.0 client identifier</param>
/// <param name="ClientSecret">The OAuth 2.0 client secret (optional for public clients)</param>
public sealed record LoginCommand(
    string Identifier,
    string Password,
    string? ClientId = null,
    string? ClientSecret = null
) : ICommand<LoginResult>;

/// <summary>
/// Result of a successful login
/// </summary>
public sealed record LoginResult
{
    /// <summary>
    /// Whether login was successful
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// JWT access token
    /// </summary>
    public string? AccessToken { get; init; }

    /// <summary>
    /// Refresh token for obtaining new access tokens
    /// </summary>
    public string? RefreshToken { get; init; }

    /// <summary>
    /// Token expiration time in seconds
    /// </summary>
    public int ExpiresIn { get; init; }

    /// <summary>
    /// Error message if login failed
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Error code for programmatic handling
    /// </summary>
    public string? ErrorCode { get; init; }
}

/// <summary>
/// Handler for login command
/// </summary>
public class LoginCommandHandler : IRequestHandler<LoginCommand, LoginResult>
{
    /// <summary>
    /// Looks users up by e-mail or by username, depending on the shape of the identifier.
    /// </summary>
    private readonly IUserRepository _userRepository;
    /// <summary>
    /// Handed to the user's password object, which performs the verification itself.
    /// </summary>
    private readonly IPasswordHasher _passwordHasher;
    private readonly ITokenGenerator _tokenGenerator;
    private readonly Domain.Roles.IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;

    public LoginCommandHandler(
        IUserRepository userRepository,
        IPasswordHasher passwordHasher,
        ITokenGenerator tokenGenerator,
        Domain.Roles.IRoleRepository roleRepository,
        IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
        _userRepository = userRepository;
        _passwordHasher = passwordHasher;
        _tokenGenerator = tokenGenerator;
        _roleRepository = roleRepository;
    }

    /// <summary>
    /// The checks run in this order: lookup, active, lockout, password. The first failure returns,
    /// so a locked-out account is refused before its password is checked, and that attempt is not
    /// recorded as a failed login.
    /// </summary>
    public async Task<LoginResult> Handle(
        LoginCommand request,
        CancellationToken cancellationToken)
    {
        // 1. Find user by username or email
        User? user = null;
        // A null identifier becomes an empty string and surrounding spaces are removed, so ' bob '
        // is looked up as 'bob'.
        var identifier = request.Identifier?.Trim() ?? "";
        
        // Check if identifier is an email (contains @)
        if (identifier.Contains('@'))
        {
            // If Email.Of rejects the text or the lookup throws, the catch leaves user null and
            // the username lookup below runs instead.
            try
            {
                var email = Email.Of(identifier);
                user = await _userRepository.GetByEmailAsync(email, cancellationToken);
            }
            catch
            {
                // Invalid email format, will try username next
            }
        }
        
        // If not found by email, try username
        if (user is null)
        {
            // This runs for identifiers without '@' and for '@' identifiers that no e-mail lookup
            // matched. If Username.Of rejects the text, user stays null.
            try
            {
                var username = Username.Of(identifier);
                user = await _userRepository.GetByUsernameAsync(username, cancellationToken);
            }
            catch
            {
                // Invalid username format, user will be null
            }
        }

        // Same error for wrong email/username and wrong password (security best practice)
        if (user is null)
        {
            // An unknown identifier returns the same INVALID_CREDENTIALS code as a wrong password,
            // so the code does not reveal which accounts exist.
            return new LoginResult
            {
                Success = false,
                ErrorCode = "INVALID_CREDENTIALS",
                Error = "Invalid username/email or password"
            };
        }

        // 2. Check if user is active
        if (!user.IsActive)
        {
            // Inactive is checked before lockout, so an account that is both inactive and locked
            // out gets USER_INACTIVE.
            return new LoginResult
            {
                Success = false,
                ErrorCode = "USER_INACTIVE",
                Error = "User account is deactivated"
            };
        }

        // 3. Check if user is locked out
        if (user.IsLockedOut())
        {
            return new LoginResult
            {
                Success = false,
                ErrorCode = "USER_LOCKED_OUT",
                Error = "User account is locked out"
            };
        }

        // 4. Verify password
        if (!user.Password.Verify(request.Password, _passwordHasher))
        {
            // Record failed login attempt
            user.RecordFailedLogin(5, TimeSpan.FromMinutes(15));
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // The failed attempt has already been recorded on the user, with a limit of 5 and a
            // 15-minute span. The Error text and ErrorCode here match the unknown-user result.
            return new LoginResult
            {
                Success = false,
                ErrorCode = "INVALID_CREDENTIALS",
                Error = "Invalid username/email or password"
            };
        }

        // 5. Record successful login
        user.RecordSuccessfulLogin();
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // 6. Fetch full role names from repository
        var roleNames = new System.Collections.Generic.List<string>();
        // Each role ID costs one awaited repository call. Exceptions, missing roles and blank
        // names are skipped, so the token may carry fewer role names than the user has role IDs.
        foreach (var roleId in user.RoleIds)
        {
            try
            {
                var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);
                if (role is not null)
                {
                    var name = role.Name?.Value;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        roleNames.Add(name!);
                    }
                }
            }
            catch
            {
                // ignore failures fetching role names
            }
        }

        // 7. Generate tokens
        var accessToken = _tokenGenerator.GenerateAccessToken(
            user.Id.Value,
            roleNames,
            user.Claims.Select(c => c.ClaimValue));

        // A new refresh token is issued on every successful login. The ExpiresIn below is a fixed
        // value, not one taken from the generator.
        var refreshToken = _tokenGenerator.GenerateRefreshToken();

        return new LoginResult
        {
            Success = true,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresIn = 3600 // 1 hour
        };
    }
}

/// <summary>
/// Validator for <see cref="LoginCommand"/>
/// </summary>
public class LoginCommandValidator : AbstractValidator<LoginCommand>
{
    /// <summary>
    /// The rules check the raw command before any trimming. FluentValidation's NotEmpty also fails
    /// on whitespace-only strings, so an identifier of only spaces is refused here.
    /// </summary>
    public LoginCommandValidator()
    {
        // The 256-character limit applies to the untrimmed identifier, so leading and trailing
        // spaces count toward it.
        RuleFor(x => x.Identifier)
            .NotEmpty().WithMessage("Username or email is required")
            .MaximumLength(256).WithMessage("Identifier is too long");

        // Only presence is required. Length and content are not checked here and are left to the
        // hash comparison.
        RuleFor(x => x.Password)
            .NotEmpty().WithMessage("Password is required");
    }
}
