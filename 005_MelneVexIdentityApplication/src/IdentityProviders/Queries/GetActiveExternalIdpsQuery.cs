/*
 * Lists only the providers that the repository's GetActiveAsync returns, using the same
 * field-by-field mapping as the list-all query.
 */
using MediatR;
using MelneVex.Identity.Application.IdentityProviders.DTOs;
using MelneVex.Identity.Domain.IdentityProviders;

namespace MelneVex.Identity.Application.IdentityProviders.Queries;

public sealed record GetActiveExternalIdpsQuery : IRequest<List<ExternalIdpDto>>;

public class GetActiveExternalIdpsQueryHandler : IRequestHandler<GetActiveExternalIdpsQuery, List<ExternalIdpDto>>
{
    private readonly IExternalIdpRepository _idpRepository;

    public GetActiveExternalIdpsQueryHandler(IExternalIdpRepository idpRepository)
    {
        _idpRepository = idpRepository;
    }

    public async Task<List<ExternalIdpDto>> Handle(GetActiveExternalIdpsQuery request, CancellationToken cancellationToken)
    {
        // Calling GetActiveAsync instead of GetAllAsync is the only difference from
        // GetExternalIdpsQueryHandler. Any change to the DTO mapping must be repeated in all three
        // query handlers to keep their output alike.
        var idps = await _idpRepository.GetActiveAsync(cancellationToken);

        // Each DTO still carries its IsActive flag, even though only GetActiveAsync's results
        // reach this point.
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
