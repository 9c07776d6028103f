/*
 * Renders a page for the signed-in user's security-key credentials, shown only for the
 * Professional edition, where the user can list, add and delete keys. On initialization the user
 * id is read from the "sub" claim and the list is loaded through a MediatR query. The markup is
 * built by hand with RenderTreeBuilder from the component's private fields, so each field change
 * shows up on the next render. Registration has two steps: StartRegistration gets a challenge from
 * the WebAuthn service, has the browser's authenticator create the key and opens the name dialog,
 * then CompleteRegistration sends the name with the pending values and reloads the list. Deletion
 * sends a MediatR command and reloads on success. Every failure is logged and shown in the error
 * alert, and busy flags disable the matching buttons while a call runs.
 */
using System.Text.Json;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.WebAuthn.Commands;
using MelneVex.Identity.Application.WebAuthn.DTOs;
using MelneVex.Identity.Application.WebAuthn.Queries;
using BradeTro.Web.Services.Portal;
using BradeTro.Web.Components.Identity;
using MelneVex.Platform.Services.Services;
using MelneVex.Identity.Domain.Licensing;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Pages.Account;

/// <summary>
/// The attribute makes the route require an authenticated user; the edition check happens later, at
/// render time, inside LicenseGate.
/// </summary>
[Authorize]
[Route("/account/security-keys")]
public class SecurityKeys : ComponentBase
{
    [Inject] private ILicenseService LicenseService { get; set; } = default!;
    [Inject] private IWebAuthnService WebAuthnService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISender Sender { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILogger<SecurityKeys> Logger { get; set; } = default!;


    /// <summary>
    /// Rows of the keys table. LoadCredentials replaces the whole list, and an empty list switches
    /// the panel to the no-keys message instead of the table.
    /// </summary>
    private List<WebAuthnCredentialDto> _credentials = new();
    /// <summary>
    /// The error and success messages each show an alert only while they are non-null, and the
    /// alert's close icon sets them back to null.
    /// </summary>
    private string? _errorMessage;
    private string? _successMessage;
    /// <summary>
    /// True while either registration step is waiting on the service. It disables the toolbar
    /// button and the dialog's Register button, and it adds a spinner to both.
    /// </summary>
    private bool _isRegistering = false;
    /// <summary>
    /// One flag covers every row, so while any delete is running all delete buttons are disabled.
    /// </summary>
    private bool _isDeleting = false;
    /// <summary>
    /// Bound both ways to the dialog's Visible parameter, so the dialog closing itself also updates
    /// this field.
    /// </summary>
    private bool _showNameDialog = false;
    /// <summary>
    /// Bound to the dialog's text field. StartRegistration clears it, and CompleteRegistration
    /// rejects it when empty or whitespace.
    /// </summary>
    private string _newKeyName = "";

    // WebAuthn state
    private string? _pendingChallenge;
    /// <summary>
    /// The pending values live only from StartRegistration until the dialog is cancelled or
    /// CompleteRegistration finishes, and both of those paths reset them to null.
    /// </summary>
    private string? _pendingAttestationResponse;
    /// <summary>
    /// Stays Guid.Empty when the "sub" claim is missing or is not a GUID, and in that case no
    /// credentials are loaded.
    /// </summary>
    private Guid _currentUserId;

    /// <summary>
    /// Writes the page title, then wraps the rest of the page in LicenseGate with Professional as
    /// the required edition. Sequence numbers are fixed literals that Blazor uses to match frames
    /// between renders. They are unique across the component and rise in source order, so the gaps
    /// here (53 to 157, 161 to 195) are the ranges used by the panel and dialog methods.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["SecurityKeys"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenComponent<LicenseGate>(5);
        builder.AddComponentParameter(6, "RequiredEdition", ProductEdition.BusinessPro);
        // Passing RenderPageContent as ChildContent means the page body is rendered only inside
        // the gate.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderPageContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out a centred column of at most 800px: a header with a back button, the description,
    /// optional alerts, the keys panel and the help panel. The name dialog comes after the column's
    /// closing tag.
    /// </summary>
    private void RenderPageContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "window-page");
        builder.AddAttribute(10, "style", "max-width: 800px; margin: 0 auto;");

