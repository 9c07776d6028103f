/*
 * Switches an external provider on or off. The handler loads it by id and throws NotFoundException
 * if it is missing. It calls Activate when IsActive is true and Deactivate otherwise, then updates
 * it in the repository and commits through the unit of work.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.IdentityProviders;
using MediatR;

namespace MelneVex.Identity.Application.IdentityProviders.Commands;

public sealed record ToggleExternalIdpCommand(Guid Id, bool IsActive) : IRequest<Unit>;

public class ToggleExternalIdpCommandHandler : IRequestHandler<ToggleExternalIdpCommand, Unit>
{
    private readonly IExternalIdpRepository _idpRepository;
    private readonly IUnitOfWork _unitOfWork;

    public ToggleExternalIdpCommandHandler(
        IExternalIdpRepository idpRepository,
        IUnitOfWork unitOfWork)
    {
        _idpRepository = idpRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(ToggleExternalIdpCommand request, CancellationToken cancellationToken)
    {
        var idp = await _idpRepository.GetByIdAsync(ExternalIdpId.From(request.Id), cancellationToken);
        
        if (idp == null)
        {
            throw new NotFoundException(nameof(ExternalIdp), request.Id);
        }

        // IsActive names the target state rather than asking for a flip, so sending true for an
        // already active provider still calls Activate.
        if (request.IsActive)
        {
            idp.Activate();
        }
        else
        {
            idp.Deactivate();
        }

        _idpRepository.Update(idp);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
