/*
 * Reads and stages changes to users through the shared IdentityDbContext. Lookups by e-mail and
 * username compare the stored (lower-cased) values; an external login is found inside the JSON
 * logins column by provider and key together. Listing pages newest first. Add, Update and Delete
 * only change the tracker, so nothing is written until SaveChanges runs on the same context.
 */
using MelneVex.Identity.Domain.Users;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class UserRepository : IUserRepository
{
    private readonly IdentityDbContext _context;

    public UserRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<User?> GetByIdAsync(UserId id, CancellationToken cancellationToken = default)
        => await _context.Users.FirstOrDefaultAsync(u => u.Id == id, cancellationToken);

    public async Task<User?> GetByEmailAsync(Email email, CancellationToken cancellationToken = default)
        => await _context.Users.FirstOrDefaultAsync(u => u.Email == email, cancellationToken);

    public async Task<User?> GetByUsernameAsync(Username username, CancellationToken cancellationToken = default)
        => await _context.Users.FirstOrDefaultAsync(u => u.Username == username, cancellationToken);

    public async Task<bool> ExistsByEmailAsync(Email email, CancellationToken cancellationToken = default)
        => await _context.Users.AnyAsync(u => u.Email == email, cancellationToken);

    public async Task<bool> ExistsByUsernameAsync(Username username, CancellationToken cancellationToken = default)
        => await _context.Users.AnyAsync(u => u.Username == username, cancellationToken);

    public async Task<User?> GetByExternalLoginAsync(string provider, string providerKey, CancellationToken cancellationToken = default)
        => await _context.Users.FirstOrDefaultAsync(
            u => EF.Property<List<UserLogin>>(u, "_logins").Any(l => l.Provider == provider && l.ProviderKey == providerKey),
            cancellationToken);

    /// <summary>
    /// Newest users first; callers that want every user pass take = int.MaxValue.
    /// </summary>
    public async Task<IReadOnlyList<User>> ListAsync(int skip, int take, CancellationToken cancellationToken = default)
        => await _context.Users
            .OrderByDescending(u => u.CreatedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<User>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _context.Users.ToListAsync(cancellationToken);

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
        => await _context.Users.CountAsync(cancellationToken);

    public void Add(User user) => _context.Users.Add(user);

    public void Update(User user) => _context.Users.Update(user);

    public void Delete(User user) => _context.Users.Remove(user);
}
