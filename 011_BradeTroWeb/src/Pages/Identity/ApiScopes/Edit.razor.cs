/*
 * Runs an admin edit page for a single OpenIddict scope, rendered by hand through a render tree
 * instead of markup. OnInitializedAsync looks up the scope named in the route, copies its display
 * name, description and first linked resource into _model, and loads the API resources offered in
 * the select. Until that finishes, BuildRenderTree shows only the header and a spinner. Once
 * loaded, the form is bound two-way to _model, and its instance is captured into _form so
 * HandleSubmit can validate it before writing a new descriptor through the scope manager.
 * DeleteScope asks for browser confirmation, deletes the same looked-up scope object and returns
 * to the scope list.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using MelneVex.Identity.Application.ApiResources;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using OpenIddict.Abstractions;

namespace BradeTro.Web.Pages.Identity.ApiScopes;

/// <summary>
/// Only callers meeting the AdminOnly policy reach this page, and the last route segment before
/// /edit fills ScopeName.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/api-scopes/{ScopeName}/edit")]
public class Edit : ComponentBase
{
    /// <summary>
    /// Filled from the route and used as the lookup key, the breadcrumb's last item, the read-only
    /// name field and the descriptor name on save, so the scope can never be renamed here.
    /// </summary>
    [Parameter]
    public string ScopeName { get; set; } = string.Empty;

    [Inject] private ILogger<Edit> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILocalizationService L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IApiResourceRepository ApiResourceRepository { get; set; } = default!;
    [Inject] private IOpenIddictScopeManager ScopeManager { get; set; } = default!;

    /// <summary>
    /// Holds the editable values; the text fields and select write into it through their
    /// ValueChanged callbacks, and HandleSubmit reads it to build the descriptor.
    /// </summary>
    private EditScopeModel _model = new();
    /// <summary>
    /// Set by the reference capture in RenderForm, which only runs once _loaded is true, so it is
    /// unassigned until the form has rendered at least once.
    /// </summary>
    private MudForm _form = default!;
    /// <summary>
    /// Mirrors MudForm's validity through IsValidChanged; HandleSubmit checks it right after
    /// forcing validation.
    /// </summary>
    private bool _isFormValid;
    /// <summary>
    /// Becomes true only at the very end of OnInitializedAsync, so when the scope is not found the
    /// spinner stays up while navigation leaves the page.
    /// </summary>
    private bool _loaded;
    private bool _isSubmitting;
    /// <summary>
    /// Shows the success alert from a completed save until the next submit clears it.
    /// </summary>
    private bool _success;
    /// <summary>
    /// Holds the exception text from a failed save, or a not-found message; null hides the error
    /// alert.
    /// </summary>
    private string? _errorMessage;
    private List<ApiResourceDto> _apiResources = new();
    private List<BreadcrumbItem> _breadcrumbs = new();
    /// <summary>
    /// The store object returned by FindByNameAsync, kept as an opaque object and passed back to
    /// the scope manager for reads, the update and the delete; null means no scope was found.
    /// </summary>
    private object? _scopeObject;

    /// <summary>
    /// Every sequence number is a literal fixed to its call site so the renderer can match frames
    /// between renders; moving or reusing a number inside one builder breaks that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["EditScope"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(5);
        builder.AddComponentParameter(6, "Row", true);
        builder.AddComponentParameter(7, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(8, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(9, "Class", "mb-4");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudBreadcrumbs>(11);
            header.AddComponentParameter(12, "Items", (IReadOnlyList<BreadcrumbItem>)_breadcrumbs);
            header.CloseComponent();

            header.OpenComponent<MudButton>(14);
            header.AddComponentParameter(15, "Variant", Variant.Outlined);
            header.AddComponentParameter(16, "Href", "/admin/api-scopes");
            header.AddComponentParameter(17, "StartIcon", Icons.Material.Filled.ArrowBack);
            header.AddAttribute(18, "ChildContent", (RenderFragment)(label => label.AddContent(19, L["Back"])));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // Returning early leaves the header and Back button visible while the scope is still
        // loading or was not found.
        if (!_loaded)
        {
            builder.OpenComponent<MudStack>(20);
            builder.AddComponentParameter(21, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(22, "Class", "my-8");
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(loading =>
            {
                loading.OpenComponent<MudProgressCircular>(24);
                loading.AddComponentParameter(25, "Indeterminate", true);
                loading.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudGrid>(26);
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(28);
            grid.AddComponentParameter(29, "xs", 12);
            grid.AddComponentParameter(30, "lg", 8);
            // The method group becomes a RenderFragment, so RenderConfigurationCard writes into
            // the child builder that MudItem supplies.
            grid.AddAttribute(31, "ChildContent", (RenderFragment)RenderConfigurationCard);
            grid.CloseComponent();

            // The numbering jumps because 32 to 137 are used inside the configuration card's
            // fragments; only ordering within the same builder matters.
            grid.OpenComponent<MudItem>(139);
            grid.AddComponentParameter(140, "xs", 12);
            grid.AddComponentParameter(141, "lg", 4);
            grid.AddAttribute(142, "ChildContent", (RenderFragment)(side =>
            {
                RenderInfoCard(side);
                RenderDangerZoneCard(side);
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the left card with a header, the form from RenderForm and a save button whose content
    /// switches to a spinner while a save is in progress.
    /// </summary>
    private void RenderConfigurationCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(32);
        builder.AddComponentParameter(33, "Elevation", 2);
        builder.AddComponentParameter(34, "Class", "mb-4");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(36);
            card.AddAttribute(37, "CardHeaderAvatar", (RenderFragment)(avatar =>
            {
                avatar.OpenComponent<MudAvatar>(38);
                avatar.AddComponentParameter(39, "Color", Color.Primary);
                avatar.AddComponentParameter(40, "Variant", Variant.Outlined);
                avatar.AddAttribute(41, "ChildContent", (RenderFragment)(icon =>
                {
                    icon.OpenComponent<MudIcon>(42);
                    icon.AddComponentParameter(43, "Icon", Icons.Material.Filled.Key);
                    icon.CloseComponent();
                }));
                avatar.CloseComponent();
            }));
            card.AddAttribute(44, "CardHeaderContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(45);
                title.AddComponentParameter(46, "Typo", Typo.h6);
                title.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, L["ScopeConfiguration"])));
                title.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(50);
            card.AddAttribute(51, "ChildContent", (RenderFragment)RenderForm);
            card.CloseComponent();

            card.OpenComponent<MudCardActions>(111);
            card.AddAttribute(112, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudSpacer>(113);
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(115);
                actions.AddComponentParameter(116, "Variant", Variant.Filled);
                actions.AddComponentParameter(117, "Color", Color.Primary);
                // Binding with this as receiver makes the handler an EventCallback on this
                // component, which re-renders it once the handler completes.
                actions.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
                // Disables the button while _isSubmitting is true.
                actions.AddComponentParameter(119, "Disabled", _isSubmitting);
                actions.AddAttribute(120, "ChildContent", (RenderFragment)(content =>
                {
                    // While saving, only the spinner and the Saving label are emitted; the return
                    // skips the check icon and the normal label.
                    if (_isSubmitting)
                    {
                        content.OpenComponent<MudProgressCircular>(121);
                        content.AddComponentParameter(122, "Class", "ms-n1");
                        content.AddComponentParameter(123, "Size", Size.Small);
                        content.AddComponentParameter(124, "Indeterminate", true);
                        content.CloseComponent();

                        content.OpenComponent<MudText>(126);
                        content.AddComponentParameter(127, "Class", "ms-2");
                        content.AddAttribute(128, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(129, L["Saving"]);
                            text.AddContent(130, "...");
                        }));
                        content.CloseComponent();
                        return;
                    }

                    content.OpenComponent<MudIcon>(131);
                    content.AddComponentParameter(132, "Icon", Icons.Material.Filled.Check);
                    content.AddComponentParameter(133, "Class", "mr-1");
                    content.CloseComponent();

                    content.OpenComponent<MudText>(135);
                    content.AddAttribute(136, "ChildContent", (RenderFragment)(text => text.AddContent(137, L["SaveChanges"])));
                    content.CloseComponent();
                }));
                actions.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the error and success alerts above the form, then the form with the read-only name,
    /// two free-text fields and the required resource select.
    /// </summary>
    private void RenderForm(RenderTreeBuilder builder)
    {
        // Shown whenever the last save attempt set a message, including the Scope not found case.
        if (_errorMessage != null)
        {
            builder.OpenComponent<MudAlert>(52);
            builder.AddComponentParameter(53, "Severity", Severity.Error);
            builder.AddComponentParameter(54, "Class", "mb-4");
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(alert => alert.AddContent(56, _errorMessage)));
            builder.CloseComponent();
        }

        if (_success)
        {
            builder.OpenComponent<MudAlert>(57);
            builder.AddComponentParameter(58, "Severity", Severity.Success);
            builder.AddComponentParameter(59, "Class", "mb-4");
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudIcon>(61);
                alert.AddComponentParameter(62, "Icon", Icons.Material.Filled.CheckCircle);
                alert.AddComponentParameter(63, "Class", "mr-1");
                alert.CloseComponent();
                alert.AddContent(64, L["ScopeUpdatedSuccess"]);
            }));
            builder.CloseComponent();
        }

        // Validity flows back through IsValidChanged into _isFormValid, and HandleSubmit depends
        // on that value.
        builder.OpenComponent<MudForm>(65);
        builder.AddComponentParameter(66, "Model", _model);
        builder.AddComponentParameter(67, "IsValid", _isFormValid);
        builder.AddComponentParameter(68, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => { _isFormValid = value; }));
        builder.AddAttribute(69, "ChildContent", (RenderFragment)(form =>
        {
            // Displays the route value directly instead of a model field, so nothing typed here
            // could reach the save.
            form.OpenComponent<MudTextField<string>>(70);
            form.AddComponentParameter(71, "Label", "Scope Name");
            form.AddComponentParameter(72, "Value", ScopeName);
            form.AddComponentParameter(73, "ReadOnly", true);
            form.AddComponentParameter(74, "Variant", Variant.Outlined);
            form.AddComponentParameter(75, "Class", "mb-4");
            form.AddComponentParameter(76, "HelperText", "Scope name cannot be changed after creation.");
            form.CloseComponent();

            form.OpenComponent<MudTextField<string>>(78);
            form.AddComponentParameter(79, "Label", L["DisplayName"]);
            form.AddComponentParameter(80, "Variant", Variant.Outlined);
            form.AddComponentParameter(81, "Class", "mb-4");
            form.AddComponentParameter(82, "Value", _model.DisplayName);
            form.AddComponentParameter(83, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _model.DisplayName = value; }));
            form.CloseComponent();

            form.OpenComponent<MudTextField<string>>(85);
            form.AddComponentParameter(86, "Label", "Description");
            form.AddComponentParameter(87, "Variant", Variant.Outlined);
            form.AddComponentParameter(88, "Class", "mb-4");
            form.AddComponentParameter(89, "Value", _model.Description);
            form.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _model.Description = value; }));
            form.CloseComponent();

            // Required makes MudForm mark the form invalid while no resource is chosen, and
            // RequiredError is the text it shows.
            form.OpenComponent<MudSelect<string>>(92);
            form.AddComponentParameter(93, "Label", "API Resource");
            form.AddComponentParameter(94, "Required", true);
            form.AddComponentParameter(95, "RequiredError", "Please select an API resource");
            form.AddComponentParameter(96, "Variant", Variant.Outlined);
            form.AddComponentParameter(97, "HelperText", "Select the API resource this scope belongs to");
            form.AddComponentParameter(98, "Value", _model.SelectedResource);
            form.AddComponentParameter(99, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _model.SelectedResource = value; }));
            form.AddAttribute(100, "ChildContent", (RenderFragment)(select =>
            {
                // A null-valued placeholder item; picking it clears SelectedResource, and the
                // required check then fails on the next validation.
                select.OpenComponent<MudSelectItem<string>>(101);
                select.AddComponentParameter(102, "Value", (string?)null);
                select.AddAttribute(103, "ChildContent", (RenderFragment)(item => item.AddContent(104, "-- Select an API Resource --")));
                select.CloseComponent();

                // Each option's value is the resource Name, not its Id, so the model and the saved
                // scope hold resource names.
                foreach (var resource in _apiResources)
                {
                    select.OpenComponent<MudSelectItem<string>>(105);
                    select.AddComponentParameter(106, "Value", resource.Name);
                    // The foreach variable is fresh on each iteration, so every item's lambda
                    // captures its own resource.
                    select.AddAttribute(107, "ChildContent", (RenderFragment)(item => item.AddContent(108, resource.Name)));
                    select.CloseComponent();
                }
            }));
            form.CloseComponent();
        }));
        // The capture sits between opening and closing the MudForm, so it refers to that form
        // instance and assigns _form after the form renders.
        builder.AddComponentReferenceCapture(109, reference => _form = (MudForm)reference);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a summary table of the route name and the currently selected resource.
    /// </summary>
    private void RenderInfoCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(143);
        builder.AddComponentParameter(144, "Elevation", 2);
        builder.AddComponentParameter(145, "Class", "mb-4");
        builder.AddAttribute(146, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(147);
            card.AddAttribute(148, "CardHeaderContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(149);
                title.AddComponentParameter(150, "Typo", Typo.h6);
                title.AddAttribute(151, "ChildContent", (RenderFragment)(text => text.AddContent(152, L["ScopeInfo"])));
                title.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(154);
            card.AddAttribute(155, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudSimpleTable>(156);
                content.AddComponentParameter(157, "Dense", true);
                content.AddComponentParameter(158, "Hover", true);
                content.AddAttribute(159, "ChildContent", (RenderFragment)(table =>
                {
                    table.OpenElement(160, "tbody");

                    table.OpenElement(161, "tr");
                    table.OpenElement(162, "td");
                    table.AddContent(163, L["ScopeName"]);
                    table.CloseElement();
                    table.OpenElement(164, "td");
                    table.OpenElement(165, "code");
                    table.AddContent(166, ScopeName);
                    table.CloseElement();
                    table.CloseElement();
                    table.CloseElement();

                    table.OpenElement(168, "tr");
                    table.OpenElement(169, "td");
                    table.AddContent(170, L["ApiResource"]);
                    table.CloseElement();
                    table.OpenElement(172, "td");
                    // Reads the live model, so the chip follows the select before anything is
                    // saved; an empty or null selection shows the NotLinked text.
                    if (!string.IsNullOrEmpty(_model.SelectedResource))
                    {
                        table.OpenComponent<MudChip<string>>(173);
                        table.AddComponentParameter(174, "Color", (Color?)Color.Info);
                        table.AddComponentParameter(175, "Size", (Size?)Size.Small);
                        table.AddAttribute(176, "ChildContent", (RenderFragment)(chip => chip.AddContent(177, _model.SelectedResource)));
                        table.CloseComponent();
                    }
                    else
                    {
                        table.OpenComponent<MudText>(178);
                        table.AddComponentParameter(179, "Color", Color.Default);
                        table.AddAttribute(180, "ChildContent", (RenderFragment)(text => text.AddContent(181, L["NotLinked"])));
                        table.CloseComponent();
                    }
                    table.CloseElement();
                    table.CloseElement();

                    table.CloseElement();
                }));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the warning card whose button starts DeleteScope.
    /// </summary>
    private void RenderDangerZoneCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(183);
        builder.AddComponentParameter(184, "Elevation", 2);
        builder.AddComponentParameter(185, "Style", "border: 1px solid var(--mud-palette-error);");
        builder.AddAttribute(186, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(187);
            card.AddComponentParameter(188, "Style", "background: var(--mud-palette-error);");
            card.AddAttribute(189, "CardHeaderContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(190);
                title.AddComponentParameter(191, "Typo", Typo.h6);
                title.AddComponentParameter(192, "Style", "color:white");
                title.AddAttribute(193, "ChildContent", (RenderFragment)(text => text.AddContent(194, L["DangerZone"])));
                title.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(196);
            card.AddAttribute(197, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(198);
                content.AddComponentParameter(199, "Color", Color.Default);
                content.AddComponentParameter(200, "Class", "mb-3");
                content.AddAttribute(201, "ChildContent", (RenderFragment)(text => text.AddContent(202, "Deleting this scope will immediately revoke the associated access permission from all clients using it.")));
                content.CloseComponent();

                content.OpenComponent<MudButton>(204);
                content.AddComponentParameter(205, "Variant", Variant.Outlined);
                content.AddComponentParameter(206, "Color", Color.Error);
                content.AddComponentParameter(207, "FullWidth", true);
                content.AddComponentParameter(208, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteScope));
                content.AddComponentParameter(209, "StartIcon", Icons.Material.Filled.Delete);
                content.AddAttribute(210, "ChildContent", (RenderFragment)(label => label.AddContent(211, L["DeleteScope"])));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once per component instance, so only the ScopeName present at first initialization is
    /// loaded.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The final crumb has a null link and is disabled, which makes it the current page marker.
        _breadcrumbs = new List<BreadcrumbItem>
        {
            new("Home", "/"),
            new("API Scopes", "/admin/api-scopes"),
            new(ScopeName, null, true),
        };

        // No matching scope sends the user back to the list, and _loaded is never set on this
        // path.
        _scopeObject = await ScopeManager.FindByNameAsync(ScopeName);
        if (_scopeObject == null)
        {
            Navigation.NavigateTo("/admin/api-scopes", forceLoad: false);
            return;
        }

        var displayName = await ScopeManager.GetDisplayNameAsync(_scopeObject);
        var description = await ScopeManager.GetDescriptionAsync(_scopeObject);
        var resources = await ScopeManager.GetResourcesAsync(_scopeObject);

        // The display name and description awaited above are already strings, so ToString passes
        // the value through and a null stays null.
        _model.DisplayName = displayName?.ToString();
        _model.Description = description?.ToString();
        // Only the first linked resource is kept; a scope with no resources gives null, and one
        // with several ends up with just the first after a save.
        _model.SelectedResource = resources.Select(r => r.ToString() ?? string.Empty).FirstOrDefault();

        // Every API resource is offered, mapped to the small DTO used by the select.
        var resourcesList = await ApiResourceRepository.ListAsync();
        _apiResources = resourcesList.Select(r => new ApiResourceDto
        {
            Id = r.Id,
            Name = r.Name,
            DisplayName = r.DisplayName
        }).ToList();

        _loaded = true;
    }

    /// <summary>
    /// Validation comes first so an invalid form returns before any state changes or store calls.
    /// </summary>
    private async Task HandleSubmit()
    {
        // ValidateAsync re-runs the field rules and raises IsValidChanged, which refreshes
        // _isFormValid before it is checked below.
        await _form.Validate();
        if (!_isFormValid) return;

        _isSubmitting = true;
        // Earlier alerts are cleared so only the result of this attempt is shown.
        _errorMessage = null;
        _success = false;

        try
        {
            if (_scopeObject == null)
            {
                _errorMessage = "Scope not found.";
                // Returning inside the try still runs the finally, so _isSubmitting is reset on
                // this path too.
                return;
            }

            // The descriptor is built from scratch and holds only the name, display name,
            // description and at most one resource for UpdateAsync to apply to the scope.
            var updatedScope = new OpenIddictScopeDescriptor
            {
                Name = ScopeName,
                DisplayName = _model.DisplayName,
                Description = _model.Description
            };

            // A blank or whitespace selection saves the scope with no resource at all.
            if (!string.IsNullOrWhiteSpace(_model.SelectedResource))
            {
                updatedScope.Resources.Add(_model.SelectedResource);
            }

            // Applies the descriptor to the scope object obtained at load time.
            await ScopeManager.UpdateAsync(_scopeObject, updatedScope);

            _success = true;
        }
        catch (Exception ex)
        {
            // Logs the exception with its type name and message, then puts the raw message in the
            // error alert.
            Logger.LogError(ex, "[ApiScopes.Edit] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success, failure and the early return alike, so the save button always comes
            // back enabled.
            _isSubmitting = false;
        }
    }

    /// <summary>
    /// Nothing happens when no scope was loaded or when the user cancels the browser prompt.
    /// </summary>
    private async Task DeleteScope()
    {
        if (_scopeObject == null) return;

        // Calls the browser's confirm dialog over JS interop; the bool is true only when the user
        // accepts.
        var confirmed = await JS.InvokeAsync<bool>(
            "confirm",
            $"Are you sure you want to delete scope '{ScopeName}'? This action cannot be undone.");
        if (!confirmed) return;

        // The delete is awaited before navigating, so the list page is loaded after the scope has
        // been removed.
        await ScopeManager.DeleteAsync(_scopeObject);
        Navigation.NavigateTo("/admin/api-scopes", forceLoad: false);
    }

    /// <summary>
    /// Form model whose annotations record the limits: display name up to 200 characters,
    /// description up to 500, and a required resource selection.
    /// </summary>
    public class EditScopeModel
    {
        [MaxLength(200)]
        public string? DisplayName { get; set; }

        [MaxLength(500)]
        public string? Description { get; set; }

        [Required(ErrorMessage = "Please select an API resource")]
        public string? SelectedResource { get; set; }
    }

    /// <summary>
    /// Projection of an API resource for the select, holding its id, name and optional display
    /// name.
    /// </summary>
    private class ApiResourceDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
    }
}
