/*
 * Renders the administrator settings page as a hand-built render tree of MudBlazor cards in two
 * columns, and handles each card's actions. Inputs write straight into private fields through
 * ValueChanged callbacks. Action handlers read those fields, set busy flags that disable their
 * buttons, and store results that the next render shows as alerts or chips. Initialization fills
 * the SSO and agent fields from configuration, reads the signed-in user's claims and loads the
 * admin service status; the stored temperature unit is read from browser storage only after the
 * first render. Start, restart and stop all go through one confirm-then-execute helper.
 */
using System.Security.Claims;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Dialogs;
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Settings;

/// <summary>
/// The whole page is gated by the "AdminOnly" authorization policy, so every handler below runs
/// only for users that policy admits.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/settings")]
public class Settings : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ILanDomainProvider LanDomainProvider { get; set; } = default!;
    [Inject] private ISystemdService Systemd { get; set; } = default!;
    [Inject] private ILogger<Settings> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IAgentClient Agent { get; set; } = default!;
    [Inject] private IConfiguration Configuration { get; set; } = default!;

    /// <summary>
    /// Holds "C" or "F" from the select. It is persisted only in the browser's localStorage under
    /// "melnevex_tempUnit", never on the server.
    /// </summary>
    private string _tempUnit = "C";
    /// <summary>
    /// Seeded from configuration in OnInitializedAsync and written back to appsettings.json by
    /// SaveSsoSettings.
    /// </summary>
    private string _ssoAuthority = string.Empty;
    /// <summary>
    /// An empty or whitespace value means the CookieDomain key is left out when the SSO section is
    /// rewritten.
    /// </summary>
    private string _ssoCookieDomain = string.Empty;
    private string _agentUrl = string.Empty;
    /// <summary>
    /// True while SaveSsoSettings runs. It disables the save button and shows its spinner.
    /// </summary>
    private bool _savingSso = false;
    /// <summary>
    /// Null hides the SSO result alert. Any text shows it, coloured by _ssoTestOk.
    /// </summary>
    private string? _ssoTestResult;
    /// <summary>
    /// Only meaningful while _ssoTestResult is non-null. It chooses between the success and error
    /// severity of the alert.
    /// </summary>
    private bool _ssoTestOk;
    /// <summary>
    /// Null means the agent has not been tested yet, so no status chip is drawn. True or false
    /// shows Connected or Disconnected.
    /// </summary>
    private bool? _agentStatus;
    private bool _testingAgent = false;
    private UserInfo? _userInfo;
    /// <summary>
    /// Shared by the Start, Restart and Stop buttons. Only one service action can be started from
    /// this page at a time.
    /// </summary>
    private bool _adminOpInProgress = false;
    /// <summary>
    /// Null when the status query failed or found no unit with the exact name, in which case the
    /// status alert is hidden.
    /// </summary>
    private ServiceStatus? _adminServiceStatus = null;
    /// <summary>
    /// Guards the one-time localStorage read so it happens after the first interactive render only.
    /// </summary>
    private bool _jsInteropDone;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Every builder call passes a literal sequence number. The same code position produces the
        // same number on every render, which Blazor's diff uses to match frames between renders.
        // Numbers must stay fixed literals, not computed values.
        builder.OpenComponent<PageTitle>(0);
        // Only the browser tab title, the Account heading, the danger-zone heading and the logout
        // label go through the localization service. The other texts are literal English.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["SettingsTitle"])));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "window-page");

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.h3);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, "Settings")));
        builder.CloseComponent();

        // Two MudItem columns, each full width on extra-small screens (xs 12) and half width from
        // medium up (md 6).
        builder.OpenComponent<MudGrid>(12);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(14);
            grid.AddComponentParameter(15, "xs", 12);
            grid.AddComponentParameter(16, "md", 6);
            grid.AddAttribute(17, "ChildContent", (RenderFragment)(column =>
            {
                // Card order inside a column is the visual order. Each later card adds "mt-4" to
                // space itself from the one above.
                RenderSystemCard(column);
                RenderSsoCard(column);
                RenderCertificatesCard(column);
                RenderDomainCard(column);
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(161);
            grid.AddComponentParameter(162, "xs", 12);
            grid.AddComponentParameter(163, "md", 6);
            grid.AddAttribute(164, "ChildContent", (RenderFragment)(column =>
            {
                RenderAccountCard(column);
                RenderAgentCard(column);
                RenderDangerZoneCard(column);
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The select only updates _tempUnit in memory. Nothing is stored until the Save Preferences
    /// button runs SavePreferences.
    /// </summary>
    private void RenderSystemCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(18);
        builder.AddComponentParameter(19, "Class", "pa-4");
        builder.AddComponentParameter(20, "Elevation", 2);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(22);
            paper.AddComponentParameter(23, "Typo", Typo.h5);
            paper.AddComponentParameter(24, "Class", "mb-3");
            paper.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, "System")));
            paper.CloseComponent();

            paper.OpenComponent<MudStack>(28);
            paper.AddComponentParameter(29, "Spacing", 2);
            paper.AddAttribute(30, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudSelect<string>>(31);
                stack.AddComponentParameter(32, "Label", "Temperature Unit");
                stack.AddComponentParameter(33, "Variant", Variant.Outlined);
                stack.AddComponentParameter(34, "Value", _tempUnit);
                // An EventCallback created with this component as receiver makes the component
                // re-render after the callback, so the select shows the new value without an
                // explicit StateHasChanged.
                stack.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _tempUnit = value; }));
                stack.AddAttribute(36, "ChildContent", (RenderFragment)(items =>
                {
                    // The item values "C" and "F" are the only values this select can produce.
                    // They are also what SavePreferences writes to localStorage.
                    items.OpenComponent<MudSelectItem<string>>(37);
                    items.AddComponentParameter(38, "Value", "C");
                    items.AddAttribute(39, "ChildContent", (RenderFragment)(item => item.AddContent(40, "Celsius")));
                    items.CloseComponent();

                    items.OpenComponent<MudSelectItem<string>>(42);
                    items.AddComponentParameter(43, "Value", "F");
                    items.AddAttribute(44, "ChildContent", (RenderFragment)(item => item.AddContent(45, "Fahrenheit")));
                    items.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(47);
                stack.AddComponentParameter(48, "Variant", Variant.Filled);
                stack.AddComponentParameter(49, "Color", Color.Primary);
                stack.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePreferences));
                stack.AddAttribute(51, "ChildContent", (RenderFragment)(content => content.AddContent(52, "Save Preferences")));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Both text fields bind to fields that SaveSsoSettings reads. The alert under the button
    /// reports the outcome of the last save and probe.
    /// </summary>
    private void RenderSsoCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(54);
        builder.AddComponentParameter(55, "Class", "pa-4 mt-4");
        builder.AddComponentParameter(56, "Elevation", 2);
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(58);
            paper.AddComponentParameter(59, "Typo", Typo.h5);
            paper.AddComponentParameter(60, "Class", "mb-3");
            paper.AddAttribute(61, "ChildContent", (RenderFragment)(text => text.AddContent(62, "SSO Configuration")));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(64);
            paper.AddComponentParameter(65, "Typo", Typo.body2);
            paper.AddComponentParameter(66, "Color", Color.Default);
            paper.AddComponentParameter(67, "Class", "mb-3");
            paper.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddContent(69,
                "Configure the SSO issuer URL and cookie domain. These settings are used by downstream apps to connect to this SSO server.")));
            paper.CloseComponent();

            paper.OpenComponent<MudStack>(71);
            paper.AddComponentParameter(72, "Spacing", 2);
            paper.AddAttribute(73, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudTextField<string>>(74);
                stack.AddComponentParameter(75, "Label", "SSO Authority (Issuer URL)");
                stack.AddComponentParameter(76, "Placeholder", "https://sso.home.example");
                stack.AddComponentParameter(77, "HelperText", "Public-facing URL. Must match the iss claim in JWTs.");
                stack.AddComponentParameter(78, "Variant", Variant.Outlined);
                stack.AddComponentParameter(79, "Value", _ssoAuthority);
                // Edits stay local until saved. Typing here changes neither configuration nor the
                // file.
                stack.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _ssoAuthority = value; }));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(82);
                stack.AddComponentParameter(83, "Label", "Cookie Domain");
                stack.AddComponentParameter(84, "Placeholder", ".home.example");
                stack.AddComponentParameter(85, "HelperText", "Leave empty for single-app. Set with leading dot for cross-subdomain SSO (e.g., .home.example).");
                stack.AddComponentParameter(86, "Variant", Variant.Outlined);
                stack.AddComponentParameter(87, "Value", _ssoCookieDomain);
                stack.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _ssoCookieDomain = value; }));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(90);
                stack.AddComponentParameter(91, "Row", true);
                stack.AddComponentParameter(92, "Spacing", 2);
                stack.AddComponentParameter(93, "Class", "mt-2");
                stack.AddAttribute(94, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudButton>(95);
                    row.AddComponentParameter(96, "Variant", Variant.Filled);
                    row.AddComponentParameter(97, "Color", Color.Primary);
                    row.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSsoSettings));
                    // Disabling the button while _savingSso is true stops a second click from
                    // starting an overlapping read-modify-write of appsettings.json.
                    row.AddComponentParameter(99, "Disabled", _savingSso);
                    row.AddAttribute(100, "ChildContent", (RenderFragment)(content =>
                    {
                        if (_savingSso)
                        {
                            // The spinner keeps its sequence number whether or not it is drawn, so
                            // the diff can add or remove it cleanly next to the button text.
                            content.OpenComponent<MudProgressCircular>(101);
                            content.AddComponentParameter(102, "Size", Size.Small);
                            content.AddComponentParameter(103, "Indeterminate", true);
                            content.AddComponentParameter(104, "Class", "mr-2");
                            content.CloseComponent();
                        }
                        content.AddContent(105, "Save SSO Settings");
                    }));
                    row.CloseComponent();
                }));
                stack.CloseComponent();

                // _ssoTestResult is cleared at the start of each save, so a stale alert disappears
                // while a new save is running.
                if (_ssoTestResult != null)
                {
                    stack.OpenComponent<MudAlert>(106);
                    stack.AddComponentParameter(107, "Severity", _ssoTestOk ? Severity.Success : Severity.Error);
                    stack.AddComponentParameter(108, "Class", "mt-2");
                    stack.AddAttribute(109, "ChildContent", (RenderFragment)(alert => alert.AddContent(110, _ssoTestResult)));
                    stack.CloseComponent();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderCertificatesCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(112);
        builder.AddComponentParameter(113, "Class", "pa-4 mt-4");
        builder.AddComponentParameter(114, "Elevation", 2);
        builder.AddAttribute(115, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(116);
            paper.AddComponentParameter(117, "Typo", Typo.h5);
            paper.AddComponentParameter(118, "Class", "mb-3");
            paper.AddAttribute(119, "ChildContent", (RenderFragment)(text => text.AddContent(120, "SSL Certificates")));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(122);
            paper.AddComponentParameter(123, "Typo", Typo.body2);
            paper.AddComponentParameter(124, "Color", Color.Default);
            paper.AddComponentParameter(125, "Class", "mb-3");
            paper.AddAttribute(126, "ChildContent", (RenderFragment)(text => text.AddContent(127,
                "Manage SSL certificates for MelneVex and all deployed apps. Supports self-signed (LAN), Let's Encrypt (public internet), and custom certificates.")));
            paper.CloseComponent();

            // Navigation to the certificates page goes through the NavigateToCerts handler, while
            // the networking link further down uses Href directly.
            paper.OpenComponent<MudButton>(129);
            paper.AddComponentParameter(130, "Variant", Variant.Outlined);
            paper.AddComponentParameter(131, "Color", Color.Primary);
            paper.AddComponentParameter(132, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToCerts));
            paper.AddAttribute(133, "ChildContent", (RenderFragment)(content => content.AddContent(134, "Manage Certificates")));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Informational only. The base LAN domain is not editable here, and the button just links to
    /// the networking route.
    /// </summary>
    private void RenderDomainCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(136);
        builder.AddComponentParameter(137, "Class", "pa-4 mt-4");
        builder.AddComponentParameter(138, "Elevation", 2);
        builder.AddAttribute(139, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(140);
            paper.AddComponentParameter(141, "Typo", Typo.h5);
            paper.AddComponentParameter(142, "Class", "mb-3");
            paper.AddAttribute(143, "ChildContent", (RenderFragment)(text => text.AddContent(144, "Domain Configuration")));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(146);
            paper.AddComponentParameter(147, "Typo", Typo.body2);
            paper.AddComponentParameter(148, "Color", Color.Default);
            paper.AddComponentParameter(149, "Class", "mb-3");
            paper.AddAttribute(150, "ChildContent", (RenderFragment)(text => text.AddContent(151,
                "The Base LAN Domain is now managed on the Networking page. Changing it automatically migrates all installed apps (DNS, YARP routes, TLS certificates, OIDC redirect URIs, and compose files) to the new domain.")));
            paper.CloseComponent();

            paper.OpenComponent<MudButton>(153);
            paper.AddComponentParameter(154, "Variant", Variant.Outlined);
            paper.AddComponentParameter(155, "Color", Color.Primary);
            paper.AddComponentParameter(156, "Href", "/network");
            paper.AddComponentParameter(157, "StartIcon", "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><path d=\"M12,7V3H2v18h20V7H12z M6,19H4v-2h2V19z M6,15H4v-2h2V15z M6,11H4V9h2V11z M6,7H4V5h2V7z M10,19H8v-2h2V19z M10,15H8v-2h2 V15z M10,11H8V9h2V11z M10,7H8V5h2V7z M20,19h-8v-2h2v-2h-2v-2h2v-2h-2V9h8V19z M18,11h-2v2h2V11z M18,15h-2v2h2V15z\"/></g>");
            paper.AddAttribute(158, "ChildContent", (RenderFragment)(content => content.AddContent(159, "Open Networking Page")));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The user block is drawn only when OnInitializedAsync found an authenticated identity. The
    /// profile and password buttons are always drawn.
    /// </summary>
    private void RenderAccountCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(165);
        builder.AddComponentParameter(166, "Class", "pa-4");
        builder.AddComponentParameter(167, "Elevation", 2);
        builder.AddAttribute(168, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(169);
            paper.AddComponentParameter(170, "Typo", Typo.h5);
            paper.AddComponentParameter(171, "Class", "mb-3");
            paper.AddAttribute(172, "ChildContent", (RenderFragment)(text => text.AddContent(173, Loc["Account"])));
            paper.CloseComponent();

            if (_userInfo != null)
            {
                // Copied into a local so the child-content lambdas, which run later during
                // rendering, capture a non-null reference rather than re-reading the field.
                var userInfo = _userInfo;
                paper.OpenComponent<MudStack>(174);
                paper.AddComponentParameter(175, "Row", true);
                paper.AddComponentParameter(176, "Spacing", 3);
                paper.AddComponentParameter(177, "AlignItems", AlignItems.Center);
                paper.AddComponentParameter(178, "Class", "mb-3");
                paper.AddAttribute(179, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudAvatar>(180);
                    row.AddComponentParameter(181, "Color", Color.Primary);
                    // The avatar shows the first character of the username, upper-cased. For
                    // example "alice" gives "A".
                    row.AddAttribute(182, "ChildContent", (RenderFragment)(avatar => avatar.AddContent(183, userInfo.Username.Substring(0, 1).ToUpper())));
                    row.CloseComponent();

                    row.OpenElement(185, "div");

                    row.OpenComponent<MudText>(186);
                    row.AddComponentParameter(187, "Typo", Typo.h6);
                    row.AddAttribute(188, "ChildContent", (RenderFragment)(text => text.AddContent(189, userInfo.Username)));
                    row.CloseComponent();

                    row.OpenComponent<MudText>(191);
                    row.AddComponentParameter(192, "Typo", Typo.body2);
                    row.AddComponentParameter(193, "Color", Color.Default);
                    row.AddAttribute(194, "ChildContent", (RenderFragment)(text => text.AddContent(195, userInfo.Email)));
                    row.CloseComponent();

                    row.OpenComponent<MudChip<string>>(197);
                    row.AddComponentParameter(198, "Size", Size.Small);
                    // The comparison is exact and case-sensitive. Only the role text "Admin" gets
                    // the error colour; "admin" or "User" get the default colour.
                    row.AddComponentParameter(199, "Color", userInfo.Role == "Admin" ? Color.Error : Color.Default);
                    row.AddAttribute(200, "ChildContent", (RenderFragment)(chip => chip.AddContent(201, userInfo.Role)));
                    row.CloseComponent();

                    row.CloseElement();
                }));
                paper.CloseComponent();
            }

            paper.OpenComponent<MudStack>(202);
            paper.AddComponentParameter(203, "Spacing", 2);
            paper.AddAttribute(204, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudButton>(205);
                stack.AddComponentParameter(206, "Variant", Variant.Outlined);
                stack.AddComponentParameter(207, "Color", Color.Primary);
                stack.AddComponentParameter(208, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToProfile));
                stack.AddAttribute(209, "ChildContent", (RenderFragment)(content => content.AddContent(210, "Edit Profile")));
                stack.CloseComponent();

                stack.OpenComponent<MudButton>(212);
                stack.AddComponentParameter(213, "Variant", Variant.Outlined);
                stack.AddComponentParameter(214, "Color", Color.Default);
                stack.AddComponentParameter(215, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangePassword));
                stack.AddAttribute(216, "ChildContent", (RenderFragment)(content => content.AddContent(217, "Change Password")));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The URL field is read-only and has no ValueChanged. The agent address comes only from
    /// configuration.
    /// </summary>
    private void RenderAgentCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(219);
        builder.AddComponentParameter(220, "Class", "pa-4 mt-4");
        builder.AddComponentParameter(221, "Elevation", 2);
        builder.AddAttribute(222, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(223);
            paper.AddComponentParameter(224, "Typo", Typo.h5);
            paper.AddComponentParameter(225, "Class", "mb-3");
            paper.AddAttribute(226, "ChildContent", (RenderFragment)(text => text.AddContent(227, "Agent Connection")));
            paper.CloseComponent();

            paper.OpenComponent<MudStack>(229);
            paper.AddComponentParameter(230, "Spacing", 2);
            paper.AddAttribute(231, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudTextField<string>>(232);
                stack.AddComponentParameter(233, "Label", "Agent URL");
                stack.AddComponentParameter(234, "Value", _agentUrl);
                stack.AddComponentParameter(235, "ReadOnly", true);
                stack.AddComponentParameter(236, "Variant", Variant.Outlined);
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(238);
                stack.AddComponentParameter(239, "Row", true);
                stack.AddComponentParameter(240, "Spacing", 2);
                stack.AddAttribute(241, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudButton>(242);
                    row.AddComponentParameter(243, "Variant", Variant.Outlined);
                    row.AddComponentParameter(244, "Color", Color.Primary);
                    row.AddComponentParameter(245, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAgentConnection));
                    // Same busy pattern as the SSO save: the flag set in TestAgentConnection
                    // disables the button and shows a spinner until its finally block clears it.
                    row.AddComponentParameter(246, "Disabled", _testingAgent);
                    row.AddAttribute(247, "ChildContent", (RenderFragment)(content =>
                    {
                        if (_testingAgent)
                        {
                            content.OpenComponent<MudProgressCircular>(248);
                            content.AddComponentParameter(249, "Size", Size.Small);
                            content.AddComponentParameter(250, "Indeterminate", true);
                            content.AddComponentParameter(251, "Class", "mr-2");
                            content.CloseComponent();
                        }
                        content.AddContent(252, "Test Connection");
                    }));
                    row.CloseComponent();

                    if (_agentStatus.HasValue)
                    {
                        // Read into a local so the chip lambda captures a plain bool value.
                        var connected = _agentStatus.GetValueOrDefault();
                        row.OpenComponent<MudChip<string>>(253);
                        row.AddComponentParameter(254, "Color", connected ? Color.Success : Color.Error);
                        row.AddComponentParameter(255, "Size", Size.Small);
                        row.AddAttribute(256, "ChildContent", (RenderFragment)(chip => chip.AddContent(257, connected ? "Connected" : "Disconnected")));
                        row.CloseComponent();
                    }
                }));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The three service buttons share one busy flag. The status alert reflects the last successful
    /// status load, and the logout button sits at the bottom of this card.
    /// </summary>
    private void RenderDangerZoneCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(259);
        builder.AddComponentParameter(260, "Class", "pa-4 mt-4");
        builder.AddComponentParameter(261, "Elevation", 2);
        builder.AddAttribute(262, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(263);
            paper.AddComponentParameter(264, "Typo", Typo.h5);
            paper.AddComponentParameter(265, "Class", "mb-3");
            paper.AddComponentParameter(266, "Color", Color.Error);
            paper.AddAttribute(267, "ChildContent", (RenderFragment)(text => text.AddContent(268, Loc["DangerZone"])));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(270);
            paper.AddComponentParameter(271, "Typo", Typo.h6);
            paper.AddComponentParameter(272, "Class", "mb-2");
            paper.AddAttribute(273, "ChildContent", (RenderFragment)(text => text.AddContent(274, "MelneVex Admin Service")));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(276);
            paper.AddComponentParameter(277, "Typo", Typo.body2);
            paper.AddComponentParameter(278, "Color", Color.Default);
            paper.AddComponentParameter(279, "Class", "mb-3");
            paper.AddAttribute(280, "ChildContent", (RenderFragment)(text => text.AddContent(281,
                "Control the melnevex-admin systemd service that runs this web console. Restart or stop will briefly disconnect you.")));
            paper.CloseComponent();

            paper.OpenComponent<MudStack>(283);
            paper.AddComponentParameter(284, "Row", true);
            paper.AddComponentParameter(285, "Spacing", 2);
            paper.AddComponentParameter(286, "Class", "mb-4");
            paper.AddAttribute(287, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudButton>(288);
                row.AddComponentParameter(289, "Variant", Variant.Filled);
                row.AddComponentParameter(290, "Color", Color.Primary);
                row.AddComponentParameter(291, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>");
                row.AddComponentParameter(292, "Disabled", _adminOpInProgress);
                row.AddComponentParameter(293, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStartAdminClick));
                row.AddAttribute(294, "ChildContent", (RenderFragment)(content => content.AddContent(295, "Start")));
                row.CloseComponent();

                row.OpenComponent<MudButton>(297);
                row.AddComponentParameter(298, "Variant", Variant.Filled);
                row.AddComponentParameter(299, "Color", Color.Warning);
                row.AddComponentParameter(300, "StartIcon", "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M12,5V2L8,6l4,4V7c3.31,0,6,2.69,6,6c0,2.97-2.17,5.43-5,5.91v2.02c3.95-0.49,7-3.85,7-7.93C20,8.58,16.42,5,12,5z\"/><path d=\"M6,13c0-1.65,0.67-3.15,1.76-4.24L6.34,7.34C4.9,8.79,4,10.79,4,13c0,4.08,3.05,7.44,7,7.93v-2.02 C8.17,18.43,6,15.97,6,13z\"/></g></g>");
                row.AddComponentParameter(301, "Disabled", _adminOpInProgress);
                row.AddComponentParameter(302, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRestartAdminClick));
                row.AddAttribute(303, "ChildContent", (RenderFragment)(content => content.AddContent(304, "Restart")));
                row.CloseComponent();

                row.OpenComponent<MudButton>(306);
                row.AddComponentParameter(307, "Variant", Variant.Filled);
                row.AddComponentParameter(308, "Color", Color.Error);
                row.AddComponentParameter(309, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>");
                row.AddComponentParameter(310, "Disabled", _adminOpInProgress);
                row.AddComponentParameter(311, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStopAdminClick));
                row.AddAttribute(312, "ChildContent", (RenderFragment)(content => content.AddContent(313, "Stop")));
                row.CloseComponent();
            }));
            paper.CloseComponent();

            // Drawn only when a status was loaded. After a restart or stop the status is not
            // reloaded, so this alert keeps showing the earlier state.
            if (_adminServiceStatus != null)
            {
                // Local copy so the alert lambda captures the status object that was current for
                // this render.
                var status = _adminServiceStatus;
                paper.OpenComponent<MudAlert>(314);
                // Only the exact state text "active" counts as success. Any other state, such as
                // "inactive" or "failed", shows as a warning.
                paper.AddComponentParameter(315, "Severity", status.State == "active" ? Severity.Success : Severity.Warning);
                paper.AddComponentParameter(316, "Class", "mb-3");
                paper.AddComponentParameter(317, "Dense", true);
                paper.AddAttribute(318, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.AddContent(319, "Service status: ");
                    alert.OpenElement(320, "strong");
                    alert.AddContent(321, status.State);
                    alert.CloseElement();
                    if (status.ActiveEnterTimestamp.HasValue)
                    {
                        alert.OpenElement(322, "span");
                        alert.AddContent(323, "since ");
                        // The timestamp is converted to the server process's local time and
                        // formatted with "g", the culture's short date and short time pattern.
                        alert.AddContent(324, status.ActiveEnterTimestamp.Value.ToLocalTime().ToString("g"));
                        alert.CloseElement();
                    }
                }));
                paper.CloseComponent();
            }

            paper.OpenComponent<MudButton>(325);
            paper.AddComponentParameter(326, "Variant", Variant.Filled);
            paper.AddComponentParameter(327, "Color", Color.Error);
            paper.AddComponentParameter(328, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            paper.AddAttribute(329, "ChildContent", (RenderFragment)(content => content.AddContent(330, Loc["LogOutBtn"])));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Configuration is read once here. The fields are not refreshed after a save, so the form
    /// keeps showing what the user typed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _ssoAuthority = Configuration["SSO:Authority"] ?? $"https://sso.{LanDomainProvider.CurrentDomain}";
        _ssoCookieDomain = Configuration["SSO:CookieDomain"] ?? string.Empty;
        // The agent URL is only displayed. TestAgentConnection calls the injected agent client,
        // not this string.
        _agentUrl = Configuration["Agent:Url"] ?? "http://localhost:5001";

        try
        {
            // Load user info from authentication state.
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;

            // Anonymous or unauthenticated principals leave _userInfo null, which hides the user
            // block in the Account card.
            if (user.Identity?.IsAuthenticated == true)
            {
                // Each value falls back in turn. The name claim is used first, then Identity.Name,
                // then "User". A missing email becomes empty, and a missing role claim becomes
                // "User". Only the first claim of each type is read.
                _userInfo = new UserInfo
                {
                    Username = user.FindFirst("name")?.Value ?? user.Identity.Name ?? "User",
                    Email = user.FindFirst("email")?.Value ?? "",
                    Role = user.FindFirst("role")?.Value ?? "User"
                };
            }
        }
        catch (Exception ex)
        {
            // A failure here is reported but does not stop initialization. The service status is
            // still loaded below.
            Snackbar.Add("Failed to load user info: " + ex.Message, Severity.Error);
        }

        // Runs after the user-info block whether that block succeeded or not, so the first render
        // can already show the service status.
        await LoadAdminServiceStatusAsync();
    }

    /// <summary>
    /// Shared by initialization and by RunAdminServiceActionAsync after a successful start. A
    /// failure leaves the previous _adminServiceStatus in place.
    /// </summary>
    private async Task LoadAdminServiceStatusAsync()
    {
        try
        {
            var services = await Systemd.GetServicesAsync("melnevex-admin");
            // The query result is filtered to the exact unit name. If no entry matches, the status
            // becomes null and the alert is hidden.
            _adminServiceStatus = services.FirstOrDefault(s => s.Name == "melnevex-admin");
        }
        catch (Exception ex)
        {
            // Non-fatal: failing to refresh status shouldn't page the user with
            // an error toast.
            Logger.LogWarning(ex, "Failed to load melnevex-admin service status");
        }
    }

    [Inject] private IJSRuntime JS { get; set; } = default!;

    private void NavigateToCerts()
    {
        Navigation.NavigateTo("/settings/certificates");
    }

    /// <summary>
    /// Writes to the current browser's localStorage through JS interop. The unit is therefore per
    /// browser, not per account or server.
    /// </summary>
    private async Task SavePreferences()
    {
        try
        {
            // The key must match the one read in OnAfterRenderAsync, or the saved unit will not be
            // restored on the next visit.
            await JS.InvokeVoidAsync("localStorage.setItem", "melnevex_tempUnit", _tempUnit);
            Snackbar.Add("Preferences saved.", Severity.Success);
        }
        catch (Exception ex)
        {
            // Interop can fail, for example when the circuit is disconnected. Both the log and the
            // snackbar carry the exception message.
            Logger.LogError(ex, "[Settings] SavePreferences: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            Snackbar.Add("Could not save preferences: " + ex.Message, Severity.Error);
        }
    }

    private void ChangePassword()
    {
        Navigation.NavigateTo("/account/change-password");
    }

    private void GoToProfile()
    {
        Navigation.NavigateTo("/profile");
    }

    /// <summary>
    /// JS interop is only usable after the component has rendered interactively. The saved unit is
    /// therefore loaded here rather than in OnInitializedAsync.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_jsInteropDone)
        {
            // Set before the await so that a re-render caused by the StateHasChanged below cannot
            // start a second read.
            _jsInteropDone = true;
            try
            {
                var savedUnit = await JS.InvokeAsync<string?>("localStorage.getItem", "melnevex_tempUnit");
                // A null or empty stored value keeps the default "C".
                if (!string.IsNullOrEmpty(savedUnit))
                    _tempUnit = savedUnit;
                // OnAfterRenderAsync does not re-render on its own, so this call is needed to push
                // the restored unit into the select.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // JS interop not available during prerender, safe to ignore
                Logger.LogDebug(ex, "[Settings] OnAfterRenderAsync: localStorage read failed: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            }
        }
    }

    /// <summary>
    /// Success means the stats call returned without throwing. The stats content is not inspected.
    /// </summary>
    private async Task TestAgentConnection()
    {
        // ComponentBase renders once when the handler first awaits, so the spinner appears during
        // the call. It renders again after completion to show the chip.
        _testingAgent = true;
        try
        {
            var stats = await Agent.GetSystemStatsAsync();
            // A null result counts as disconnected, even though the call itself succeeded. That
            // case also gets its own warning toast.
            _agentStatus = stats != null;
            if (stats == null)
                Snackbar.Add("Agent reachable but returned no data.", Severity.Warning);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Settings] TestAgentConnection: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // An exception also sets the chip to Disconnected. The error goes to the shared error
            // handler instead of a snackbar.
            _agentStatus = false;
            ErrorHandler.Report("Agent connection failed", "Settings.TestAgentConnection", ex: ex);
        }
        finally
        {
            // Clearing the flag in finally re-enables the button on every path, including a thrown
            // exception.
            _testingAgent = false;
        }
    }

    /// <summary>
    /// The save is a read-modify-write of appsettings.json in the application's base directory. It
    /// is followed by a best-effort probe of the new issuer, and every outcome lands in
    /// _ssoTestResult for the alert.
    /// </summary>
    private async Task SaveSsoSettings()
    {
        _savingSso = true;
        // Clearing the previous result hides the old alert during the save.
        _ssoTestResult = null;

        try
        {
            var appDir = AppContext.BaseDirectory;
            var appSettingsPath = Path.Combine(appDir, "appsettings.json");

            // A missing file returns early with only a snackbar. The finally block still clears
            // _savingSso.
            if (!File.Exists(appSettingsPath))
            {
                Snackbar.Add("appsettings.json not found", Severity.Error);
                return;
            }

            var json = await File.ReadAllTextAsync(appSettingsPath);

            // JsonDocument.Parse with default options rejects comments and trailing commas. Such a
            // file throws into the outer catch before anything is written, leaving it unchanged.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            using var stream = new MemoryStream();

            // The document is rebuilt into a memory stream rather than edited in place. The whole
            // file is written back only after the new JSON is complete.
            using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();

                // Top-level properties are copied in their original order. The loop replaces an
                // existing SSO property; if the file has none, an SSO section is appended after
                // the loop.
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    if (property.NameEquals("SSO"))
                    {
                        writer.WritePropertyName("SSO");
                        // The SSO object is written fresh, so any other keys that were inside the
                        // old SSO section are dropped.
                        writer.WriteStartObject();
                        writer.WriteString("Authority", _ssoAuthority);
                        // For example an empty cookie domain gives {"Authority": "..."} with no
                        // CookieDomain key at all.
                        if (!string.IsNullOrWhiteSpace(_ssoCookieDomain))
                            writer.WriteString("CookieDomain", _ssoCookieDomain);
                        writer.WriteEndObject();
                    }
                    else
                    {
                        // Non-SSO properties are copied as they are, but the output is
                        // re-indented, so the file's original formatting is not preserved.
                        property.WriteTo(writer);
                    }
                }

                if (!doc.RootElement.TryGetProperty("SSO", out _))
                {
                    writer.WritePropertyName("SSO");
                    writer.WriteStartObject();
                    writer.WriteString("Authority", _ssoAuthority);
                    if (!string.IsNullOrWhiteSpace(_ssoCookieDomain))
                        writer.WriteString("CookieDomain", _ssoCookieDomain);
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
                // The writer must be flushed, and is then disposed at the end of the block, before
                // stream.ToArray reads the bytes; otherwise buffered output would be missing.
                writer.Flush();
            }

            var updatedJson = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // The write happens before the probe. The file is updated even when the new authority
            // turns out to be unreachable.
            await File.WriteAllTextAsync(appSettingsPath, updatedJson);

            // Probe the new authority URL so the operator finds out immediately
            // if the discovery document isn't reachable. The webapp restart
            // still has to happen for new tokens to validate correctly — that's
            // documented in the success message.
            try
            {
                // A fresh client with a 5-second timeout. A timeout surfaces as an exception and
                // is caught by the inner catch below.
                using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var probeUrl = _ssoAuthority.TrimEnd('/') + "/.well-known/openid-configuration";
                var response = await probe.GetAsync(probeUrl);
                // Any 2xx response counts as reachable. The body is not checked.
                if (response.IsSuccessStatusCode)
                {
                    _ssoTestResult = $"Saved. Discovery reachable at {probeUrl}";
                    _ssoTestOk = true;
                }
                else
                {
                    // For example a 404 from the issuer gives "Saved, but discovery returned HTTP
                    // 404."
                    _ssoTestResult = $"Saved, but discovery returned HTTP {(int)response.StatusCode}. Check authority URL.";
                    _ssoTestOk = false;
                }
            }
            catch (Exception probeEx)
            {
                // Probe failures never undo the save, so every message on this path starts with
                // "Saved".
                _ssoTestResult = $"Saved, but probe failed: {probeEx.Message}. Restart the admin console for changes to take effect.";
                _ssoTestOk = false;
            }

            // The toast reflects the probe outcome. Warnings send the user to the alert drawn
            // under the SSO buttons.
            Snackbar.Add(_ssoTestOk
                ? "SSO settings saved. Restart may be required."
                : "SSO settings saved with warnings — see alert below.",
                _ssoTestOk ? Severity.Success : Severity.Warning);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Failed to save SSO settings: " + ex.Message, Severity.Error);
            // A read, parse or write failure shows the raw exception message in the alert with
            // error severity.
            _ssoTestResult = ex.Message;
            _ssoTestOk = false;
        }
        finally
        {
            _savingSso = false;
        }
    }

    /// <summary>
    /// Start does not pass disconnectExpected, so after success the service status is reloaded and
    /// shown.
    /// </summary>
    private async Task OnStartAdminClick()
    {
        await RunAdminServiceActionAsync(
            action: "start",
            title: "Start MelneVex Admin?",
            message: "Type 'start' to start the melnevex-admin service.",
            confirmText: "start",
            execute: (svc, ct) => Systemd.StartServiceAsync(svc),
            successMessage: "MelneVex Admin service started.",
            errorMessage: "Failed to start MelneVex Admin service");
    }

    /// <summary>
    /// Restart and stop pass disconnectExpected, because the action targets the service that serves
    /// this page and the connection may drop.
    /// </summary>
    private async Task OnRestartAdminClick()
    {
        await RunAdminServiceActionAsync(
            action: "restart",
            title: "Restart MelneVex Admin?",
            message: "Restarting will disconnect this web console for a few seconds. Type 'restart' to confirm.",
            confirmText: "restart",
            execute: (svc, ct) => Systemd.RestartServiceAsync(svc),
            successMessage: "MelneVex Admin service is restarting. Please wait...",
            errorMessage: "Failed to restart MelneVex Admin service",
            disconnectExpected: true);
    }

    private async Task OnStopAdminClick()
    {
        await RunAdminServiceActionAsync(
            action: "stop",
            title: "Stop MelneVex Admin?",
            message: "Stopping the service will make this web console unavailable until it is started again. Type 'stop' to confirm.",
            confirmText: "stop",
            execute: (svc, ct) => Systemd.StopServiceAsync(svc),
            successMessage: "MelneVex Admin service is stopping. You will be disconnected.",
            errorMessage: "Failed to stop MelneVex Admin service",
            disconnectExpected: true);
    }

    /// <summary>
    /// Shows a ConfirmDialog that requires the typed confirmation text, then runs the given systemd
    /// action on "melnevex-admin" under the shared busy flag. It reports failures through the error
    /// handler.
    /// </summary>
    private async Task RunAdminServiceActionAsync(
        string action,
        string title,
        string message,
        string confirmText,
        Func<string, CancellationToken, Task<CommandResult>> execute,
        string successMessage,
        string errorMessage,
        bool disconnectExpected = false)
    {
        var parameters = new DialogParameters
        {
            { "Message", message },
            { "ConfirmText", confirmText },
        };
        var dialog = await DialogService.ShowAsync<ConfirmDialog>(title, parameters);
        var result = await dialog.Result;
        // Only a dialog result whose data is exactly true proceeds. Cancel, close or any other
        // value returns without touching the busy flag.
        if (result?.Data is not true) return;

        _adminOpInProgress = true;
        try
        {
            // The message is shown before the command runs, so the user sees it even when a
            // restart or stop cuts the connection before a reply arrives.
            Snackbar.Add(successMessage, Severity.Info);

            // A default token is passed, so the command itself cannot be cancelled from here.
            var commandResult = await execute("melnevex-admin", default);
            if (!commandResult.IsSuccess)
            {
                // A non-success result reports trimmed standard error under a context such as
                // "Settings.restart" and skips the status reload.
                ErrorHandler.Report(errorMessage, $"Settings.{action}", commandResult.StandardError.Trim());
                return;
            }

            // Expected to land on a broken page when we restart/stop the
            // admin service itself — the in-flight HTTP/SignalR connection
            // is severed. Nothing more to do here.
            if (disconnectExpected) return;

            // Refresh the service-status card so the operator sees the new
            // state without needing to reload the whole page.
            Snackbar.Add(successMessage, Severity.Success);
            await LoadAdminServiceStatusAsync();
        }
        catch (Exception ex)
        {
            ErrorHandler.Report(errorMessage, $"Settings.{action}", ex: ex);
        }
        finally
        {
            // Cleared in finally so the buttons re-enable after failure, exceptions and both early
            // returns.
            _adminOpInProgress = false;
        }
    }

    /// <summary>
    /// forceLoad makes the browser do a full request to the logout route instead of client-side
    /// navigation inside the running circuit.
    /// </summary>
    private void Logout()
    {
        Navigation.NavigateTo("/account/logout", forceLoad: true);
    }

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// A view model filled from claims in OnInitializedAsync. Properties default to empty strings,
    /// and the avatar reads the first character of Username.
    /// </summary>
    private class UserInfo
    {
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        public string Role { get; set; } = "";
    }
}