        // Header with back link and title
        builder.OpenComponent<MudStack>(11);
        builder.AddComponentParameter(12, "Row", true);
        builder.AddComponentParameter(13, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(14, "Spacing", 2);
        builder.AddComponentParameter(15, "Class", "mb-2");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudIconButton>(17);
            header.AddComponentParameter(18, "Icon", Icons.Material.Filled.ArrowBack);
            // The back arrow is a plain link to the profile page; no handler runs.
            header.AddComponentParameter(19, "Href", "/account/profile");
            header.AddComponentParameter(20, "Size", Size.Small);
            header.CloseComponent();
            header.AddMarkupContent(21, "\n            ");
            header.OpenComponent<MudText>(22);
            header.AddComponentParameter(23, "Typo", Typo.h4);
            header.AddAttribute(24, "ChildContent", (RenderFragment)(heading =>
            {
                heading.OpenComponent<MudIcon>(25);
                heading.AddComponentParameter(26, "Icon", Icons.Material.Filled.Usb);
                heading.AddComponentParameter(27, "Class", "mr-2");
                heading.CloseComponent();
                heading.AddMarkupContent(28, "\n                ");
                heading.AddContent(29, Loc["SecurityKeys"]);
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n        ");

        builder.OpenComponent<MudText>(31);
        builder.AddComponentParameter(32, "Typo", Typo.body2);
        builder.AddComponentParameter(33, "Color", Color.Default);
        builder.AddComponentParameter(34, "Class", "mb-4");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, Loc["SecurityKeysDesc"])));
        builder.CloseComponent();

        // The alert is added only while a message is set, so clearing the field on close removes
        // it on the next render.
        if (_errorMessage != null)
        {
            builder.OpenComponent<MudAlert>(37);
            builder.AddComponentParameter(38, "Severity", Severity.Error);
            builder.AddComponentParameter(39, "Class", "mb-3");
            builder.AddComponentParameter(40, "ShowCloseIcon", true);
            // The callback is created with this component as receiver, so after the lambda clears
            // the message the component re-renders and the alert disappears.
            builder.AddComponentParameter(41, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => { _errorMessage = null; }));
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(alert => alert.AddContent(43, _errorMessage)));
            builder.CloseComponent();
        }

        if (_successMessage != null)
        {
            builder.OpenComponent<MudAlert>(44);
            builder.AddComponentParameter(45, "Severity", Severity.Success);
            builder.AddComponentParameter(46, "Class", "mb-3");
            builder.AddComponentParameter(47, "ShowCloseIcon", true);
            builder.AddComponentParameter(48, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => { _successMessage = null; }));
            builder.AddAttribute(49, "ChildContent", (RenderFragment)(alert => alert.AddContent(50, _successMessage)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudPaper>(51);
        builder.AddComponentParameter(52, "Elevation", 2);
        builder.AddAttribute(53, "ChildContent", (RenderFragment)RenderKeysPanel);
        builder.CloseComponent();
        // 157 continues past the range 54 to 156 that RenderKeysPanel uses inside the first paper.
        builder.AddMarkupContent(157, "\n\n        ");

        builder.OpenComponent<MudPaper>(158);
        builder.AddComponentParameter(159, "Elevation", 2);
        builder.AddComponentParameter(160, "Class", "mt-4 pa-4");
        builder.AddAttribute(161, "ChildContent", (RenderFragment)RenderHelpPanel);
        builder.CloseComponent();

        builder.CloseElement();
        builder.AddMarkupContent(195, "\n\n    ");

        // The dialog is always in the tree; _showNameDialog alone decides whether it is visible.
        RenderNameDialog(builder);
    }

    /// <summary>
    /// Builds the toolbar with the register button and a divider, then either the empty-state
    /// message or the table, depending on _credentials.Count.
    /// </summary>
    private void RenderKeysPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudToolBar>(54);
        builder.AddComponentParameter(55, "Dense", true);
        builder.AddComponentParameter(56, "DisableGutters", "true");
        builder.AddComponentParameter(57, "Class", "px-4");
        builder.AddAttribute(58, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudIcon>(59);
            toolbar.AddComponentParameter(60, "Icon", Icons.Material.Filled.Key);
            toolbar.AddComponentParameter(61, "Class", "mr-2");
            toolbar.CloseComponent();
            toolbar.AddMarkupContent(62, "\n                ");
            toolbar.OpenComponent<MudText>(63);
            toolbar.AddComponentParameter(64, "Typo", Typo.subtitle1);
            toolbar.AddAttribute(65, "ChildContent", (RenderFragment)(text => text.AddContent(66, Loc["RegisteredKeys"])));
            toolbar.CloseComponent();
            toolbar.AddMarkupContent(67, "\n                ");
            toolbar.OpenComponent<MudSpacer>(68);
            toolbar.CloseComponent();
            toolbar.AddMarkupContent(69, "\n                ");
            toolbar.OpenComponent<MudButton>(70);
            toolbar.AddComponentParameter(71, "Variant", Variant.Filled);
            toolbar.AddComponentParameter(72, "Color", Color.Primary);
            toolbar.AddComponentParameter(73, "Size", Size.Small);
            // Runs StartRegistration through an EventCallback. The component re-renders when the
            // handler starts and again when its task ends, which is how the dialog appears after
            // the challenge arrives.
            toolbar.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRegistration));
            toolbar.AddComponentParameter(75, "Disabled", _isRegistering);
            toolbar.AddComponentParameter(76, "StartIcon", Icons.Material.Filled.Add);
            toolbar.AddAttribute(77, "ChildContent", (RenderFragment)(button =>
            {
                // The early return means that while registering, the button shows only the spinner
                // and the "Registering" label, not the "RegisterNewKey" text.
                if (_isRegistering)
                {
                    button.OpenComponent<MudProgressCircular>(78);
                    button.AddComponentParameter(79, "Size", Size.Small);
                    button.AddComponentParameter(80, "Indeterminate", true);
                    button.AddComponentParameter(81, "Class", "mr-1");
                    button.CloseComponent();
                    button.AddContent(82, Loc["Registering"]);
                    return;
                }
                button.AddContent(83, Loc["RegisterNewKey"]);
            }));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(84, "\n            ");
        builder.OpenComponent<MudDivider>(85);
        builder.CloseComponent();

        // With no credentials the method returns here, so the table is not created at all.
        if (_credentials.Count == 0)
        {
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "pa-6 text-center");
            builder.OpenComponent<MudIcon>(88);
            builder.AddComponentParameter(89, "Icon", Icons.Material.Filled.Info);
            builder.AddComponentParameter(90, "Color", Color.Default);
            builder.CloseComponent();
            builder.AddMarkupContent(91, "\n                    ");
            builder.OpenComponent<MudText>(92);
            builder.AddComponentParameter(93, "Typo", Typo.body2);
            builder.AddComponentParameter(94, "Color", Color.Default);
            builder.AddComponentParameter(95, "Class", "mt-2");
            builder.AddAttribute(96, "ChildContent", (RenderFragment)(text => text.AddContent(97, Loc["NoSecurityKeys"])));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<MudTable<WebAuthnCredentialDto>>(98);
        // _credentials is reassigned rather than changed in place by LoadCredentials, so the table
        // receives the new list as its Items on the next render.
        builder.AddComponentParameter(99, "Items", (IEnumerable<WebAuthnCredentialDto>)_credentials);
        builder.AddComponentParameter(100, "Dense", true);
        builder.AddComponentParameter(101, "Hover", true);
        builder.AddComponentParameter(102, "Elevation", 0);
        builder.AddAttribute(103, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(104);
            header.AddAttribute(105, "ChildContent", (RenderFragment)(cell => cell.AddContent(106, Loc["KeyName"])));
            header.CloseComponent();
            header.AddMarkupContent(107, "\n                        ");
            header.OpenComponent<MudTh>(108);
            header.AddAttribute(109, "ChildContent", (RenderFragment)(cell => cell.AddContent(110, Loc["Created"])));
            header.CloseComponent();
            header.AddMarkupContent(111, "\n                        ");
            header.OpenComponent<MudTh>(112);
            header.AddAttribute(113, "ChildContent", (RenderFragment)(cell => cell.AddContent(114, Loc["LastUsed"])));
            header.CloseComponent();
            header.AddMarkupContent(115, "\n                        ");
            // This header cell has no content; it sits above the delete-button column.
            header.OpenComponent<MudTh>(116);
            header.CloseComponent();
        }));
        // For each item the table asks for a row fragment. The lambda hands that item to
        // RenderCredentialRow, so every row's handlers close over their own credential.
        builder.AddAttribute(117, "RowTemplate", (RenderFragment<WebAuthnCredentialDto>)(credential => row => RenderCredentialRow(row, credential)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits four cells in the same order as the header: name, created, last used, and a
    /// right-aligned delete button.
    /// </summary>
    private void RenderCredentialRow(RenderTreeBuilder row, WebAuthnCredentialDto credential)
    {
        row.OpenComponent<MudTd>(118);
        row.AddAttribute(119, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudStack>(120);
            cell.AddComponentParameter(121, "Row", true);
            cell.AddComponentParameter(122, "AlignItems", (AlignItems?)AlignItems.Center);
            cell.AddComponentParameter(123, "Spacing", 2);
            cell.AddAttribute(124, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(125);
                stack.AddComponentParameter(126, "Icon", Icons.Material.Filled.Usb);
                stack.AddComponentParameter(127, "Size", Size.Small);
                stack.AddComponentParameter(128, "Color", Color.Primary);
                stack.CloseComponent();
                stack.AddMarkupContent(129, "\n                                ");
                stack.OpenComponent<MudText>(130);
                // A credential with a null Name is shown with the localized UnnamedKey text.
                stack.AddAttribute(131, "ChildContent", (RenderFragment)(text => text.AddContent(132, credential.Name ?? Loc["UnnamedKey"])));
                stack.CloseComponent();
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();
        row.AddMarkupContent(133, "\n                        ");

        row.OpenComponent<MudTd>(134);
        row.AddAttribute(135, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(136);
            cell.AddComponentParameter(137, "Typo", Typo.caption);
            // ToLocalTime uses the time zone of the process running the component, and "g" is the
            // current culture's short date plus short time pattern.
            cell.AddAttribute(138, "ChildContent", (RenderFragment)(text => text.AddContent(139, credential.CreatedAt.ToLocalTime().ToString("g"))));
            cell.CloseComponent();
        }));
        row.CloseComponent();
        row.AddMarkupContent(140, "\n                        ");

        row.OpenComponent<MudTd>(141);
        row.AddAttribute(142, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(143);
            cell.AddComponentParameter(144, "Typo", Typo.caption);
            // A key that has never been used has a null LastUsedAt and shows a dash.
            cell.AddAttribute(145, "ChildContent", (RenderFragment)(text => text.AddContent(146, credential.LastUsedAt?.ToLocalTime().ToString("g") ?? "—")));
            cell.CloseComponent();
        }));
        row.CloseComponent();
        row.AddMarkupContent(147, "\n                        ");

        row.OpenComponent<MudTd>(148);
        row.AddComponentParameter(149, "Style", "text-align: right;");
        row.AddAttribute(150, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudIconButton>(151);
            cell.AddComponentParameter(152, "Icon", Icons.Material.Filled.Delete);
            cell.AddComponentParameter(153, "Size", Size.Small);
            cell.AddComponentParameter(154, "Color", Color.Error);
            // The lambda captures this row's credential, so a click deletes exactly that Id.
            cell.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCredential(credential.Id)));
            cell.AddComponentParameter(156, "Disabled", _isDeleting);
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }

    /// <summary>
    /// Static help content: a heading and three list items taken from the localizer, with no
    /// dependence on component state.
    /// </summary>
    private void RenderHelpPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(162);
        builder.AddComponentParameter(163, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(164, "Class", "mb-2");
        builder.AddAttribute(165, "ChildContent", (RenderFragment)(heading =>
        {
            heading.OpenComponent<MudIcon>(166);
            heading.AddComponentParameter(167, "Icon", Icons.Material.Filled.Info);
            heading.AddComponentParameter(168, "Size", Size.Small);
            heading.AddComponentParameter(169, "Class", "mr-2");
            heading.CloseComponent();
            heading.AddMarkupContent(170, "\n                ");
            heading.AddContent(171, Loc["HowSecurityKeysWork"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(172, "\n            ");

        builder.OpenComponent<MudList<string>>(173);
        builder.AddComponentParameter(174, "Dense", true);
        builder.AddComponentParameter(175, "DisableGutters", "true");
        builder.AddComponentParameter(176, "DisablePadding", "true");
        builder.AddAttribute(177, "ChildContent", (RenderFragment)(list =>
        {
            list.OpenComponent<MudListItem<string>>(178);
            list.AddComponentParameter(179, "Icon", Icons.Material.Filled.FiberManualRecord);
            list.AddComponentParameter(180, "IconSize", Size.Small);
            list.AddAttribute(181, "ChildContent", (RenderFragment)(item => item.AddContent(182, Loc["SecurityKeyStep1"])));
            list.CloseComponent();
            list.AddMarkupContent(183, "\n                ");
            list.OpenComponent<MudListItem<string>>(184);
            list.AddComponentParameter(185, "Icon", Icons.Material.Filled.FiberManualRecord);
            list.AddComponentParameter(186, "IconSize", Size.Small);
            list.AddAttribute(187, "ChildContent", (RenderFragment)(item => item.AddContent(188, Loc["SecurityKeyStep2"])));
            list.CloseComponent();
            list.AddMarkupContent(189, "\n                ");
            list.OpenComponent<MudListItem<string>>(190);
            list.AddComponentParameter(191, "Icon", Icons.Material.Filled.FiberManualRecord);
            list.AddComponentParameter(192, "IconSize", Size.Small);
            list.AddAttribute(193, "ChildContent", (RenderFragment)(item => item.AddContent(194, Loc["SecurityKeyStep3"])));
            list.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the name dialog: an icon title, one text field bound to _newKeyName, and Cancel and
    /// Register actions.
    /// </summary>
    private void RenderNameDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(196);
        builder.AddComponentParameter(197, "Visible", _showNameDialog);
        // Keeps _showNameDialog in step when MudDialog changes its own visibility.
        builder.AddComponentParameter(198, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _showNameDialog = value; }));
        builder.AddAttribute(199, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(200);
            title.AddComponentParameter(201, "Typo", Typo.h6);
            title.AddAttribute(202, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenComponent<MudIcon>(203);
                text.AddComponentParameter(204, "Icon", Icons.Material.Filled.DriveFileRenameOutline);
                text.AddComponentParameter(205, "Class", "mr-2");
                text.CloseComponent();
                text.AddMarkupContent(206, "\n                ");
                text.AddContent(207, Loc["NameYourKey"]);
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(208, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(209);
            content.AddComponentParameter(210, "Label", (string)Loc["KeyName"]);
            content.AddComponentParameter(211, "Variant", Variant.Outlined);
            content.AddComponentParameter(212, "Margin", Margin.Dense);
            // Required only marks the field in the UI; the check that actually blocks an empty
            // name is in CompleteRegistration.
            content.AddComponentParameter(213, "Required", true);
            content.AddComponentParameter(214, "Placeholder", (string)Loc["EgYubiKey"]);
            content.AddComponentParameter(215, "Adornment", Adornment.Start);
            content.AddComponentParameter(216, "AdornmentIcon", Icons.Material.Filled.Usb);
            content.AddComponentParameter(217, "Value", _newKeyName);
            // Each edit writes straight into _newKeyName, which CompleteRegistration reads when
            // Register is clicked.
            content.AddComponentParameter(218, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newKeyName = value; }));
            content.CloseComponent();
        }));
        builder.AddAttribute(219, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(220);
            // Cancel closes the dialog and drops the pending registration values.
            actions.AddComponentParameter(221, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRegistration));
            actions.AddAttribute(222, "ChildContent", (RenderFragment)(button => button.AddContent(223, Loc["Cancel"])));
            actions.CloseComponent();
            actions.AddMarkupContent(224, "\n            ");
            actions.OpenComponent<MudButton>(225);
            actions.AddComponentParameter(226, "Color", Color.Primary);
            actions.AddComponentParameter(227, "Variant", Variant.Filled);
            actions.AddComponentParameter(228, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CompleteRegistration));
            // Disabled while a registration call is running, which blocks a second submit.
            actions.AddComponentParameter(229, "Disabled", _isRegistering);
            actions.AddAttribute(230, "ChildContent", (RenderFragment)(button =>
            {
                // Unlike the toolbar button, this one keeps its "Register" label and adds the
                // spinner in front of it.
                if (_isRegistering)
                {
                    button.OpenComponent<MudProgressCircular>(231);
                    button.AddComponentParameter(232, "Size", Size.Small);
                    button.AddComponentParameter(233, "Indeterminate", true);
                    button.AddComponentParameter(234, "Class", "mr-1");
                    button.CloseComponent();
                }
                button.AddContent(235, Loc["Register"]);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once when the page is set up. It resolves the user and loads the list before the first
    /// full render completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthState.GetAuthenticationStateAsync();
        // The user id must be a GUID in the "sub" claim. If it is absent or unparsable, nothing
        // loads and the page shows the no-keys message.
        var userIdClaim = authState.User.FindFirst("sub");
        if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out var userId))
        {
            _currentUserId = userId;
            await LoadCredentials();
        }
    }

    /// <summary>
    /// Fetches the user's credentials with GetWebAuthnCredentialsQuery. On failure the previous
    /// list stays in place and the exception message becomes the error alert.
    /// </summary>
    private async Task LoadCredentials()
    {
        try
        {
            var credentials = await Sender.Send(new GetWebAuthnCredentialsQuery(_currentUserId));
            _credentials = credentials.ToList();
        }
        catch (Exception ex)
        {
// The log is structured with the exception type and message as named properties, under a page
// prefix for searching.
Logger.LogError(ex, "[Account.SecurityKeys] LoadCredentials: {ExType}: {ExMessage}",ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// First registration step. It asks the service for a challenge, stores it, has the browser's
    /// authenticator create the key from the options, and opens the dialog with an empty name.
    /// </summary>
    private async Task StartRegistration()
    {
        _isRegistering = true;
        // Clearing the old error here keeps a previous failure from showing beside a new attempt.
        _errorMessage = null;

        try
        {
            var authState = await AuthState.GetAuthenticationStateAsync();
            // A missing "name" claim gives an empty username, and a missing "FullName" claim falls
            // back to that username; for example, with only name "user1", both values are "user1".
            var username = authState.User.FindFirst("name")?.Value ?? "";
            var displayName = authState.User.FindFirst("FullName")?.Value ?? username;

            // The challenge is stored for the completion step; the options go to the browser.
            var result = await WebAuthnService.BeginRegistrationAsync(_currentUserId, username, displayName);
            _pendingChallenge = result.Challenge;
            // The browser turns the options JSON into its create options, the authenticator makes
            // the key, and the credential's JSON form is the attestation sent on Register.
            await using var options = await JS.InvokeAsync<IJSObjectReference>("PublicKeyCredential.parseCreationOptionsFromJSON", JsonSerializer.Deserialize<JsonElement>(result.OptionsJson));
            await using var credential = await JS.InvokeAsync<IJSObjectReference>("navigator.credentials.create", new { publicKey = options });
            _pendingAttestationResponse = (await credential.InvokeAsync<JsonElement>("toJSON")).GetRawText();

            // Show dialog for key name
            _showNameDialog = true;
            // The name is cleared for each attempt, so the dialog never opens with a previous
            // key's name.
            _newKeyName = "";
        }
        catch (Exception ex)
        {
Logger.LogError(ex, "[Account.SecurityKeys] StartRegistration: {ExType}: {ExMessage}",ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the toolbar button is enabled again. On success
            // the dialog stays open.
            _isRegistering = false;
        }
    }

    /// <summary>
    /// Closes the dialog without calling the service. It clears the pending values, so the next
    /// attempt needs a new StartRegistration.
    /// </summary>
    private void CancelRegistration()
    {
        _showNameDialog = false;
        _pendingChallenge = null;
        _pendingAttestationResponse = null;
    }

    /// <summary>
    /// Second registration step. It validates the name, closes the dialog, sends the name with the
    /// pending values to the service, and shows the outcome.
    /// </summary>
    private async Task CompleteRegistration()
    {
        // An empty or whitespace name sets an error and returns. The dialog stays open because
        // _showNameDialog is not touched on this path.
        if (string.IsNullOrWhiteSpace(_newKeyName))
        {
            _errorMessage = Loc["KeyNameRequired"];
            return;
        }

        _isRegistering = true;
        // The dialog closes before the service call, so any failure appears as the page's error
        // alert rather than inside the dialog.
        _showNameDialog = false;

        try
        {
            // Null pending values are sent as empty strings, because the service call takes
            // non-null strings here.
            var result = await WebAuthnService.CompleteRegistrationAsync(
                _currentUserId,
                _newKeyName,
                _pendingAttestationResponse ?? "",
                _pendingChallenge ?? "");

            // On success the list is reloaded so the new key appears. On failure the service's own
            // message is shown, or the localized RegistrationFailed text when that message is
            // null.
            if (result.Success)
            {
                _successMessage = Loc["SecurityKeyRegistered"];
                await LoadCredentials();
            }
            else
            {
                _errorMessage = result.ErrorMessage ?? Loc["RegistrationFailed"];
            }
        }
        catch (Exception ex)
        {
Logger.LogError(ex, "[Account.SecurityKeys] CompleteRegistration: {ExType}: {ExMessage}",ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs whatever the outcome: it re-enables the buttons and drops the pending values,
            // so a retry must start again from StartRegistration.
            _isRegistering = false;
            _pendingChallenge = null;
            _pendingAttestationResponse = null;
        }
    }

    /// <summary>
    /// Deletes one credential with a MediatR command and reloads the list only when the command
    /// reports success.
    /// </summary>
    private async Task DeleteCredential(Guid credentialId)
    {
        _isDeleting = true;

        try
        {
            // The command returns a bool; false gives the localized DeleteFailed error with no
            // exception and no log entry.
            var result = await Sender.Send(new DeleteWebAuthnCredentialCommand(credentialId));
            if (result)
            {
                _successMessage = Loc["SecurityKeyDeleted"];
                // Reloading instead of removing the row locally keeps the table matching what the
                // query returns.
                await LoadCredentials();
            }
            else
            {
                _errorMessage = Loc["DeleteFailed"];
            }
        }
        catch (Exception ex)
        {
Logger.LogError(ex, "[Account.SecurityKeys] DeleteCredential: {ExType}: {ExMessage}",ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on every path, so the delete buttons are enabled again even after a failure.
            _isDeleting = false;
        }
    }
}
