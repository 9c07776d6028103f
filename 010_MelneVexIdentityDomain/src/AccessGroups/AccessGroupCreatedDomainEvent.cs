/*
 * Event raised when an access group is created, with its id and name.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.AccessGroups;

public sealed record AccessGroupCreatedDomainEvent(
    AccessGroupId AccessGroupId,
    string Name) : DomainEvent;
