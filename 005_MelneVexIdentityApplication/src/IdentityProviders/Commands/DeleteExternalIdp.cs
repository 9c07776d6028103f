/*
 * Deletes one external sign-in provider by id. The handler wraps the Guid as an ExternalIdpId and
 * loads the provider through the repository. If none matches, it throws NotFoundException;
 * otherwise it passes the provider to the repository's Delete and commits with the unit of work.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.IdentityProviders;
using MediatR;

namespace MelneVex.Identity.Application.IdentityProviders.Commands;

public sealed record DeleteExternalIdpCommand(Guid Id) : IRequest<Unit>;

public class DeleteExternalIdpCommandHandler : IRequestHandler<DeleteExternalIdpCommand, Unit>
{
    private readonly IExternalIdpRepository _idpRepository;
    private readonly IUnitOfWork _unitOfWork;

    public DeleteExternalIdpCommandHandler(
        IExternalIdpRepository idpRepository,
        IUnitOfWork unitOfWork)
    {
        _idpRepository = idpRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(DeleteExternalIdpCommand request, CancellationToken cancellationToken)
    {
        var idp = await _idpRepository.GetByIdAsync(ExternalIdpId.From(request.Id), cancellationToken);
        
        // A missing id stops here, so Delete and SaveChangesAsync are never reached for it.
        if (idp == null)
        {
            throw new NotFoundException(nameof(ExternalIdp), request.Id);
        }

        _idpRepository.Delete(idp);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
