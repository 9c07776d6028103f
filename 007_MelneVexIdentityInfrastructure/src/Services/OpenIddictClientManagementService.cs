/*
 * Reads every OpenIddict application row from the identity database and turns the client
 * identifiers into a case-insensitive set of live clients. The reconciliation sweep uses this set
 * to find references to clients that were deleted.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OpenIddict.EntityFrameworkCore.Models;

namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>
/// Manages the OpenIddict client registrations stored in the identity database.
/// </summary>
public partial class OpenIddictClientManagementService : IOpenIddictClientManagementService
{
    private readonly IdentityDbContext _db;
    private readonly IDomainEventDispatcher _domainEventDispatcher;
    private readonly ILogger<OpenIddictClientManagementService> _logger;

    public OpenIddictClientManagementService(
        IdentityDbContext db,
        IDomainEventDispatcher domainEventDispatcher,
        ILogger<OpenIddictClientManagementService> logger)
    {
        _db = db;
        _domainEventDispatcher = domainEventDispatcher;
        _logger = logger;
    }

    public async Task<IReadOnlySet<string>> ListAllClientIdsAsync(
        CancellationToken cancellationToken = default)
    {
        // Only the ClientId column is selected, so the query returns one string per registered
        // application. Null or empty ids are dropped afterward in memory. Ids are lowercased and
        // the set ignores case, so "Web" and "web" become one entry and a lookup matches either
        // spelling.
        var clientIds = await _db.Set<OpenIddictEntityFrameworkCoreApplication>()
            .Select(a => a.ClientId)
            .ToListAsync(cancellationToken);

        return clientIds
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id!.ToLowerInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
