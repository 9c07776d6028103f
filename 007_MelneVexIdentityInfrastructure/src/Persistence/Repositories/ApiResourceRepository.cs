/*
 * Reads and stages changes to API resources through the shared IdentityDbContext; resources are
 * listed by name. Names are stored lower-cased, so a name is looked up lower-cased. The async Add, Update and Delete only change the tracker, so nothing is written
 * until SaveChanges runs on the same context.
 */
using MelneVex.Identity.Application.ApiResources;
using MelneVex.Identity.Domain.ApiResources;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class ApiResourceRepository : IApiResourceRepository
{
    private readonly IdentityDbContext _context;

    public ApiResourceRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<ApiResource?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => await _context.ApiResources.FirstOrDefaultAsync(r => r.Id == id, cancellationToken);

    public async Task<ApiResource?> GetByNameAsync(string name, CancellationToken cancellationToken = default)
        => await _context.ApiResources.FirstOrDefaultAsync(r => r.Name == name.ToLowerInvariant(), cancellationToken);

    public async Task<bool> ExistsByNameAsync(string name, CancellationToken cancellationToken = default)
        => await _context.ApiResources.AnyAsync(r => r.Name == name.ToLowerInvariant(), cancellationToken);

    public async Task<IReadOnlyList<ApiResource>> ListAsync(CancellationToken cancellationToken = default)
        => await _context.ApiResources.OrderBy(r => r.Name).ToListAsync(cancellationToken);

    public async Task AddAsync(ApiResource resource, CancellationToken cancellationToken = default)
        => await _context.ApiResources.AddAsync(resource, cancellationToken);

    public Task UpdateAsync(ApiResource resource, CancellationToken cancellationToken = default)
    {
        _context.ApiResources.Update(resource);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(ApiResource resource, CancellationToken cancellationToken = default)
    {
        _context.ApiResources.Remove(resource);
        return Task.CompletedTask;
    }
}
