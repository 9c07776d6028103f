using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.IdentityProviders;

/// <summary>
/// Domain event raised when an external identity provider is created.
/// </summary>
public sealed record ExternalIdpCreatedDomainEvent(
    ExternalIdpId IdpId,
    string Name) : DomainEvent;
