/*
 * Reacts to a deleted login client by removing its id from every access group that still allows
 * it. Groups are loaded and filtered with HasAccessToClient, each is changed with DisallowClient
 * and passed to UpdateAsync, and one SaveChangesAsync commits them all. Any exception is logged
 * and swallowed, so the event publisher never sees a failure from this handler.
 */
using MelneVex.Identity.Application.Common.DomainEvents;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Events;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.AccessGroups.EventHandlers;

/// <summary>
/// Cascades OpenIddict client deletion into <see cref="Domain.AccessGroups.AccessGroup"/>
/// aggregates so they don't retain stale <c>ClientId</c> references.
/// </summary>
public class OpenIddictClientDeletedCleanupHandler : INotificationHandler<DomainEventNotification<OpenIddictClientDeletedDomainEvent>>
{
    private readonly IAccessGroupRepository _accessGroupRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<OpenIddictClientDeletedCleanupHandler> _logger;

    public OpenIddictClientDeletedCleanupHandler(
        IAccessGroupRepository accessGroupRepository,
        IUnitOfWork unitOfWork,
        ILogger<OpenIddictClientDeletedCleanupHandler> logger)
    {
        _accessGroupRepository = accessGroupRepository;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public async Task Handle(DomainEventNotification<OpenIddictClientDeletedDomainEvent> notification, CancellationToken cancellationToken)
    {
        var clientId = notification.DomainEvent.ClientId;

        try
        {
            var allGroups = await _accessGroupRepository.ListAsync(cancellationToken);
            // Example: if groups A and B allow client X and group C does not, affectedGroups holds
            // A and B, and the final log reports a count of 2.
            var affectedGroups = allGroups
                .Where(g => g.HasAccessToClient(clientId))
                .ToList();

            // With no matching group the method returns before saving, so no empty commit is made.
            if (affectedGroups.Count == 0)
            {
                _logger.LogDebug(
                    "[OpenIddictClientDeletedCleanup] Client {ClientId} was not referenced by any access group — nothing to prune",
                    clientId);
                return;
            }

            foreach (var group in affectedGroups)
            {
                // DisallowClient runs before UpdateAsync, so the repository receives the group
                // after its client has been removed.
                group.DisallowClient(clientId);
                await _accessGroupRepository.UpdateAsync(group, cancellationToken);
            }

            // Saving once after the loop means a failure here reaches the catch after every group
            // was changed in memory but before the success message is logged.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "[OpenIddictClientDeletedCleanup] Pruned deleted client {ClientId} from {Count} access group(s)",
                clientId,
                affectedGroups.Count);
        }
        catch (Exception ex)
        {
            // Failure here is logged and not rethrown.
            _logger.LogError(
                ex,
                "[OpenIddictClientDeletedCleanup] Failed to prune deleted client {ClientId} from access groups. " +
                "Some groups may still reference this client — check /admin/access-groups for stale entries.",
                clientId);
        }
    }
}
