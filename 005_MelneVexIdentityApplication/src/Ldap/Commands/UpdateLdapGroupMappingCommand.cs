/*
 * Changes the group and role of an existing mapping and returns true on success. The handler loads
 * the mapping and then the target role, and throws NotFoundException if either one is missing. It
 * then applies the change to the entity, marks the entity as updated and saves through the unit of
 * work.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Ldap;
using MelneVex.Identity.Domain.Roles;
using MediatR;

namespace MelneVex.Identity.Application.Ldap.Commands;

public sealed record UpdateLdapGroupMappingCommand(Guid Id, string LdapGroup, Guid RoleId) : IRequest<bool>;

public class UpdateLdapGroupMappingCommandHandler : IRequestHandler<UpdateLdapGroupMappingCommand, bool>
{
    private readonly ILdapGroupMappingRepository _mappingRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;

    public UpdateLdapGroupMappingCommandHandler(
        ILdapGroupMappingRepository mappingRepository, 
        IRoleRepository roleRepository,
        IUnitOfWork unitOfWork)
    {
        _mappingRepository = mappingRepository;
        _roleRepository = roleRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> Handle(UpdateLdapGroupMappingCommand request, CancellationToken cancellationToken)
    {
        var mappingId = LdapGroupMappingId.Of(request.Id);
        var mapping = await _mappingRepository.GetByIdAsync(mappingId, cancellationToken);
        if (mapping == null)
        {
            throw new NotFoundException("LdapGroupMapping", request.Id);
        }

        var roleId = RoleId.From(request.RoleId);
        var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);
        if (role == null)
        {
            throw new NotFoundException("Role", request.RoleId);
        }

        // The entity applies the new values itself. The role was checked above, so only an
        // existing role id reaches this call.
        mapping.Update(request.LdapGroup, roleId);
        
        _mappingRepository.Update(mapping);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Failures come out as exceptions, so a call that returns always returns true.
        return true;
    }
}
