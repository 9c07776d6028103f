/*
 * Registers a new external sign-in provider and returns its Guid. The handler first rejects a name
 * already in use with a ConflictException. It then resolves the protocol, fills in a callback path
 * when none is given, builds the entity through ExternalIdp.Create, adds it to the repository and
 * commits through the unit of work.
 */
using MediatR;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.IdentityProviders;

namespace MelneVex.Identity.Application.IdentityProviders.Commands;

public sealed partial record CreateExternalIdpCommand;

public class CreateExternalIdpCommandHandler : IRequestHandler<CreateExternalIdpCommand, Guid>
{
    private readonly IExternalIdpRepository _idpRepository;
    private readonly IUnitOfWork _unitOfWork;

    public CreateExternalIdpCommandHandler(IExternalIdpRepository idpRepository, IUnitOfWork unitOfWork)
    {
        _idpRepository = idpRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Guid> Handle(CreateExternalIdpCommand request, CancellationToken cancellationToken)
    {
        var exists = await _idpRepository.ExistsByNameAsync(request.Name, cancellationToken);
        if (exists)
            throw new ConflictException("IDP_NAME_EXISTS", $"An identity provider with name '{request.Name}' already exists.");

        var protocol = IdpProtocol.Of(request.Protocol);
        // A null, empty or whitespace-only CallbackPath is replaced by a default built from the
        // lowercased name: Name "MyIdp" gives "/signin-oidc-myidp". Any other value is kept
        // exactly as sent.
        var callbackPath = string.IsNullOrWhiteSpace(request.CallbackPath)
            ? $"/signin-oidc-{request.Name.ToLowerInvariant()}"
            : request.CallbackPath;

        var idp = ExternalIdp.Create(
            request.Name,
            request.DisplayName,
            protocol,
            request.Authority,
            request.ClientId,
            request.ClientSecret,
            callbackPath,
            request.Scopes,
            request.AutoProvisionUsers,
            request.AllowedDomains);

        _idpRepository.Add(idp);
        // The provider is committed through the unit of work after Add, and the Guid is returned
        // only once that save completes.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return idp.Id.Value;
    }
}
