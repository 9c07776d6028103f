/*
 * Tenant aggregate holding a validated code, an optional name and description, and an active flag.
 * Create is the entry point: it assigns a new TenantId, starts the tenant active and raises
 * TenantCreatedDomainEvent, and the later mutators set UpdatedAt on each real change.
 */
using System;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Tenants;

public class Tenant : AggregateRoot<TenantId>
{
    public TenantCode Code { get; private set; } = null!;
    public string? Name { get; private set; }
    public string? Description { get; private set; }
    public bool IsActive { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }

    private Tenant() { }

    private Tenant(
        TenantId id,
        TenantCode code,
        string? name,
        string? description = null) : base(id)
    {
        Code = code;
        Name = name;
        Description = description;
        IsActive = true;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public static Tenant Create(
        TenantCode code,
        string? name,
        string? description = null)
    {
        var tenant = new Tenant(
            TenantId.New(),
            code,
            name,
            description);

        tenant.RaiseDomainEvent(new TenantCreatedDomainEvent(tenant.Id, code));

        return tenant;
    }

    /// <summary>
    /// Both fields are overwritten, so Update("Acme") with no description clears any description
    /// already set.
    /// </summary>
    public void Update(string? name, string? description = null)
    {
        Name = name;
        Description = description;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void Activate()
    {
        // Calling Activate on an active tenant returns early and leaves UpdatedAt untouched;
        // Deactivate works the same way.
        if (IsActive)
            return;

        IsActive = true;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void Deactivate()
    {
        if (!IsActive)
            return;

        IsActive = false;
        UpdatedAt = DateTimeOffset.UtcNow;
    }
}
