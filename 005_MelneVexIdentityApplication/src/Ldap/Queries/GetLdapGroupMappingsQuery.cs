/*
 * Lists every group-to-role mapping as DTOs and fills in each role's display name. The handler
 * loads all mappings and all roles, builds a lookup from role id to name, and then passes each
 * mapping through that lookup to build its DTO.
 */
using MelneVex.Identity.Domain.Ldap;
using MelneVex.Identity.Domain.Roles;
using MediatR;

namespace MelneVex.Identity.Application.Ldap.Queries;

public sealed record GetLdapGroupMappingsQuery : IRequest<IReadOnlyList<LdapGroupMappingDto>>;

public class GetLdapGroupMappingsQueryHandler : IRequestHandler<GetLdapGroupMappingsQuery, IReadOnlyList<LdapGroupMappingDto>>
{
    private readonly ILdapGroupMappingRepository _mappingRepository;
    private readonly IRoleRepository _roleRepository;

    public GetLdapGroupMappingsQueryHandler(
        ILdapGroupMappingRepository mappingRepository, 
        IRoleRepository roleRepository)
    {
        _mappingRepository = mappingRepository;
        _roleRepository = roleRepository;
    }

    public async Task<IReadOnlyList<LdapGroupMappingDto>> Handle(GetLdapGroupMappingsQuery request, CancellationToken cancellationToken)
    {
        var mappings = await _mappingRepository.GetAllAsync(cancellationToken);
        var roles = await _roleRepository.ListAsync(cancellationToken);
        // One lookup replaces a role query per mapping. ToDictionary throws if two roles share an
        // Id.
        var roleDict = roles.ToDictionary(r => r.Id, r => r.Name.Value);

        return mappings.Select(m => new LdapGroupMappingDto
        {
            Id = m.Id.Value,
            LdapGroup = m.LdapGroup,
            RoleId = m.RoleId.Value,
            RoleName = roleDict.TryGetValue(m.RoleId, out var name) ? name : string.Empty
        }).ToList();
    }
}
