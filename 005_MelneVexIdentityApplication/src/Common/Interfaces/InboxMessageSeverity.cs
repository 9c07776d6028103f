/*
 * Holds inbox message severities. FYI is the first member, so an unset value is FYI.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public enum InboxMessageSeverity { FYI, Actionable, Urgent }
