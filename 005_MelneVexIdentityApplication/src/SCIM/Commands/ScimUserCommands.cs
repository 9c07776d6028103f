/*
 * Provisions a new user from a SCIM user payload and maps users back to SCIM form. Handle derives
 * the email and username, rejects duplicates, builds a random password checked against the stored
 * password options, creates the user, sets its active state, confirms its email, then adds and
 * commits it. The saved user is turned back into a ScimUser by MapToScimUser, which the update
 * handler also uses.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.SCIM.DTOs;
using MelneVex.Identity.Domain.Settings;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.SCIM.Commands;

// ── Create User ──

public sealed record ScimCreateUserCommand(ScimUser User) : IRequest<ScimUser>;

public class ScimCreateUserCommandHandler : IRequestHandler<ScimCreateUserCommand, ScimUser>
{
    private readonly IUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISettingsRepository _settingsRepository;

    public ScimCreateUserCommandHandler(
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

    public async Task<ScimUser> Handle(ScimCreateUserCommand request, CancellationToken cancellationToken)
    {
        var scimUser = request.User;
        // The email falls back to UserName when Emails is null or empty or its first entry has no
        // value.
        var email = Email.Of(scimUser.Emails?.FirstOrDefault()?.Value ?? scimUser.UserName);
        var username = Username.Of(scimUser.UserName);

        // Email is checked before username, so a payload clashing on both reports
        // EMAIL_ALREADY_EXISTS.
        if (await _userRepository.ExistsByEmailAsync(email, cancellationToken))
            throw new ConflictException("EMAIL_ALREADY_EXISTS", "A user with this email already exists.");

        if (await _userRepository.ExistsByUsernameAsync(username, cancellationToken))
            throw new ConflictException("USERNAME_ALREADY_EXISTS", "A user with this username already exists.");

        var settings = await _settingsRepository.GetAsync(cancellationToken);
        // PasswordOptions.Default applies when no settings are stored.
        var passwordOptions = settings?.GetPasswordOptions() ?? PasswordOptions.Default;

        // SCIM-provisioned users get a random password — real auth happens via SSO IdP
        var randomPassword = Guid.NewGuid().ToString("N") + "!Aa1";
        // The "N" format yields 32 lowercase hex characters, and the fixed suffix adds a symbol,
        // an uppercase letter, a lowercase letter and a digit, so the 36-character string carries
        // all four kinds before Password.Create checks it against passwordOptions.
        var password = Password.Create(randomPassword, _passwordHasher, passwordOptions);

        // The first name falls back to DisplayName when Name or GivenName is null, while the last
        // name stays null whenever Name is absent.
        var firstName = scimUser.Name?.GivenName ?? scimUser.DisplayName;
        var lastName = scimUser.Name?.FamilyName;

        var user = User.Create(email, username, password, null, firstName, lastName);

        // Users are always created first and then deactivated here when the payload has Active set
        // to false.
        if (!scimUser.Active)
            user.Deactivate();

        user.ConfirmEmail(); // SCIM users are pre-verified

        _userRepository.Add(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return MapToScimUser(user);
    }

    /// <summary>
    /// Formatted and DisplayName join the names with a space and trim the result, so a first name
    /// of "Ann" with a null last name gives "Ann", and two null names give an empty string. Only
    /// one email is emitted, marked work and primary, and LastModified falls back to CreatedAt when
    /// UpdatedAt is null.
    /// </summary>
    internal static ScimUser MapToScimUser(User user) => new()
    {
        Id = user.Id.Value.ToString(),
        UserName = user.Username.Value,
        Name = new ScimUserName
        {
            GivenName = user.FirstName,
            FamilyName = user.LastName,
            Formatted = $"{user.FirstName} {user.LastName}".Trim()
        },
        DisplayName = $"{user.FirstName} {user.LastName}".Trim(),
        Emails =
        [
            new ScimEmail { Value = user.Email.Value, Type = "work", Primary = true }
        ],
        Active = user.IsActive,
        Meta = new ScimMeta
        {
            ResourceType = "User",
            Created = user.CreatedAt,
            LastModified = user.UpdatedAt ?? user.CreatedAt
        }
    };
}
