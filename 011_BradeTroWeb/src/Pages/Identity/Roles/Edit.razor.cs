/*
 * Renders and drives an edit form for a single role, identified by the GUID in the route. On
 * initialization, LoadRole sends a query through MediatR and sets flags that BuildRenderTree
 * checks in order: a spinner while loading, a warning when the role is absent or flagged as a
 * system role, and otherwise the form. The form edits an EditRoleModel working copy. The save
 * button runs HandleSubmit, which validates through the captured MudForm reference, sends an
 * update command and, on success, navigates to the role's page. The cancel button links to
 * BackHref, which honours a returnUrl query value only when IsLocalUrl accepts it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Application.Roles.Queries.GetRoleById;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Pages.Identity.Roles;

/// <summary>
/// Requests must satisfy the RolesManage authorization policy, and the guid constraint means only a
/// route segment that parses as a GUID reaches this page, bound to RoleId.
/// </summary>
[Authorize(Policy = "RolesManage")]
[Route("/admin/roles/{RoleId:guid}/edit")]
public class Edit : ComponentBase
{
    [Parameter]
    public Guid RoleId { get; set; }

    /// <summary>
    /// Taken from the returnUrl query-string value, so it may be null or any text; it is read only
    /// through BackHref, which falls back to the role list when the value is not local.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// MediatR sender used both for the role query in LoadRole and for the update command in
    /// HandleSubmit.
    /// </summary>
    [Inject]
    private ISender Sender { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;

    [Inject]
    private ILogger<Edit> Logger { get; set; } = default!;

    /// <summary>
    /// Working copy bound to the text fields; LoadRole replaces it once with values from the
    /// fetched role, and edits change only this object until HandleSubmit sends them.
    /// </summary>
    private EditRoleModel _model = new();
    /// <summary>
    /// Set by the reference capture when the form renders; HandleSubmit is reachable only from the
    /// save button rendered in the same branch, so the form exists by then.
    /// </summary>
    private MudForm _form = default!;
    /// <summary>
    /// Kept current by the form's IsValidChanged callback and read by HandleSubmit right after
    /// validation.
    /// </summary>
    private bool _isFormValid;
    /// <summary>
    /// Starts true so the first render, before the query completes, shows only the spinner.
    /// </summary>
    private bool _loading = true;
    private bool _roleNotFound;
    private bool _isSystem;
    private bool _isSubmitting;
    private string? _errorMessage;

    /// <summary>
    /// Href of the cancel button: the return address when IsLocalUrl accepts it, otherwise the role
    /// list.
    /// </summary>
    private string BackHref => IsLocalUrl(ReturnUrl)
        ? ReturnUrl!
        : "/admin/roles";

    /// <summary>
    /// Accepts a root-relative path or an absolute URL under the app's base address, and returns
    /// false for everything else.
    /// </summary>
    private bool IsLocalUrl(string? url)
    {
        // Null, empty or whitespace-only input is rejected, so BackHref uses the role list.
        if (string.IsNullOrWhiteSpace(url)) return false;

        // Any control character anywhere in the value, such as a tab or line break, rejects it.
        foreach (var c in url)
        {
            if (char.IsControl(c)) return false;
        }

        // A leading slash passes only as a bare "/" or when the next character is neither a slash
        // nor a backslash: "/admin/roles" is accepted, while "//host/path" and "/\host" are
        // rejected because they do not form a plain path on this site.
        if (url[0] == '/')
        {
            return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
        }

        // Anything else must start with Navigation.BaseUri, compared ignoring case; a relative
        // value such as "admin/roles" without the leading slash fails here and falls back.
        return url.StartsWith(Navigation.BaseUri, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fixed trail whose last entry has no link and is disabled, marking the current page.
    /// </summary>
    private List<BreadcrumbItem> _breadcrumbs = new()
    {
        new BreadcrumbItem("Home", "/"),
        new BreadcrumbItem("Roles", "/admin/roles"),
        new BreadcrumbItem("Edit", null, disabled: true)
    };

    /// <summary>
    /// Builds the markup by hand; the integer in each call is a sequence number that must stay
    /// fixed for that source position so the renderer can match elements between renders. The page
    /// title and breadcrumb header always render, and the early returns below leave exactly one of
    /// spinner, not-found alert, system-role alert or form after them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddContent(2, Localizer["EditRole"].Value);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(headerBuilder =>
        {
            headerBuilder.OpenComponent<MudBreadcrumbs>(10);
            headerBuilder.AddComponentParameter(11, "Items", (IReadOnlyList<BreadcrumbItem>)_breadcrumbs);
            headerBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenComponent<MudStack>(12);
            builder.AddComponentParameter(13, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(14, "Class", "my-8");
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(loadingBuilder =>
            {
                loadingBuilder.OpenComponent<MudProgressCircular>(16);
                loadingBuilder.AddComponentParameter(17, "Indeterminate", true);
                loadingBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Checked before the system flag, which LoadRole leaves false when the role is missing.
        if (_roleNotFound)
        {
            builder.OpenComponent<MudAlert>(18);
            builder.AddComponentParameter(19, "Severity", Severity.Warning);
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                alertBuilder.AddContent(21, "Role not found.");
            }));
            builder.CloseComponent();
            return;
        }

        // System roles get only the localized warning; no form or save button is rendered, so
        // HandleSubmit cannot run for them.
        if (_isSystem)
        {
            builder.OpenComponent<MudAlert>(22);
            builder.AddComponentParameter(23, "Severity", Severity.Warning);
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                alertBuilder.AddContent(25, Localizer["SystemRoleCannotEdit"].Value);
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudGrid>(26);
        builder.AddComponentParameter(27, "Justify", Justify.Center);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(gridBuilder =>
        {
            gridBuilder.OpenComponent<MudItem>(29);
            gridBuilder.AddComponentParameter(30, "xs", 12);
            gridBuilder.AddComponentParameter(31, "md", 8);
            gridBuilder.AddComponentParameter(32, "lg", 6);
            gridBuilder.AddAttribute(33, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                itemBuilder.OpenComponent<MudCard>(34);
                itemBuilder.AddComponentParameter(35, "Elevation", 2);
                itemBuilder.AddAttribute(36, "ChildContent", (RenderFragment)(cardBuilder =>
                {
                    cardBuilder.OpenComponent<MudCardHeader>(37);
                    cardBuilder.AddAttribute(38, "CardHeaderAvatar", (RenderFragment)(avatarBuilder =>
                    {
                        avatarBuilder.OpenComponent<MudAvatar>(39);
                        avatarBuilder.AddComponentParameter(40, "Color", Color.Primary);
                        avatarBuilder.AddComponentParameter(41, "Variant", Variant.Outlined);
                        avatarBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(iconBuilder =>
                        {
                            iconBuilder.OpenComponent<MudIcon>(43);
                            iconBuilder.AddComponentParameter(44, "Icon", Icons.Material.Filled.Edit);
                            iconBuilder.CloseComponent();
                        }));
                        avatarBuilder.CloseComponent();
                    }));
                    cardBuilder.AddAttribute(45, "CardHeaderContent", (RenderFragment)(headerContentBuilder =>
                    {
                        headerContentBuilder.OpenComponent<MudText>(46);
                        headerContentBuilder.AddComponentParameter(47, "Typo", Typo.h6);
                        headerContentBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(textBuilder =>
                        {
                            textBuilder.AddContent(49, "Edit Role");
                        }));
                        headerContentBuilder.CloseComponent();
                    }));
                    cardBuilder.CloseComponent();

                    cardBuilder.OpenComponent<MudCardContent>(51);
                    cardBuilder.AddAttribute(52, "ChildContent", (RenderFragment)(contentBuilder =>
                    {
                        // Holds the message from the last failed save; HandleSubmit clears it
                        // before each attempt, which removes this alert.
                        if (_errorMessage != null)
                        {
                            contentBuilder.OpenComponent<MudAlert>(53);
                            contentBuilder.AddComponentParameter(54, "Severity", Severity.Error);
                            contentBuilder.AddComponentParameter(55, "Class", "mb-4");
                            contentBuilder.AddAttribute(56, "ChildContent", (RenderFragment)(alertBuilder =>
                            {
                                alertBuilder.AddContent(57, _errorMessage);
                            }));
                            contentBuilder.CloseComponent();
                        }

                        contentBuilder.OpenComponent<MudForm>(58);
                        contentBuilder.AddComponentParameter(59, "Model", _model);
                        contentBuilder.AddComponentParameter(60, "IsValid", _isFormValid);
                        // The form's validity flows back through this callback into _isFormValid,
                        // which HandleSubmit checks after ValidateAsync.
                        contentBuilder.AddComponentParameter(61, "IsValidChanged",
                            EventCallback.Factory.Create<bool>(this, value => _isFormValid = value));
                        contentBuilder.AddAttribute(62, "ChildContent", (RenderFragment)(formBuilder =>
                        {
                            // The name is required by the field itself, and ValueChanged pushes
                            // each change straight into _model.Name.
                            formBuilder.OpenComponent<MudTextField<string>>(63);
                            formBuilder.AddComponentParameter(64, "Label", Localizer["RoleName"].Value);
                            formBuilder.AddComponentParameter(65, "Required", true);
                            formBuilder.AddComponentParameter(66, "RequiredError", "Role name is required");
                            formBuilder.AddComponentParameter(67, "Variant", Variant.Outlined);
                            formBuilder.AddComponentParameter(68, "Class", "mb-4");
                            formBuilder.AddComponentParameter(69, "Value", _model.Name);
                            formBuilder.AddComponentParameter(70, "ValueChanged",
                                EventCallback.Factory.Create<string>(this, value => _model.Name = value));
                            formBuilder.CloseComponent();

                            formBuilder.OpenComponent<MudTextField<string>>(72);
                            formBuilder.AddComponentParameter(73, "Label", Localizer["Description"].Value);
                            formBuilder.AddComponentParameter(74, "Variant", Variant.Outlined);
                            formBuilder.AddComponentParameter(75, "Lines", 2);
                            formBuilder.AddComponentParameter(76, "Class", "mb-4");
                            formBuilder.AddComponentParameter(77, "Value", _model.Description);
                            formBuilder.AddComponentParameter(78, "ValueChanged",
                                EventCallback.Factory.Create<string>(this, value => _model.Description = value));
                            formBuilder.CloseComponent();
                        }));
                        // Captures the rendered MudForm into _form so HandleSubmit can call
                        // ValidateAsync on it.
                        contentBuilder.AddComponentReferenceCapture(79, value => _form = (MudForm)value);
                        contentBuilder.CloseComponent();
                    }));
                    cardBuilder.CloseComponent();

                    cardBuilder.OpenComponent<MudCardActions>(81);
                    cardBuilder.AddAttribute(82, "ChildContent", (RenderFragment)(actionsBuilder =>
                    {
                        actionsBuilder.OpenComponent<MudButton>(83);
                        actionsBuilder.AddComponentParameter(84, "Variant", Variant.Outlined);
                        // Cancel is a plain link to BackHref, so it leaves without saving and
                        // without calling any handler.
                        actionsBuilder.AddComponentParameter(85, "Href", BackHref);
                        actionsBuilder.AddComponentParameter(86, "StartIcon", Icons.Material.Filled.ArrowBack);
                        actionsBuilder.AddAttribute(87, "ChildContent", (RenderFragment)(cancelBuilder =>
                        {
                            cancelBuilder.AddContent(88, Localizer["Cancel"].Value);
                        }));
                        actionsBuilder.CloseComponent();

                        actionsBuilder.OpenComponent<MudSpacer>(90);
                        actionsBuilder.CloseComponent();

                        actionsBuilder.OpenComponent<MudButton>(92);
                        actionsBuilder.AddComponentParameter(93, "Variant", Variant.Filled);
                        actionsBuilder.AddComponentParameter(94, "Color", Color.Primary);
                        actionsBuilder.AddComponentParameter(95, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
                        // Disabled while _isSubmitting is set, which HandleSubmit holds for the
                        // duration of the send.
                        actionsBuilder.AddComponentParameter(96, "Disabled", _isSubmitting);
                        actionsBuilder.AddAttribute(97, "ChildContent", (RenderFragment)(saveBuilder =>
                        {
                            // While saving, the label becomes a small spinner plus the localized
                            // "Saving" text followed by "...", and the return skips the normal
                            // check icon and label.
                            if (_isSubmitting)
                            {
                                saveBuilder.OpenComponent<MudProgressCircular>(98);
                                saveBuilder.AddComponentParameter(99, "Class", "ms-n1");
                                saveBuilder.AddComponentParameter(100, "Size", Size.Small);
                                saveBuilder.AddComponentParameter(101, "Indeterminate", true);
                                saveBuilder.CloseComponent();

                                saveBuilder.OpenComponent<MudText>(103);
                                saveBuilder.AddComponentParameter(104, "Class", "ms-2");
                                saveBuilder.AddAttribute(105, "ChildContent", (RenderFragment)(savingBuilder =>
                                {
                                    savingBuilder.AddContent(106, Localizer["Saving"].Value);
                                    savingBuilder.AddContent(107, "...");
                                }));
                                saveBuilder.CloseComponent();
                                return;
                            }

                            saveBuilder.OpenComponent<MudIcon>(108);
                            saveBuilder.AddComponentParameter(109, "Icon", Icons.Material.Filled.Check);
                            saveBuilder.AddComponentParameter(110, "Class", "mr-1");
                            saveBuilder.CloseComponent();

                            saveBuilder.OpenComponent<MudText>(112);
                            saveBuilder.AddAttribute(113, "ChildContent", (RenderFragment)(labelBuilder =>
                            {
                                labelBuilder.AddContent(114, Localizer["SaveChanges"].Value);
                            }));
                            saveBuilder.CloseComponent();
                        }));
                        actionsBuilder.CloseComponent();
                    }));
                    cardBuilder.CloseComponent();
                }));
                itemBuilder.CloseComponent();
            }));
            gridBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Loads the role before the form can appear; the component shows the spinner while this
        // awaits.
        await LoadRole();
    }

    /// <summary>
    /// Fetches the role by RoleId; a null result sets _roleNotFound, otherwise the system flag and
    /// the model values are copied from it. A null description becomes an empty string so the text
    /// field starts blank.
    /// </summary>
    private async Task LoadRole()
    {
        try
        {
            var role = await Sender.Send(new GetRoleByIdQuery(RoleId));
            if (role == null)
            {
                _roleNotFound = true;
                return;
            }

            _isSystem = role.IsSystem;
            _model = new EditRoleModel
            {
                Name = role.Name,
                Description = role.Description ?? string.Empty
            };
        }
        finally
        {
            // Runs whether the query returns a role, returns null or throws, so the spinner is
            // always cleared; a thrown exception still leaves the method after this step.
            _loading = false;
        }
    }

    private async Task HandleSubmit()
    {
        // Runs the form's validators first; on failure the method returns without changing
        // _isSubmitting or the error message, and the field errors show on the form.
        await _form.Validate();
        if (!_isFormValid) return;

        // Set before the awaited send so the re-render during the wait shows the disabled,
        // spinning button; clearing the old error hides the previous alert.
        _isSubmitting = true;
        _errorMessage = null;

        try
        {
            // Sends the edited name and description for RoleId, with null for the final argument.
            var command = new UpdateRoleCommand(RoleId, _model.Name, _model.Description, null);
            await Sender.Send(command);

            // On success it goes to the role's own page rather than to BackHref; forceLoad false
            // keeps this a client-side navigation without a full page reload.
            Navigation.NavigateTo($"/admin/roles/{RoleId}", forceLoad: false);
        }
        catch (Exception ex)
        {
            // Any failure from the send is logged with its type and message, and the message
            // itself becomes the alert text above the form; the user stays on the page with the
            // edits intact.
            Logger.LogError(ex, "[Roles.Edit] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Always re-enables the button, including after a failure.
            _isSubmitting = false;
        }
    }

    /// <summary>
    /// Holds the edited values together with the data-annotation rules that describe them.
    /// </summary>
    public class EditRoleModel
    {
        /// <summary>
        /// The name must start with a lowercase letter and continue with lowercase letters, digits,
        /// underscores, hyphens or dots: "content-editor" and "a" pass, while "Admin" and "1role"
        /// fail.
        /// </summary>
        [Required(ErrorMessage = "Role name is required")]
        [RegularExpression(@"^[a-z][a-z0-9_\-\.]*$",
            ErrorMessage = "Role name must be lowercase letters, numbers, underscores, hyphens, or dots")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The description is optional and limited to 500 characters.
        /// </summary>
        [MaxLength(500)]
        public string? Description { get; set; }
    }
}
