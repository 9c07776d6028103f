/*
 * Event raised when a client ID, stored lower-cased, joins an access group's allowed list.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.AccessGroups;

public sealed record AccessGroupClientAddedDomainEvent(
    AccessGroupId AccessGroupId,
    string ClientId) : DomainEvent;
