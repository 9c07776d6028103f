/*
 * Gives the single system settings row through the shared IdentityDbContext. While none is
 * stored, GetAsync returns null: the callers then fall back to the default password rules or
 * create and Add the row themselves.
 */
using MelneVex.Identity.Domain.Settings;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class SettingsRepository : ISettingsRepository
{
    private readonly IdentityDbContext _context;

    public SettingsRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<Settings> GetAsync(CancellationToken cancellationToken = default)
        => (await _context.Settings.FirstOrDefaultAsync(cancellationToken))!;

    public void Add(Settings settings) => _context.Settings.Add(settings);

    /// <summary>
    /// A row that the caller has just added stays added (the update command adds and then updates
    /// a first settings row); any other row is marked modified.
    /// </summary>
    public void Update(Settings settings)
    {
        if (_context.Entry(settings).State != EntityState.Added)
            _context.Settings.Update(settings);
    }
}
