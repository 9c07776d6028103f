using MediatR;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.Roles;

namespace MelneVex.Identity.Application.Users.Queries.GetUserById;

/// <summary>
/// Query to get a user by ID.
/// </summary>
public sealed record GetUserByIdQuery(Guid UserId) : IQuery<UserDto?>;
