/*
 * Renders a role-creation page entirely in code through the Blazor render tree. The page has a
 * header with a back link and breadcrumbs, a form card and a sample card. On first load it fills a
 * client list from deployed applications that have single sign-on. The form edits one
 * CreateRoleModel, and a text filter narrows the client dropdown on each render. On submit it
 * validates the form, sends a CreateRoleCommand through MediatR, and on success goes to the new
 * role's user page; on failure it keeps the user on the page and shows the exception message above
 * the form.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Identity;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Pages.Identity.Roles;
[Route("/admin/roles/create")]
[Authorize(Policy = "RolesManage")]
public class Create : ComponentBase
{
    /// <summary>
    /// SVG path markup passed as the icon of the form card's header avatar in BuildFormCard.
    /// </summary>
    const string PeopleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.330-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.970 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>";

    /// <summary>
    /// The single object every form field reads from and writes to through its ValueChanged
    /// callback; HandleSubmit builds the command from its current values.
    /// </summary>
    CreateRoleModel _model = new();
    /// <summary>
    /// Assigned by the reference capture in BuildForm during the first render, so it is only usable
    /// from event handlers such as HandleSubmit, which run after rendering.
    /// </summary>
    MudForm _form = default!;
    /// <summary>
    /// Kept in step with the form by its IsValidChanged callback; HandleSubmit reads it after
    /// asking the form to validate.
    /// </summary>
    bool _isFormValid;
    /// <summary>
    /// True only while HandleSubmit is awaiting the send; it disables the button and swaps its
    /// content for a spinner.
    /// </summary>
    bool _isSubmitting;
    /// <summary>
    /// Null hides the error alert; HandleSubmit clears it before each attempt and sets it to the
    /// exception message on failure.
    /// </summary>
    string? _errorMessage;

    // Client browsing support for choosing the target client
    List<ClientOption> _clients = [];
    /// <summary>
    /// Bound to the filter text field with Immediate on, so each keystroke re-renders and
    /// FilteredClients recomputes the dropdown items.
    /// </summary>
    string _clientFilter = string.Empty;

    /// <summary>
    /// The last crumb has no link and is passed true for its disabled flag, marking the current
    /// page.
    /// </summary>
    List<BreadcrumbItem> _breadcrumbs =
    [
        new("Home", "/"),
        new("Roles", "/admin/roles"),
        new("Create", null, true)
    ];

    [Inject] private IAppInstanceRepository AppInstances { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;
    [Inject] private ToastService ToastService { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILogger<Create> Logger { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISender Sender { get; set; } = default!;

    /// <summary>
    /// Read from the query string, e.g. /admin/roles/create?returnUrl=/admin/clients/5, and only
    /// used after IsLocalUrl approves it.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// Any value IsLocalUrl rejects, including null, falls back to the roles list, so the back
    /// button only ever points at a path on this site.
    /// </summary>
    string BackHref => IsLocalUrl(ReturnUrl) ? ReturnUrl! : "/admin/roles";

    private static bool IsLocalUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url[0] != '/') return false;
        // Rejects values carrying control characters such as tab or newline anywhere in the
        // string.
        if (url.Any(char.IsControl)) return false;
        // A second slash or backslash would make the browser read the rest as a host name, so only
        // a lone "/" or a path whose second character is something else is allowed.
        return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
    }

    /// <summary>
    /// Sequence numbers given to the builder are fixed literals so Blazor can diff renders by
    /// source position; each nested RenderFragment gets its own builder, so numbers only need to be
    /// unique and constant within one builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Localizer["CreateRole"].Value);
            title.AddContent(3, " - MelneVex Control Center");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(10);
            header.AddComponentParameter(11, "Row", true);
            header.AddComponentParameter(12, "AlignItems", (AlignItems?)AlignItems.Center);
            header.AddComponentParameter(13, "Spacing", 2);
            header.AddAttribute(14, "ChildContent", (RenderFragment)(nav =>
            {
                nav.OpenComponent<MudIconButton>(15);
                nav.AddComponentParameter(16, "Icon", Icons.Material.Filled.ArrowBack);
                nav.AddComponentParameter(17, "Href", BackHref);
                nav.AddComponentParameter(18, "Title", Localizer["Back"].Value);
                nav.CloseComponent();

                nav.OpenComponent<MudBreadcrumbs>(19);
                nav.AddComponentParameter(20, "Items", (IReadOnlyList<BreadcrumbItem>)_breadcrumbs);
                nav.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // Twelve-column grid: both cards take the full width on small screens; on large screens
        // the form takes 8 columns and the sample card 4.
        builder.OpenComponent<MudGrid>(21);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(23);
            grid.AddComponentParameter(24, "xs", 12);
            grid.AddComponentParameter(25, "lg", 8);
            grid.AddAttribute(26, "ChildContent", (RenderFragment)BuildFormCard);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(27);
            grid.AddComponentParameter(28, "xs", 12);
            grid.AddComponentParameter(29, "lg", 4);
            grid.AddAttribute(30, "ChildContent", (RenderFragment)BuildSampleCard);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by both cards; callers wrap the call in OpenRegion so this method's sequence numbers,
    /// starting at 0, do not collide with the caller's.
    /// </summary>
    private void BuildCardHeader(RenderTreeBuilder builder, Color color, string icon, string title)
    {
        builder.OpenComponent<MudCardHeader>(0);
        builder.AddAttribute(1, "CardHeaderAvatar", (RenderFragment)(avatar =>
        {
            avatar.OpenComponent<MudAvatar>(2);
            avatar.AddComponentParameter(3, "Color", color);
            avatar.AddComponentParameter(4, "Variant", Variant.Outlined);
            avatar.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudIcon>(6);
                content.AddComponentParameter(7, "Icon", icon);
                content.CloseComponent();
            }));
            avatar.CloseComponent();
        }));
        builder.AddAttribute(8, "CardHeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(9);
            header.AddComponentParameter(10, "Typo", Typo.h6);
            header.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, title)));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildFormCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            // The region gives BuildCardHeader a separate sequence space inside this card's
            // builder.
            card.OpenRegion(3);
            BuildCardHeader(card, Color.Primary, PeopleIcon, Localizer["CreateRole"].Value);
            card.CloseRegion();

            card.OpenComponent<MudCardContent>(4);
            card.AddAttribute(5, "ChildContent", (RenderFragment)BuildForm);
            card.CloseComponent();

            card.OpenComponent<MudCardActions>(6);
            card.AddAttribute(7, "ChildContent", (RenderFragment)BuildActions);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The error alert is emitted before the form and only while _errorMessage is set, so a failed
    /// submit shows the message above the fields on the next render.
    /// </summary>
    private void BuildForm(RenderTreeBuilder builder)
    {
        if (_errorMessage != null)
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Error);
            builder.AddComponentParameter(2, "Class", "mb-4");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(alert => alert.AddContent(4, _errorMessage)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudForm>(5);
        builder.AddComponentParameter(6, "Model", _model);
        // IsValid in, IsValidChanged out: the form reports its validity through the callback,
        // which is what HandleSubmit relies on after ValidateAsync.
        builder.AddComponentParameter(7, "IsValid", _isFormValid);
        builder.AddComponentParameter(8, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _isFormValid = value));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<MudTextField<string>>(10);
            form.AddComponentParameter(11, "Label", Localizer["RoleName"].Value);
            form.AddComponentParameter(12, "Required", true);
            form.AddComponentParameter(13, "RequiredError", "Role name is required");
            form.AddComponentParameter(14, "Variant", Variant.Outlined);
            form.AddComponentParameter(15, "Class", "mb-4");
            form.AddComponentParameter(16, "HelperText", Localizer["RoleNameFormat"].Value);
            form.AddComponentParameter(17, "Value", _model.Name);
            form.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Name = value));
            form.AddComponentParameter(56, "For", (Expression<Func<string>>)(() => _model.Name));
            form.CloseComponent();

            // This filter field has no model binding and no Required flag, so it never affects
            // form validity or the command sent.
            form.OpenComponent<MudTextField<string>>(19);
            form.AddComponentParameter(20, "Label", "Filter clients");
            form.AddComponentParameter(21, "Variant", Variant.Outlined);
            form.AddComponentParameter(22, "Adornment", Adornment.Start);
            form.AddComponentParameter(23, "AdornmentIcon", Icons.Material.Filled.Search);
            form.AddComponentParameter(24, "Immediate", true);
            form.AddComponentParameter(25, "Clearable", true);
            form.AddComponentParameter(26, "HelperText", "Type to filter the list below by display name or client id");
            form.AddComponentParameter(27, "Class", "mb-2");
            form.AddComponentParameter(28, "Value", _clientFilter);
            form.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _clientFilter = value));
            form.CloseComponent();

            // The chosen value lands in _model.ClientId; null means a global role, any other value
            // is the ClientId of an entry from _clients.
            form.OpenComponent<MudSelect<string>>(30);
            form.AddComponentParameter(31, "Label", "Client (Application)");
            form.AddComponentParameter(32, "Variant", Variant.Outlined);
            form.AddComponentParameter(33, "Class", "mb-4");
            form.AddComponentParameter(34, "HelperText", "Select a client to make this a client-scoped role. Leave empty for a global role.");
            form.AddComponentParameter(35, "Value", _model.ClientId);
            form.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.ClientId = value));
            form.AddAttribute(37, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<MudSelectItem<string>>(38);
                // A null item is listed first and always shown, whatever the filter, so the global
                // choice can always be picked.
                select.AddComponentParameter(39, "Value", (string?)null);
                select.AddAttribute(40, "ChildContent", (RenderFragment)(item => item.AddContent(41, "-- Global Role (no client) --")));
                select.CloseComponent();

                // Items are rebuilt from FilteredClients on every render, so the list follows
                // _clientFilter without any extra state.
                foreach (var client in FilteredClients)
                {
                    // Every client item shares sequence number 42 because they come from one loop
                    // position; Blazor tells them apart by order.
                    select.OpenComponent<MudSelectItem<string>>(42);
                    select.AddComponentParameter(43, "Value", client.ClientId);
                    select.AddAttribute(44, "ChildContent", (RenderFragment)(item =>
                    {
                        item.AddContent(45, client.DisplayName);
                        item.AddContent(46, " (");
                        item.AddContent(47, client.ClientId);
                        item.AddContent(48, ")");
                    }));
                    select.CloseComponent();
                }
            }));
            form.CloseComponent();

            form.OpenComponent<MudTextField<string>>(49);
            form.AddComponentParameter(50, "Label", Localizer["Description"].Value);
            form.AddComponentParameter(51, "Variant", Variant.Outlined);
            form.AddComponentParameter(52, "Lines", 2);
            form.AddComponentParameter(53, "Class", "mb-4");
            form.AddComponentParameter(54, "Value", _model.Description);
            form.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Description = value));
            form.AddComponentParameter(57, "For", (Expression<Func<string>>)(() => _model.Description));
            form.CloseComponent();
        }));
        // Captures the MudForm instance so HandleSubmit can call ValidateAsync on it.
        builder.AddComponentReferenceCapture(56, reference => _form = (MudForm)reference);
        builder.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSpacer>(0);
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(1);
        builder.AddComponentParameter(2, "Variant", Variant.Filled);
        builder.AddComponentParameter(3, "Color", Color.Primary);
        // The handler is bound to this component, so the page re-renders while HandleSubmit is
        // awaiting and again when it finishes; that is what shows and then clears the spinner.
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
        // Disabling the button while a send is running blocks a second click from sending another
        // CreateRoleCommand.
        builder.AddComponentParameter(5, "Disabled", _isSubmitting);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(button =>
        {
            if (_isSubmitting)
            {
                button.OpenComponent<MudProgressCircular>(7);
                button.AddComponentParameter(8, "Class", "ms-n1");
                button.AddComponentParameter(9, "Size", Size.Small);
                button.AddComponentParameter(10, "Indeterminate", true);
                button.CloseComponent();

                button.OpenComponent<MudText>(11);
                button.AddComponentParameter(12, "Class", "ms-2");
                button.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(14, Localizer["Creating"].Value);
                    text.AddContent(15, "...");
                }));
                button.CloseComponent();
                // While submitting, the normal icon and label are skipped so the button holds only
                // the spinner and the "Creating..." text.
                return;
            }

            button.OpenComponent<MudIcon>(16);
            button.AddComponentParameter(17, "Icon", Icons.Material.Filled.Check);
            button.AddComponentParameter(18, "Class", "mr-1");
            button.CloseComponent();

            button.OpenComponent<MudText>(19);
            button.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, Localizer["CreateRole"].Value)));
            button.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static help panel with example role names and client values; it reads no component state
    /// except localized strings.
    /// </summary>
    private void BuildSampleCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenRegion(3);
            BuildCardHeader(card, Color.Info, Icons.Material.Filled.Info, Localizer["SampleForm"].Value);
            card.CloseRegion();

            card.OpenComponent<MudCardContent>(4);
            card.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(6);
                content.AddComponentParameter(7, "Typo", Typo.body2);
                content.AddComponentParameter(8, "Class", "mb-3");
                content.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, Localizer["SampleFormDescription"].Value)));
                content.CloseComponent();

                content.OpenComponent<MudPaper>(11);
                content.AddComponentParameter(12, "Class", "pa-3");
                content.AddComponentParameter(13, "Outlined", true);
                content.AddAttribute(14, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudStack>(15);
                    paper.AddComponentParameter(16, "Spacing", 1);
                    paper.AddAttribute(17, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenRegion(18);
                        // The examples all match the pattern on CreateRoleModel.Name: they start
                        // with a lowercase letter and use only lowercase letters, digits, hyphens
                        // and underscores.
                        BuildSampleRow(stack, Localizer["RoleName"].Value + ":", "admin, hr-read-03, public_write");
                        stack.CloseRegion();

                        stack.OpenRegion(19);
                        BuildSampleRow(stack, "Client:", "dms01, helpdesk01, or Global");
                        stack.CloseRegion();
                    }));
                    paper.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<MudAlert>(20);
                content.AddComponentParameter(21, "Severity", Severity.Warning);
                content.AddComponentParameter(22, "Class", "mt-3");
                content.AddComponentParameter(23, "Dense", true);
                content.AddAttribute(24, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<MudText>(25);
                    alert.AddComponentParameter(26, "Typo", Typo.body2);
                    alert.AddAttribute(27, "ChildContent", (RenderFragment)(text =>
                        text.AddMarkupContent(28, "<strong>Tip:</strong> You can also create roles from the Client detail page.")));
                    alert.CloseComponent();
                }));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it uses only its arguments; BuildSampleCard calls it inside regions for the
    /// same reason as BuildCardHeader.
    /// </summary>
    private static void BuildSampleRow(RenderTreeBuilder builder, string label, string example)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudText>(4);
            row.AddComponentParameter(5, "Typo", Typo.body2);
            row.AddComponentParameter(6, "Style", "font-weight:bold");
            row.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, label)));
            row.CloseComponent();

            row.OpenComponent<MudText>(9);
            row.AddComponentParameter(10, "Typo", Typo.body2);
            row.AddComponentParameter(11, "Style", "font-style:italic");
            row.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, example)));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs before the first render finishes its data, so the dropdown is filled once per page
        // visit and never reloaded afterwards.
        await LoadClients();
    }

    private async Task LoadClients()
    {
        // Entries are collected into a local list and assigned to _clients only at the end, after
        // sorting.
        var clients = new List<ClientOption>();

        try
        {
            // If this call or the loop throws, the error is only logged and the page stays usable;
            // entries added before the failure are kept, so the dropdown may be empty or partial
            // and only global roles may be offered.
            var apps = await AppInstances.ListDeployedWithSsoAsync();
            foreach (var app in apps)
            {
                var clientId = app.SsoClient?.ClientId;
                // Applications without an SSO client or with an empty client id are skipped,
                // because the dropdown value has to be a non-empty ClientId.
                if (string.IsNullOrEmpty(clientId)) continue;
                // Label fallback order: the SSO client's display name, then the application's
                // display name, then the client id itself, e.g. an app with no names and client id
                // dms01 is listed as "dms01 (dms01)".
                var displayName = app.SsoClient?.DisplayName ?? app.DisplayName;
                clients.Add(new ClientOption { ClientId = clientId, DisplayName = string.IsNullOrEmpty(displayName) ? clientId : displayName });
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Roles.Create] LoadClients: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
        }

        // Sorted by label with the default string comparer; OrderBy is stable, so equal labels
        // keep the repository's order.
        _clients = clients.OrderBy(c => c.DisplayName).ToList();
    }

    private IEnumerable<ClientOption> FilteredClients
    {
        get
        {
            // A null, empty or whitespace-only filter shows every client.
            if (string.IsNullOrWhiteSpace(_clientFilter)) return _clients;
            // Case-insensitive substring match on either field, e.g. "HELP" keeps a client with id
            // helpdesk01 even if its display name has no match.
            return _clients.Where(c =>
                c.ClientId.Contains(_clientFilter, StringComparison.OrdinalIgnoreCase) ||
                c.DisplayName.Contains(_clientFilter, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Clicked from BuildActions; validation runs first, and nothing is sent while the form reports
    /// invalid, e.g. with an empty role name.
    /// </summary>
    private async Task HandleSubmit()
    {
        await _form.Validate();
        if (!_isFormValid) return;

        _isSubmitting = true;
        _errorMessage = null;
        try
        {
            // A null ClientId from the global option is passed through unchanged and makes the
            // role global.
            var cmd = new CreateRoleCommand(_model.Name, _model.ClientId, _model.Description);
            // Sender.Send returns the id of the new role, which is used both for the log entry and
            // for the next page's URL.
            var roleId = await Sender.Send(cmd);

            Logger.LogInformation("Role created: {RoleName} ({RoleId})", _model.Name, roleId);
            await ToastService.ShowSuccessAsync(Localizer["RoleCreated"], $"Role '{_model.Name}' created.");

            // Continue to the user assignment page of the new role.
            Navigation.NavigateTo($"/admin/roles/{roleId}/users");
        }
        catch (Exception ex)
        {
            // Log full exception chain for diagnostics
            Logger.LogError(ex, "[Roles.Create] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);

            // The raw exception message is shown in the alert rendered by BuildForm; the model
            // keeps its values so the user can correct them and submit again.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on both paths, so the button is always re-enabled; on success the page is
            // already navigating away.
            _isSubmitting = false;
        }
    }

    /// <summary>
    /// Holds one dropdown entry; both strings default to empty, and LoadClients always fills both
    /// with non-empty values.
    /// </summary>
    private sealed class ClientOption
    {
        public string ClientId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Role name rule: a lowercase first letter, then lowercase letters, digits, underscores,
    /// hyphens or dots, e.g. "hr-read-03" and "public.write" pass while "Admin", "3admin" and "role
    /// name" fail.
    /// </summary>
    public class CreateRoleModel
    {
        [Required(ErrorMessage = "Role name is required")]
        [RegularExpression(@"^[a-z][a-z0-9_\-\.]*$", ErrorMessage = "Role name must be lowercase letters, numbers, underscores, hyphens, or dots")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Null for a global role; otherwise a ClientId chosen from the dropdown.
        /// </summary>
        public string? ClientId { get; set; }

        /// <summary>
        /// Description is optional and limited to 500 characters.
        /// </summary>
        [MaxLength(500)]
        public string? Description { get; set; }
    }
}
