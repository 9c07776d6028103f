using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Events;

/// <summary>
/// Domain event raised when an OpenIddict client is deleted.
/// </summary>
public sealed record OpenIddictClientDeletedDomainEvent(string ClientId) : DomainEvent;
