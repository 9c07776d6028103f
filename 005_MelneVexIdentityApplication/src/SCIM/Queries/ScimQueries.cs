/*
 * Queries for SCIM user provisioning. Fetching one user parses the string id into a UserId and
 * loads the user, raising NotFoundException when none exists. It then reuses the create-user
 * handler's mapper, so reads and creations produce the same SCIM shape.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.SCIM.Commands;
using MelneVex.Identity.Application.SCIM.DTOs;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.SCIM.Queries;

public sealed record ScimGetUserQuery(string UserId) : IRequest<ScimUser>;

public class ScimGetUserQueryHandler(IUserRepository userRepository)
    : IRequestHandler<ScimGetUserQuery, ScimUser>
{
    private readonly IUserRepository _userRepository = userRepository;

    public async Task<ScimUser> Handle(ScimGetUserQuery request, CancellationToken cancellationToken)
    {
        var userId = UserId.FromString(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);

        if (user is null)
            throw new NotFoundException(nameof(User), request.UserId);

        return ScimCreateUserCommandHandler.MapToScimUser(user);
    }
}

/// <summary>
/// Paging defaults follow SCIM's one-based start index, asking for the first 100 users with no
/// filter.
/// </summary>
public sealed record ScimListUsersQuery(
    int StartIndex = 1,
    int Count = 100,
    string? Filter = null
) : IRequest<ScimListResponse<ScimUser>>;
