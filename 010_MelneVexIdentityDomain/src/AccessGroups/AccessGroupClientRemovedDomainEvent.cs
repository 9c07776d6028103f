/*
 * Event raised when a client ID, stored lower-cased, leaves an access group's allowed list.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.AccessGroups;

public sealed record AccessGroupClientRemovedDomainEvent(
    AccessGroupId AccessGroupId,
    string ClientId) : DomainEvent;
