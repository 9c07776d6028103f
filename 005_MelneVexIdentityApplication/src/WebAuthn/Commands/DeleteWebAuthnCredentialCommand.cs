/*
 * Deletes one WebAuthn credential by id. The handler loads the credential, removes it through the
 * repository and commits through the unit of work, and it returns whether anything was deleted.
 */
using MelneVex.Identity.Domain.WebAuthn;
using MelneVex.Identity.Application.Common.Interfaces;
using MediatR;

namespace MelneVex.Identity.Application.WebAuthn.Commands;

public sealed record DeleteWebAuthnCredentialCommand(Guid CredentialId) : IRequest<bool>;

public class DeleteWebAuthnCredentialCommandHandler : IRequestHandler<DeleteWebAuthnCredentialCommand, bool>
{
    private readonly IWebAuthnCredentialRepository _repository;
    private readonly IUnitOfWork _unitOfWork;

    public DeleteWebAuthnCredentialCommandHandler(
        IWebAuthnCredentialRepository repository,
        IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> Handle(DeleteWebAuthnCredentialCommand request, CancellationToken cancellationToken)
    {
        var credential = await _repository.GetByIdAsync(WebAuthnCredentialId.Of(request.CredentialId), cancellationToken);
        // An unknown id returns false and saves nothing, so a missing credential is not treated as
        // an error.
        if (credential == null)
        {
            return false;
        }

        _repository.Delete(credential);
        // The removal is committed through the unit of work before true is returned.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }
}
