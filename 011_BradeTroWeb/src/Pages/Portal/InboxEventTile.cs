using MelneVex.Identity.Application.Common.Interfaces;

namespace BradeTro.Web.Pages.Portal;

/// <summary>One message on a card's event strip.</summary>
public sealed record InboxEventTile(Guid MessageId, string Title, InboxMessageSeverity Severity, DateTime OccurredAt, string? Url);
