/*
 * Deletes one mapping by id. It throws NotFoundException when no mapping has that id; otherwise it
 * removes the mapping and saves through the unit of work.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Ldap;
using MediatR;

namespace MelneVex.Identity.Application.Ldap.Commands;

public sealed record DeleteLdapGroupMappingCommand(Guid Id) : IRequest<bool>;

public class DeleteLdapGroupMappingCommandHandler : IRequestHandler<DeleteLdapGroupMappingCommand, bool>
{
    private readonly ILdapGroupMappingRepository _mappingRepository;
    private readonly IUnitOfWork _unitOfWork;

    public DeleteLdapGroupMappingCommandHandler(
        ILdapGroupMappingRepository mappingRepository, 
        IUnitOfWork unitOfWork)
    {
        _mappingRepository = mappingRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> Handle(DeleteLdapGroupMappingCommand request, CancellationToken cancellationToken)
    {
        var mappingId = LdapGroupMappingId.Of(request.Id);
        var mapping = await _mappingRepository.GetByIdAsync(mappingId, cancellationToken);
        if (mapping == null)
        {
            throw new NotFoundException("LdapGroupMapping", request.Id);
        }

        // The removal is committed by the SaveChangesAsync call that follows.
        _mappingRepository.Delete(mapping);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Every path that does not throw returns true, so a caller learns of a missing mapping
        // only from the exception.
        return true;
    }
}
