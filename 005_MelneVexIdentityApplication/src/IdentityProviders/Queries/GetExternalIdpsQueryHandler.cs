/*
 * Lists every registered external sign-in provider as DTOs. The handler fetches all providers from
 * the repository and copies each one's fields into an ExternalIdpDto, unwrapping the id and
 * protocol to their raw values.
 */
using MediatR;
using MelneVex.Identity.Application.IdentityProviders.DTOs;
using MelneVex.Identity.Domain.IdentityProviders;

namespace MelneVex.Identity.Application.IdentityProviders.Queries;

public sealed partial record GetExternalIdpsQuery : IRequest<List<ExternalIdpDto>>;

public class GetExternalIdpsQueryHandler : IRequestHandler<GetExternalIdpsQuery, List<ExternalIdpDto>>
{
    private readonly IExternalIdpRepository _idpRepository;

    public GetExternalIdpsQueryHandler(IExternalIdpRepository idpRepository)
    {
        _idpRepository = idpRepository;
    }

    public async Task<List<ExternalIdpDto>> Handle(GetExternalIdpsQuery request, CancellationToken cancellationToken)
    {
        // Providers are not filtered on IsActive, so inactive ones are included. An empty
        // repository yields an empty list.
        var idps = await _idpRepository.GetAllAsync(cancellationToken);

        return idps.Select(idp => new ExternalIdpDto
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
        }).ToList();
    }
}
