/*
 * Defines the request for a single role's details by its Guid, answered with RoleDetailsDto.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Domain.Roles;
using MediatR;

namespace MelneVex.Identity.Application.Roles.Queries.GetRoleById;

public sealed record GetRoleByIdQuery(Guid RoleId) : IRequest<RoleDetailsDto>;
