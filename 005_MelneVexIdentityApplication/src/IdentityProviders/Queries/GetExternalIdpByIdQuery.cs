/*
 * Looks up a single external sign-in provider by its raw Guid and maps it to an ExternalIdpDto.
 * When no provider matches, the result is null rather than an exception.
 */
using MediatR;
using MelneVex.Identity.Application.IdentityProviders.DTOs;
using MelneVex.Identity.Domain.IdentityProviders;

namespace MelneVex.Identity.Application.IdentityProviders.Queries;

public sealed record GetExternalIdpByIdQuery(Guid Id) : IRequest<ExternalIdpDto?>;

public class GetExternalIdpByIdQueryHandler : IRequestHandler<GetExternalIdpByIdQuery, ExternalIdpDto?>
{
    private readonly IExternalIdpRepository _idpRepository;

    public GetExternalIdpByIdQueryHandler(IExternalIdpRepository idpRepository)
    {
        _idpRepository = idpRepository;
    }

    public async Task<ExternalIdpDto?> Handle(GetExternalIdpByIdQuery request, CancellationToken cancellationToken)
    {
        // The incoming Guid is wrapped with ExternalIdpId.From because the repository takes that
        // id type, not a plain Guid.
        var idp = await _idpRepository.GetByIdAsync(ExternalIdpId.From(request.Id), cancellationToken);
        // A missing provider ends here with a null result, and the caller decides how to report
        // it.
        if (idp is null)
            return null;

        return new ExternalIdpDto
        {
            Id = idp.Id.Value,
            Name = idp.Name,
            DisplayName = idp.DisplayName,
            Protocol = idp.Protocol.Value,
            Authority = idp.Authority,
            ClientId = idp.ClientId,
            CallbackPath = idp.CallbackPath,
            Scopes = idp.Scopes,
            AutoProvisionUsers = idp.AutoProvisionUsers,
            AllowedDomains = idp.AllowedDomains,
            IsActive = idp.IsActive,
            CreatedAt = idp.CreatedAt,
            UpdatedAt = idp.UpdatedAt,
        };
    }
}
