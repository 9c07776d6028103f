/*
 * The read state of one inbox row; stored by name.
 */
namespace BradeTro.Web.Services.Inbox;

public enum InboxMessageStatus
{
    New,
    Read,
    Archived,
}
