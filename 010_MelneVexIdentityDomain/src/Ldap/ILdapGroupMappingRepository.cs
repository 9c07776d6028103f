/*
 * Storage contract for LDAP group mappings; GetByLdapGroupAsync returns a list, so one directory
 * group can have several mappings. Adding is asynchronous, updating and deleting are not.
 */
namespace MelneVex.Identity.Domain.Ldap;

public interface ILdapGroupMappingRepository
{
    Task<IReadOnlyList<LdapGroupMapping>> GetAllAsync(CancellationToken ct = default);
    Task<LdapGroupMapping?> GetByIdAsync(LdapGroupMappingId id, CancellationToken ct = default);
    Task<IReadOnlyList<LdapGroupMapping>> GetByLdapGroupAsync(string ldapGroup, CancellationToken ct = default);
    Task AddAsync(LdapGroupMapping mapping, CancellationToken ct = default);
    void Update(LdapGroupMapping mapping);
    void Delete(LdapGroupMapping mapping);
}
