/*
 * Builds a user's profile view. It loads the user by id and returns null when none is found;
 * otherwise it resolves the user's role ids to names through the role list (an id with no role is
 * left out of Roles but kept in RoleIds) and copies the profile fields into a UserDto.
 */
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Domain.Roles;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Queries.GetUserById;

public class GetUserByIdQueryHandler : IRequestHandler<GetUserByIdQuery, UserDto?>
{
    private readonly IUserRepository _userRepository;
    private readonly IRoleRepository _roleRepository;

    public GetUserByIdQueryHandler(IUserRepository userRepository, IRoleRepository roleRepository)
    {
        _userRepository = userRepository;
        _roleRepository = roleRepository;
    }

    public async Task<UserDto?> Handle(GetUserByIdQuery request, CancellationToken cancellationToken)
    {
        var user = await _userRepository.GetByIdAsync(UserId.From(request.UserId), cancellationToken);
        if (user is null)
            return null;

        var roles = await _roleRepository.ListAsync(cancellationToken);
        var roleNames = roles.ToDictionary(r => r.Id.Value, r => r.Name.Value);

        return new UserDto
        {
            Id = user.Id.Value,
            Email = user.Email.Value,
            Username = user.Username.Value,
            FirstName = user.FirstName,
            LastName = user.LastName,
            PhoneNumber = user.PhoneNumber?.Value,
            AvatarUrl = user.AvatarUrl,
            IsActive = user.IsActive,
            EmailConfirmed = user.EmailConfirmed,
            TwoFactorEnabled = user.TwoFactorEnabled,
            AuthenticationSource = user.AuthenticationSource.ToString(),
            CreatedAt = user.CreatedAt,
            LastLoginAt = user.LastLoginAt,
            Roles = user.RoleIds
                .Where(r => roleNames.ContainsKey(r.Value))
                .Select(r => roleNames[r.Value])
                .ToList(),
            RoleIds = user.RoleIds.Select(r => r.Value).ToList(),
            Department = user.Department,
            Groups = user.Groups.ToList()
        };
    }
}
