/*
 * Builds the account sessions page as a hand-written render tree, driven by a few fields that the
 * event handlers change. On first load it checks the authentication state, reads the user id from
 * the "sub" claim and the current session id from the HTTP context, then asks MediatR for the
 * user's sessions. BuildRenderTree reads _loading, _sessions, _currentSessionId and the two
 * message fields on every render, so each handler only updates those fields and lets Blazor
 * redraw. Both revoke actions send a command and then reload the whole list through LoadSessions,
 * the single place where _sessions and load errors are set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Services.Services;
using MediatR;
using MelneVex.Identity.Application.Sessions.Commands;
using MelneVex.Identity.Application.Sessions.Queries;
using MudBlazor;
using System.Security.Claims;

namespace BradeTro.Web.Pages.Account;

/// <summary>
/// OnInitializedAsync also checks authentication itself and redirects to the login page when the
/// user is not signed in.
/// </summary>
[Authorize]
[Route("/account/sessions")]
public class Sessions : ComponentBase
{
    [Inject]
    private UserErrorHandler ErrorHandler { get; set; } = null!;

    [Inject]
    private ILogger<Sessions> Logger { get; set; } = null!;

    /// <summary>
    /// Used once, in OnInitializedAsync, to read the session id of the current HTTP request.
    /// </summary>
    [Inject]
    private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;

    /// <summary>
    /// Supplies all visible text except device names, which GetDeviceName returns as fixed English
    /// strings.
    /// </summary>
    [Inject]
    private ILocalizationService Loc { get; set; } = null!;

    [Inject] private ISender Sender { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, which Blazor performs before OnInitializedAsync finishes
    /// its awaits, shows a spinner rather than the empty-list panel.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set only by RevokeAllOtherSessions; while true the header button is disabled and shows a
    /// spinner in place of its icon.
    /// </summary>
    private bool _isRevoking;
    /// <summary>
    /// A non-null value in either message field shows a closable alert; setting it back to null
    /// hides the alert.
    /// </summary>
    private string? _errorMessage;
    private string? _successMessage;
    /// <summary>
    /// Replaced as a whole by LoadSessions; a failed load leaves the previous list in place.
    /// </summary>
    private List<UserSessionDto> _sessions = new();

    private Guid _currentUserId;
    /// <summary>
    /// Compared with each row's SessionId to choose the current-device label, the Current chip and
    /// whether a revoke button appears; also passed to RevokeAllUserSessionsCommand.
    /// </summary>
    private string? _currentSessionId;

    /// <summary>
    /// Each literal sequence number identifies its frame to Blazor's diff across renders, so new
    /// frames need new numbers rather than a renumbering of existing ones; gaps between numbers are
    /// harmless.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title to the localized heading followed by a fixed suffix.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["ActiveSessions"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "window-page");

        // Header row with the heading on the left and the revoke-all button on the right; it
        // renders even while sessions are loading.
        builder.OpenComponent<MudStack>(7);
        builder.AddComponentParameter(8, "Row", true);
        builder.AddComponentParameter(9, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(10, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(11, "Class", "mb-4");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(13);
            header.AddComponentParameter(14, "Typo", Typo.h4);
            header.AddAttribute(15, "ChildContent", (RenderFragment)(heading =>
            {
                heading.OpenComponent<MudIcon>(16);
                heading.AddComponentParameter(17, "Icon", """<g><rect fill="none" height="24" width="24" x="0"/></g><g><g><g><path d="M20,18c1.1,0,2-0.9,2-2V6c0-1.1-0.9-2-2-2H4C2.9,4,2,4.9,2,6v10c0,1.1,0.9,2,2,2H0v2h24v-2H20z M4,6h16v10H4V6z"/></g></g></g>""");
                heading.AddComponentParameter(18, "Class", "mr-2");
                heading.CloseComponent();
                heading.AddContent(20, Loc["ActiveSessions"]);
            }));
            header.CloseComponent();

            header.OpenComponent<MudButton>(22);
            header.AddComponentParameter(23, "Variant", Variant.Outlined);
            header.AddComponentParameter(24, "Color", Color.Error);
            header.AddComponentParameter(25, "Size", Size.Small);
            // Creating the callback with this component as receiver makes Blazor re-render the
            // page when the async handler yields at its first await and again when it completes.
            header.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAllOtherSessions));
            // Blocks a second click while a revoke-all call is still running.
            header.AddComponentParameter(27, "Disabled", _isRevoking);
            header.AddAttribute(28, "ChildContent", (RenderFragment)(buttonContent =>
            {
                if (_isRevoking)
                {
                    buttonContent.OpenComponent<MudProgressCircular>(29);
                    buttonContent.AddComponentParameter(30, "Size", Size.Small);
                    buttonContent.AddComponentParameter(31, "Indeterminate", true);
                    buttonContent.AddComponentParameter(32, "Class", "mr-1");
                    buttonContent.CloseComponent();
                }
                else
                {
                    buttonContent.OpenComponent<MudIcon>(33);
                    buttonContent.AddComponentParameter(34, "Icon", """<path d="M0 0h24v24H0z" fill="none"/><path d="M17 7l-1.41 1.41L18.17 11H8v2h10.17l-2.58 2.58L17 17l5-5zM4 5h8V3H4c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h8v-2H4V5z"/>""");
                    buttonContent.AddComponentParameter(35, "Class", "mr-1");
                    buttonContent.CloseComponent();
                }
                buttonContent.AddContent(36, Loc["RevokeAllOtherSessions"]);
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // While loading, only this spinner and the back link below are rendered; alerts and the
        // table wait until _loading is false.
        if (_loading)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "style", "display: flex; justify-content: center; padding: 40px;");
            builder.OpenComponent<MudProgressCircular>(39);
            builder.AddComponentParameter(40, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            if (_errorMessage != null)
            {
                builder.OpenComponent<MudAlert>(41);
                builder.AddComponentParameter(42, "Severity", Severity.Error);
                builder.AddComponentParameter(43, "Class", "mb-3");
                builder.AddComponentParameter(44, "ShowCloseIcon", true);
                // The close icon clears the field, and because the callback's receiver is this
                // component, the page re-renders without the alert.
                builder.AddComponentParameter(45, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => { _errorMessage = null; }));
                builder.AddAttribute(46, "ChildContent", (RenderFragment)(alert => alert.AddContent(47, _errorMessage)));
                builder.CloseComponent();
            }

            if (_successMessage != null)
            {
                builder.OpenComponent<MudAlert>(48);
                builder.AddComponentParameter(49, "Severity", Severity.Success);
                builder.AddComponentParameter(50, "Class", "mb-3");
                builder.AddComponentParameter(51, "ShowCloseIcon", true);
                builder.AddComponentParameter(52, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => { _successMessage = null; }));
                builder.AddAttribute(53, "ChildContent", (RenderFragment)(alert => alert.AddContent(54, _successMessage)));
                builder.CloseComponent();
            }

            // An empty list, including one left empty by a failed first load, shows a placeholder
            // panel in place of the table.
            if (_sessions.Count == 0)
            {
                builder.OpenComponent<MudPaper>(55);
                builder.AddComponentParameter(56, "Class", "pa-8");
                builder.AddComponentParameter(57, "Elevation", 2);
                builder.AddComponentParameter(58, "Style", "text-align: center;");
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudIcon>(60);
                    paper.AddComponentParameter(61, "Icon", """<path d="M0 0h24v24H0z" fill="none"/><path d="M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z"/>""");
                    paper.AddComponentParameter(62, "Size", Size.Large);
                    paper.AddComponentParameter(63, "Color", Color.Default);
                    paper.CloseComponent();

                    paper.OpenComponent<MudText>(65);
                    paper.AddComponentParameter(66, "Typo", Typo.h6);
                    paper.AddComponentParameter(67, "Color", Color.Default);
                    paper.AddComponentParameter(68, "Class", "mt-2");
                    paper.AddAttribute(69, "ChildContent", (RenderFragment)(text => text.AddContent(70, Loc["NoActiveSessions"])));
                    paper.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudPaper>(71);
                builder.AddComponentParameter(72, "Elevation", 2);
                builder.AddAttribute(73, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudTable<UserSessionDto>>(74);
                    // Passes the field itself; since LoadSessions assigns a new list, the next
                    // render hands the table the new instance.
                    paper.AddComponentParameter(75, "Items", (IEnumerable<UserSessionDto>)_sessions);
                    paper.AddComponentParameter(76, "Dense", true);
                    paper.AddComponentParameter(77, "Hover", true);
                    paper.AddComponentParameter(78, "Elevation", 0);
                    // Five header cells match the five cells in each row; the last one is blank
                    // because it sits above the revoke-button column.
                    paper.AddAttribute(79, "HeaderContent", (RenderFragment)(head =>
                    {
                        head.OpenComponent<MudTh>(80);
                        head.AddAttribute(81, "ChildContent", (RenderFragment)(cell => cell.AddContent(82, Loc["Device"])));
                        head.CloseComponent();

                        head.OpenComponent<MudTh>(84);
                        head.AddAttribute(85, "ChildContent", (RenderFragment)(cell => cell.AddContent(86, Loc["IpAddress"])));
                        head.CloseComponent();

                        head.OpenComponent<MudTh>(88);
                        head.AddAttribute(89, "ChildContent", (RenderFragment)(cell => cell.AddContent(90, Loc["LastActivity"])));
                        head.CloseComponent();

                        head.OpenComponent<MudTh>(92);
                        head.AddAttribute(93, "ChildContent", (RenderFragment)(cell => cell.AddContent(94, Loc["Status"])));
                        head.CloseComponent();

                        head.OpenComponent<MudTh>(96);
                        head.CloseComponent();
                    }));
                    // Invoked once per session; the lambda captures that row's session, so its
                    // revoke click sends that row's SessionId.
                    paper.AddAttribute(97, "RowTemplate", (RenderFragment<UserSessionDto>)(session => row =>
                    {
                        row.OpenComponent<MudTd>(98);
                        row.AddAttribute(99, "ChildContent", (RenderFragment)(cell =>
                        {
                            cell.OpenComponent<MudStack>(100);
                            cell.AddComponentParameter(101, "Row", true);
                            cell.AddComponentParameter(102, "AlignItems", (AlignItems?)AlignItems.Center);
                            cell.AddComponentParameter(103, "Spacing", 2);
                            cell.AddAttribute(104, "ChildContent", (RenderFragment)(device =>
                            {
                                device.OpenComponent<MudIcon>(105);
                                device.AddComponentParameter(106, "Icon", GetDeviceIcon(session.UserAgent));
                                device.AddComponentParameter(107, "Color", Color.Primary);
                                device.AddComponentParameter(108, "Size", Size.Small);
                                device.CloseComponent();

                                device.OpenComponent<MudText>(110);
                                device.AddAttribute(111, "ChildContent", (RenderFragment)(text =>
                                    text.AddContent(112, session.SessionId == _currentSessionId ? Loc["CurrentDevice"] : GetDeviceName(session.UserAgent))));
                                device.CloseComponent();
                            }));
                            cell.CloseComponent();
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(114);
                        row.AddAttribute(115, "ChildContent", (RenderFragment)(cell =>
                        {
                            cell.OpenElement(116, "code");
                            cell.AddAttribute(117, "style", "font-size: 0.8rem;");
                            cell.AddContent(118, session.IpAddress);
                            cell.CloseElement();
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(120);
                        row.AddAttribute(121, "ChildContent", (RenderFragment)(cell =>
                        {
                            cell.OpenComponent<MudText>(122);
                            cell.AddComponentParameter(123, "Typo", Typo.caption);
                            cell.AddAttribute(124, "ChildContent", (RenderFragment)(text =>
                                text.AddContent(125, session.LastActivityAt.ToLocalTime().ToString("g"))));
                            cell.CloseComponent();
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(127);
                        row.AddAttribute(128, "ChildContent", (RenderFragment)(cell =>
                        {
                            // Returns early so the current session gets only the Current chip;
                            // every other row falls through to the Active chip.
                            if (session.SessionId == _currentSessionId)
                            {
                                cell.OpenComponent<MudChip<string>>(129);
                                cell.AddComponentParameter(130, "Color", (Color?)Color.Success);
                                cell.AddComponentParameter(131, "Size", (Size?)Size.Small);
                                cell.AddAttribute(132, "ChildContent", (RenderFragment)(chip => chip.AddContent(133, Loc["Current"])));
                                cell.CloseComponent();
                                return;
                            }

                            cell.OpenComponent<MudChip<string>>(134);
                            cell.AddComponentParameter(135, "Color", (Color?)Color.Info);
                            cell.AddComponentParameter(136, "Size", (Size?)Size.Small);
                            cell.AddAttribute(137, "ChildContent", (RenderFragment)(chip => chip.AddContent(138, Loc["Active"])));
                            cell.CloseComponent();
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(140);
                        row.AddAttribute(141, "ChildContent", (RenderFragment)(cell =>
                        {
                            // No revoke button is shown on the current session's row, so
                            // RevokeSession is only ever called with another session's id; that
                            // cell stays empty.
                            if (session.SessionId != _currentSessionId)
                            {
                                cell.OpenComponent<MudIconButton>(142);
                                cell.AddComponentParameter(143, "Icon", """<path d="M0 0h24v24H0z" fill="none"/><path d="M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z"/>""");
                                cell.AddComponentParameter(144, "Size", Size.Small);
                                cell.AddComponentParameter(145, "Color", Color.Error);
                                cell.AddComponentParameter(146, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeSession(session.SessionId)));
                                cell.AddComponentParameter(147, "aria-label", Loc["Revoke"]);
                                cell.CloseComponent();
                            }
                        }));
                        row.CloseComponent();
                    }));
                    paper.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        // The back link renders in every state, including while loading; Href makes the MudButton
        // act as a link to the profile page.
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "mt-4");
        builder.OpenComponent<MudButton>(150);
        builder.AddComponentParameter(151, "Variant", Variant.Text);
        builder.AddComponentParameter(152, "StartIcon", """<path d="M0 0h24v24H0z" fill="none"/><path d="M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z"/>""");
        builder.AddComponentParameter(153, "Href", "/account/profile");
        builder.AddAttribute(154, "ChildContent", (RenderFragment)(back => back.AddContent(155, Loc["BackToProfile"])));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        if (authState.User.Identity?.IsAuthenticated != true)
        {
            // Returning here leaves _loading true and sends no query, so the spinner stays until
            // the navigation takes effect.
            Navigation.NavigateTo("/account/login", forceLoad: false, replace: false);
            return;
        }

        // Get current user ID from claims
        var userIdClaim = authState.User.FindFirst("sub");
        // If the claim is missing or not a Guid, _currentUserId keeps its default value, and that
        // value is still sent in the query and the revoke-all command.
        if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out var userId))
        {
            _currentUserId = userId;
        }

        // Get current session ID
        _currentSessionId = HttpContextAccessor?.HttpContext?.Session.Id;

        // _loading is cleared only after LoadSessions returns, which it always does because it
        // catches every exception; the page then shows the table, the empty panel or the error
        // alert.
        await LoadSessions();
        _loading = false;
    }

    /// <summary>
    /// Sends GetUserSessionsQuery for the stored user id and copies the result into a new list.
    /// Every exception is caught: it is logged with its type and message, its raw message goes into
    /// _errorMessage, and _sessions keeps its previous contents. Because nothing escapes, callers
    /// can rely on reaching their next statement.
    /// </summary>
    private async Task LoadSessions()
    {
        try
        {
            var result = await Sender.Send(new GetUserSessionsQuery(_currentUserId));
            _sessions = result.ToList();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Account.Sessions] LoadSessions: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Clears both messages first so only the outcome of this attempt is shown. _isRevoking is set
    /// before the first await, so the render Blazor performs at that await already shows the
    /// disabled button with its spinner.
    /// </summary>
    private async Task RevokeAllOtherSessions()
    {
        _isRevoking = true;
        _errorMessage = null;
        _successMessage = null;

        try
        {
            // Sends the user id together with the current session id.
            await Sender.Send(new RevokeAllUserSessionsCommand(_currentUserId, _currentSessionId));
            // Set before the reload, so if LoadSessions then fails, the success alert and its
            // error alert appear together.
            _successMessage = Loc["SessionsRevoked"];
            await LoadSessions();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Account.Sessions] RevokeAllOtherSessions: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the button is always re-enabled once the command
            // and the reload have finished.
            _isRevoking = false;
        }
    }

    /// <summary>
    /// Sends only the session id. This method does not set _isRevoking or clear the earlier
    /// messages before sending; after success it sets its own message and reloads the list like the
    /// bulk action.
    /// </summary>
    private async Task RevokeSession(string sessionId)
    {
        try
        {
            await Sender.Send(new RevokeSessionCommand(sessionId));
            _successMessage = Loc["SessionRevoked"];
            await LoadSessions();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Account.Sessions] RevokeSession: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Chooses one of four icon markup strings through case-insensitive substring tests on the user
    /// agent, where the first match wins. Null or empty input returns the first string.
    /// </summary>
    private string GetDeviceIcon(string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent)) return """<path d="M0 0h24v24H0z" fill="none"/><path d="M17 1H7c-1.1 0-2 .9-2 2v18c0 1.1.9 2 2 2h10c1.1 0 2-.9 2-2V3c0-1.1-.9-2-2-2zm0 18H7V5h10v14zM12 6.72c-1.96 0-3.5 1.52-3.5 3.47h1.75c0-.93.82-1.75 1.75-1.75s1.75.82 1.75 1.75c0 1.75-2.63 1.57-2.63 4.45h1.76c0-1.96 2.62-2.19 2.62-4.45 0-1.96-1.54-3.47-3.5-3.47zm-.88 8.8h1.76v1.76h-1.76z"/>""";
        
        // Checked before the Mobile/Android/iPhone group, so a string containing both "iPad" and
        // "Mobile" gets this branch's icon.
        if (userAgent.Contains("Tablet", StringComparison.OrdinalIgnoreCase) || 
            userAgent.Contains("iPad", StringComparison.OrdinalIgnoreCase))
            return """<path d="M0 0h24v24H0z" fill="none"/><path d="M21 4H3c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h18c1.1 0 1.99-.9 1.99-2L23 6c0-1.1-.9-2-2-2zm-2 14H5V6h14v12z"/>""";
        
        if (userAgent.Contains("Mobile", StringComparison.OrdinalIgnoreCase) || 
            userAgent.Contains("Android", StringComparison.OrdinalIgnoreCase) ||
            userAgent.Contains("iPhone", StringComparison.OrdinalIgnoreCase))
            return """<path d="M0 0h24v24H0z" fill="none"/><path d="M16 1H8C6.34 1 5 2.34 5 4v16c0 1.66 1.34 3 3 3h8c1.66 0 3-1.34 3-3V4c0-1.66-1.34-3-3-3zm-2 20h-4v-1h4v1zm3.25-3H6.75V4h10.5v14z"/>""";
        
        // Fallback for any string that matches none of the keywords; it is the same markup as the
        // heading icon.
        return """<g><rect fill="none" height="24" width="24" x="0"/></g><g><g><g><path d="M20,18c1.1,0,2-0.9,2-2V6c0-1.1-0.9-2-2-2H4C2.9,4,2,4.9,2,6v10c0,1.1,0.9,2,2,2H0v2h24v-2H20z M4,6h16v10H4V6z"/></g></g></g>""";
    }

    /// <summary>
    /// Returns a fixed English label through ordered substring tests, where the first match wins;
    /// null or empty input gives "Unknown Device".
    /// </summary>
    private string GetDeviceName(string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent)) return "Unknown Device";
        
        // Excludes strings containing "Edg", so a string holding both "Chrome" and "Edg" falls
        // through to the Edge test on the next line.
        if (userAgent.Contains("Chrome", StringComparison.OrdinalIgnoreCase) && !userAgent.Contains("Edg")) return "Chrome Browser";
        if (userAgent.Contains("Edg", StringComparison.OrdinalIgnoreCase)) return "Edge Browser";
        if (userAgent.Contains("Firefox", StringComparison.OrdinalIgnoreCase)) return "Firefox Browser";
        // Excludes strings containing "Chrome"; a string with both "Safari" and "Chrome" but no
        // "Edg" has already returned "Chrome Browser" above.
        if (userAgent.Contains("Safari", StringComparison.OrdinalIgnoreCase) && !userAgent.Contains("Chrome")) return "Safari Browser";
        
        // Returned for any non-empty string that contains none of the four browser keywords.
        return "Browser Session";
    }
}
