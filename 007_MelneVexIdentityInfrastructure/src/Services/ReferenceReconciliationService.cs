/*
 * Sweeps access groups and roles for client identifiers that no longer match any live OpenIddict
 * client, and removes them. It first fetches the live set, then strips stale entries from each
 * group's allowed clients and deletes non-system roles bound to stale clients. Both changes are
 * committed in one save, and only after that is a deleted-role event published for each removed
 * role. Every stale id found in either pass is gathered into one list for the returned result and
 * the closing log line.
 */
using MelneVex.Identity.Application.AccessGroups;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Roles;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>
/// Reconciles dangling references in MelneVex's domain state.
///
/// What it does. Compares the coordinated identifier space
/// (<see cref="Domain.AccessGroups.AccessGroup.AllowedClients"/>,
/// <see cref="Domain.Roles.Role.ClientId"/>) against live OpenIddict
/// data and removes the entries whose referent no longer exists.
/// </summary>
public class ReferenceReconciliationService : IReferenceReconciliationService
{
    private readonly IOpenIddictClientManagementService _clientManagement;
    private readonly IAccessGroupRepository _accessGroupRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly ILogger<ReferenceReconciliationService> _logger;

    public ReferenceReconciliationService(
        IOpenIddictClientManagementService clientManagement,
        IAccessGroupRepository accessGroupRepository,
        IRoleRepository roleRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher,
        ILogger<ReferenceReconciliationService> logger)
    {
        _clientManagement = clientManagement;
        _accessGroupRepository = accessGroupRepository;
        _roleRepository = roleRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    public async Task<ReconciliationResult> ReconcileAsync(
        CancellationToken cancellationToken = default)
    {
        var liveClientIds = await _clientManagement.ListAllClientIdsAsync(cancellationToken);

        _logger.LogInformation(
            "[Reconciliation] Starting sweep. Live OIDC clients: {Count}",
            liveClientIds.Count);

        // This set ignores case like the live set, so an id found both in a group and on a role is
        // reported once.
        var orphanedClientIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1) Clean up AccessGroup.AllowedClients.
        var groups = await _accessGroupRepository.ListAsync(cancellationToken);
        var groupsAffected = 0;
        var entriesRemoved = 0;

        foreach (var group in groups)
        {
            // The list is built before DisallowClient runs, so the group's collection is not
            // changed while it is being enumerated. Contains uses the live set's ignore-case
            // comparer, so "Web" in a group matches a live "web".
            var toRemove = group.AllowedClients.Where(c => !liveClientIds.Contains(c)).ToList();
            if (toRemove.Count == 0)
                continue;

            foreach (var clientId in toRemove)
            {
                group.DisallowClient(clientId);
                orphanedClientIds.Add(clientId);
                entriesRemoved++;
            }

            // Groups with nothing to remove were skipped above, so groupsAffected counts only
            // groups that lost at least one entry.
            await _accessGroupRepository.UpdateAsync(group, cancellationToken);
            groupsAffected++;
        }

        // 2) Clean up Role.ClientId: skip system roles, delete the rest.
        var allRoles = await _roleRepository.ListAsync(cancellationToken);
        // Roles without a ClientId are not bound to a client, and system roles are always kept
        // even when their client is gone. For example, if a system role and a custom role both
        // point to a deleted client, only the custom role is deleted.
        var rolesToDelete = allRoles
            .Where(r => !string.IsNullOrEmpty(r.ClientId))
            .Where(r => !r.IsSystem)
            .Where(r => !liveClientIds.Contains(r.ClientId))
            .ToList();

        foreach (var role in rolesToDelete)
        {
            _roleRepository.Delete(role);
            orphanedClientIds.Add(role.ClientId);
        }

        // 3) One save, both aggregates.
        if (entriesRemoved > 0 || rolesToDelete.Count > 0)
        {
            // No save is requested when neither pass found anything to remove.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        // 4) Publish ROLES.deleted for each cleaned role so NATS
        //    subscribers can clean up their local projections.
        foreach (var role in rolesToDelete)
        {
            // Events are sent only after the save, so subscribers never hear of a deletion that
            // was not committed. A failed publish is logged and the loop goes on, so the sweep
            // still returns normally and the role stays deleted without its event.
            var publishResult = await _eventPublisher.PublishAsync(
                "ROLES.deleted",
                Application.Common.Events.SsoEventDtoFactory.ToSsoDeletedDto(role));

            if (!publishResult.Success)
            {
                _logger.LogWarning(
                    "[Reconciliation] Failed to publish ROLES.deleted for role {RoleId}: {Error}",
                    role.Id.Value, publishResult.ErrorMessage);
            }
        }

        var result = new ReconciliationResult
        {
            AccessGroupEntriesRemoved = entriesRemoved,
            AccessGroupsAffected = groupsAffected,
            RolesDeleted = rolesToDelete.Count,
            OrphanedClientIds = orphanedClientIds.OrderBy(x => x).ToList()
        };

        _logger.LogInformation(
            "[Reconciliation] Complete. Removed {AccessGroupEntries} orphaned entries from " +
            "{AccessGroups} access group(s), deleted {Roles} orphaned role(s). " +
            "Orphaned ClientIds: {ClientIds}",
            result.AccessGroupEntriesRemoved,
            result.AccessGroupsAffected,
            result.RolesDeleted,
            string.Join(", ", result.OrphanedClientIds));

        return result;
    }
}
