/*
 * Lists, finds and stages changes to rules that map directory groups to roles, through the
 * primary-constructor IdentityDbContext. Reads return tracked entities, and Add, Update and Delete
 * are written only on the context's next SaveChanges.
 */
using MelneVex.Identity.Domain.Ldap;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

/// <summary>
/// EF Core implementation of <see cref="ILdapGroupMappingRepository"/>.
/// </summary>
public class LdapGroupMappingRepository(IdentityDbContext context) : ILdapGroupMappingRepository
{
    /// <summary>
    /// Sorted by group name, so the order follows the database collation.
    /// </summary>
    public async Task<IReadOnlyList<LdapGroupMapping>> GetAllAsync(CancellationToken ct = default)
        => await context.Set<LdapGroupMapping>()
            .OrderBy(m => m.LdapGroup)
            .ToListAsync(ct);

    public async Task<LdapGroupMapping?> GetByIdAsync(LdapGroupMappingId id, CancellationToken ct = default)
        => await context.Set<LdapGroupMapping>()
            .FirstOrDefaultAsync(m => m.Id == id, ct);

    /// <summary>
    /// A group can match several rules, so this returns a list, empty when none match, in no set
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<LdapGroupMapping>> GetByLdapGroupAsync(string ldapGroup, CancellationToken ct = default)
        => await context.Set<LdapGroupMapping>()
            .Where(m => m.LdapGroup == ldapGroup)
            .ToListAsync(ct);

    /// <summary>
    /// AddAsync only begins tracking; the row is inserted on save.
    /// </summary>
    public async Task AddAsync(LdapGroupMapping mapping, CancellationToken ct = default)
        => await context.Set<LdapGroupMapping>().AddAsync(mapping, ct);

    public void Update(LdapGroupMapping mapping)
        => context.Set<LdapGroupMapping>().Update(mapping);

    public void Delete(LdapGroupMapping mapping)
        => context.Set<LdapGroupMapping>().Remove(mapping);
}
