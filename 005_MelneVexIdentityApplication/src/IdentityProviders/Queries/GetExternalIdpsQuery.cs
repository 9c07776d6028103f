/*
 * Declares a request with no parameters whose response is a list of ExternalIdpDto.
 */
using MelneVex.Identity.Application.IdentityProviders.DTOs;
using MediatR;

namespace MelneVex.Identity.Application.IdentityProviders.Queries;

public sealed partial record GetExternalIdpsQuery : IRequest<List<ExternalIdpDto>>;
