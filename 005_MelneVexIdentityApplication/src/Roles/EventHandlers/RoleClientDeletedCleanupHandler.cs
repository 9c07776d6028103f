/*
 * Reacts to a client-deleted domain event by removing the roles bound to that client. Roles are
 * matched case-insensitively on ClientId. Matching non-system roles are deleted and saved in one
 * unit of work, and only after that save is a "ROLES.deleted" event published for each. System
 * roles are logged and kept. Any exception is logged and swallowed, so handling this notification
 * never throws back to its sender.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.DomainEvents;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Events;
using MelneVex.Identity.Domain.Roles;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Roles.EventHandlers;

/// <summary>
/// When an OpenIddict client is deleted, cascade-delete any AccessGroup (Role) whose
/// ClientId matches the deleted client.
/// </summary>
public class RoleClientDeletedCleanupHandler : INotificationHandler<DomainEventNotification<OpenIddictClientDeletedDomainEvent>>
{
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly ILogger<RoleClientDeletedCleanupHandler> _logger;

    public RoleClientDeletedCleanupHandler(
        IRoleRepository roleRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher,
        ILogger<RoleClientDeletedCleanupHandler> logger)
    {
        _roleRepository = roleRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    public async Task Handle(DomainEventNotification<OpenIddictClientDeletedDomainEvent> notification, CancellationToken cancellationToken)
    {
        var clientId = notification.DomainEvent.ClientId;

        try
        {
            // Find all scoped Roles bound to the deleted client.
            var allRoles = await _roleRepository.ListAsync(cancellationToken);
            // Because matching is OrdinalIgnoreCase, a role with ClientId "Portal" is removed when
            // client "portal" is deleted. Roles with a null or empty ClientId never match.
            var orphanedRoles = allRoles.Where(r =>
                !string.IsNullOrEmpty(r.ClientId) &&
                string.Equals(r.ClientId, clientId, StringComparison.OrdinalIgnoreCase)).ToList();

            // Returning early skips SaveChangesAsync and all publishing when the client had no
            // roles.
            if (orphanedRoles.Count == 0)
            {
                _logger.LogDebug("[RoleClientDeletedCleanup] Client {ClientId} had no scoped roles — nothing to delete", clientId);
                return;
            }

            // Skip system Roles defensively.
            foreach (var orphan in orphanedRoles)
            {
                if (orphan.IsSystem)
                {
                    _logger.LogWarning(
                        "[RoleClientDeletedCleanup] Skipping system role {RoleId} scoped to deleted client {ClientId}",
                        orphan.Id.Value, clientId);
                    continue;
                }
                // Delete only stages the removal; nothing is persisted until SaveChangesAsync runs
                // below.
                _roleRepository.Delete(orphan);
            }

            // Saving before publishing means events announce only committed deletions. If the save
            // throws, the catch logs the error and no event is sent.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            foreach (var role in orphanedRoles)
            {
                // This repeats the delete loop's IsSystem filter, so events are published only for
                // roles that were actually removed.
                if (role.IsSystem) continue;
                var result = await _eventPublisher.PublishAsync(
                    "ROLES.deleted",
                    SsoEventDtoFactory.ToSsoDeletedDto(role));
                // A failed publish is only logged; the loop moves on to the next role and the
                // committed deletions stay in place.
                if (!result.Success)
                {
                    _logger.LogWarning(
                        "[RoleClientDeletedCleanup] Failed to publish ROLES.deleted for role {RoleId}: {Error}",
                        role.Id.Value, result.ErrorMessage);
                }
            }

            // The count excludes system roles; for example, three matches that include one system
            // role log 2.
            _logger.LogInformation(
                "[RoleClientDeletedCleanup] Deleted {Count} role(s) scoped to deleted client {ClientId}",
                orphanedRoles.Count(r => !r.IsSystem),
                clientId);
        }
        catch (Exception ex)
        {
            // Best-effort: log the error and leave Roles referencing the deleted client.
            _logger.LogError(ex,
                "[RoleClientDeletedCleanup] Failed to delete roles scoped to deleted client {ClientId}. " +
                "Some roles may still reference this client — run reconciliation on /admin/access-groups.",
                clientId);
        }
    }
}
