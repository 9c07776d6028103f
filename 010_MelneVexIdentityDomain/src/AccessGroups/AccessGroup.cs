/*
 * Aggregate recording which client applications an access group may use, with client IDs stored
 * lower-cased so adding, removing and checking ignore case. Create assigns a fresh ID and raises a
 * creation event; each real change to the client list stamps UpdatedAt and raises an added or
 * removed event.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.AccessGroups;

/// <summary>
/// Access Group para gestión de permisos de acceso a aplicaciones cliente.
/// </summary>
public class AccessGroup : AggregateRoot<AccessGroupId>
{
    public AccessGroupName Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }

    /// <summary>
    /// IDs de aplicaciones cliente con acceso.
    /// </summary>
    private readonly List<string> _allowedClients = [];
    public IReadOnlyList<string> AllowedClients => _allowedClients.AsReadOnly();

    private AccessGroup() { }

    /// <summary>
    /// Raises no event, unlike Create, and leaves UpdatedAt null until the first change.
    /// </summary>
    internal AccessGroup(AccessGroupId id, AccessGroupName name, string? description = null)
        : base(id)
    {
        Name = name;
        Description = description;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public static AccessGroup Create(AccessGroupName name, string? description = null)
    {
        var group = new AccessGroup(AccessGroupId.New(), name, description);
        group.RaiseDomainEvent(new AccessGroupCreatedDomainEvent(group.Id, name.Value));
        return group;
    }

    public void UpdateDescription(string? description)
    {
        Description = description;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void UpdateName(AccessGroupName name)
    {
        Name = name;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void AllowClient(string clientId)
    {
        // Null, empty or blank IDs are ignored silently rather than rejected.
        if (string.IsNullOrWhiteSpace(clientId)) return;
        var normalized = clientId.ToLowerInvariant();

        // The duplicate check uses the lowered form, so adding "Portal" after "portal" changes
        // nothing and raises no event.
        if (!_allowedClients.Contains(normalized))
        {
            _allowedClients.Add(normalized);
            UpdatedAt = DateTimeOffset.UtcNow;
            RaiseDomainEvent(new AccessGroupClientAddedDomainEvent(Id, normalized));
        }
    }

    public void DisallowClient(string clientId)
    {
        var normalized = clientId.ToLowerInvariant();
        // Removing an ID that is not in the list returns false and leaves UpdatedAt and events
        // untouched; unlike AllowClient there is no blank check.
        if (_allowedClients.Remove(normalized))
        {
            UpdatedAt = DateTimeOffset.UtcNow;
            RaiseDomainEvent(new AccessGroupClientRemovedDomainEvent(Id, normalized));
        }
    }

    /// <summary>
    /// Lowers the query as well, so any casing of an allowed ID matches.
    /// </summary>
    public bool HasAccessToClient(string clientId)
        => _allowedClients.Contains(clientId.ToLowerInvariant());
}
