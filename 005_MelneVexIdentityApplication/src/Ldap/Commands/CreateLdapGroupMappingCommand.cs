/*
 * Creates a mapping from a directory group to a role and returns the new mapping's id. The handler
 * first requires the role to exist. It then rejects a group and role pair that already exists.
 * Only after both checks does it add the mapping and save through the unit of work, so a failed
 * check leaves nothing pending.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Ldap;
using MelneVex.Identity.Domain.Roles;
using MediatR;

namespace MelneVex.Identity.Application.Ldap.Commands;

public sealed record CreateLdapGroupMappingCommand(string LdapGroup, Guid RoleId) : IRequest<Guid>;

public class CreateLdapGroupMappingCommandHandler : IRequestHandler<CreateLdapGroupMappingCommand, Guid>
{
    private readonly ILdapGroupMappingRepository _mappingRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;

    public CreateLdapGroupMappingCommandHandler(
        ILdapGroupMappingRepository mappingRepository, 
        IRoleRepository roleRepository,
        IUnitOfWork unitOfWork)
    {
        _mappingRepository = mappingRepository;
        _roleRepository = roleRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Guid> Handle(CreateLdapGroupMappingCommand request, CancellationToken cancellationToken)
    {
        var roleId = RoleId.From(request.RoleId);
        var role = await _roleRepository.GetByIdAsync(roleId, cancellationToken);
        if (role == null)
        {
            // Checking the role before anything else means a missing role fails the request before
            // any mapping lookup or write.
            throw new NotFoundException("Role", request.RoleId);
        }

        var existing = await _mappingRepository.GetByLdapGroupAsync(request.LdapGroup, cancellationToken);
        // A group may map to several roles, so only the same group paired with the same role is
        // refused. The repository decides which mappings match the group string.
        if (existing.Any(m => m.RoleId == roleId))
        {
            throw new InvalidOperationException($"A mapping for LDAP group '{request.LdapGroup}' to this role already exists.");
        }

        var mapping = LdapGroupMapping.Create(request.LdapGroup, roleId);
        await _mappingRepository.AddAsync(mapping, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return mapping.Id.Value;
    }
}
