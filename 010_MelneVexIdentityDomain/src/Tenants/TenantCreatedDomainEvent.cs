using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Tenants;

/// <summary>
/// Domain event raised when a tenant is created
/// </summary>
public sealed record TenantCreatedDomainEvent(TenantId TenantId, TenantCode Code) : DomainEvent;
