/*
 * Defines three mutually exclusive filter modes that the inbox message list can be switched
 * between.
 */
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Pages.Portal;

/// <summary>
/// The filter modes for the inbox message list.
/// </summary>
public enum InboxMessageFilter
{
    All,
    Unread,
    Archived,
}
