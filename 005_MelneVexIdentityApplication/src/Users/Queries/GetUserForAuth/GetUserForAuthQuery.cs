/*
 * Looks a user up by email for sign-in. The handler fetches the user through the repository and
 * flattens it into a UserAuthDto holding the stored password hash and salt, the active and
 * two-factor flags, names and role ids.
 */
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Queries.GetUserForAuth;

/// <summary>
/// Query to get basic user info (including password hash & salt) by email.
/// </summary>
public sealed record GetUserForAuthQuery(Email Email) : IRequest<UserAuthDto?>;

/// <summary>
/// Handler for GetUserForAuthQuery.
/// </summary>
public class GetUserForAuthQueryHandler : IRequestHandler<GetUserForAuthQuery, UserAuthDto?>
{
    private readonly IUserRepository _userRepository;

    public GetUserForAuthQueryHandler(IUserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    public async Task<UserAuthDto?> Handle(GetUserForAuthQuery request, CancellationToken cancellationToken)
    {
        var user = await _userRepository.GetByEmailAsync(request.Email, cancellationToken);
        // An unknown email yields null rather than an exception, so the caller decides how a
        // failed lookup is reported.
        if (user is null)
            return null;

        // Password is read null-conditionally, so a user with no stored password gets null hash
        // and salt. AuthenticationSource is sent as its ToString text.
        return new UserAuthDto
        {
            Id = user.Id.Value,
            Email = user.Email.Value,
            Username = user.Username.Value,
            PasswordHash = user.Password?.Hash,
            PasswordSalt = user.Password?.Salt,
            IsActive = user.IsActive,
            TwoFactorEnabled = user.TwoFactorEnabled,
            FirstName = user.FirstName,
            LastName = user.LastName,
            RoleIds = user.RoleIds.Select(r => r.Value).ToList(),
            AuthenticationSource = user.AuthenticationSource.ToString()
        };
    }
}
