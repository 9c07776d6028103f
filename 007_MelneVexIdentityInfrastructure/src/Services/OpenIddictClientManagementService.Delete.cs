/*
 * Deletes one OpenIddict client from the identity database by its client id (compared without
 * regard to case, as ListAllClientIdsAsync reports them). After the row is removed and saved, an
 * OpenIddictClientDeletedDomainEvent goes out through the domain event dispatcher, so that roles
 * and access groups drop their references to the client. A client that is not found gives false.
 */
using MelneVex.Identity.Domain.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OpenIddict.EntityFrameworkCore.Models;

namespace MelneVex.Identity.Infrastructure.Services;

public partial class OpenIddictClientManagementService
{
    public async Task<bool> DeleteClientAsync(string clientId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            return false;

        var normalized = clientId.ToLowerInvariant();
        var application = await _db.Set<OpenIddictEntityFrameworkCoreApplication>()
            .FirstOrDefaultAsync(a => a.ClientId != null && a.ClientId.ToLower() == normalized, cancellationToken);
        if (application is null)
            return false;

        _db.Set<OpenIddictEntityFrameworkCoreApplication>().Remove(application);
        await _db.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("[OpenIddict] Deleted client {ClientId}", application.ClientId);
        await _domainEventDispatcher.DispatchAsync(new OpenIddictClientDeletedDomainEvent(normalized), cancellationToken);
        return true;
    }
}
