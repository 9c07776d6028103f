/*
 * A Blazor admin page that creates an OpenIddict scope and attaches it to one chosen API resource.
 * On first load it reads the API resources from the repository into a local list that fills the
 * dropdown. The render tree is built by hand, and the card is split across header, content and
 * action builder methods. Form fields write into `_model` through their `ValueChanged` callbacks,
 * and the form writes its validity into `_isFormValid`. Clicking submit validates the form,
 * rejects duplicate names, creates the scope, shows success briefly and then navigates back to the
 * scope list, while `_isSubmitting`, `_errorMessage` and `_success` drive what the next render
 * shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MelneVex.Identity.Application.ApiResources;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using OpenIddict.Abstractions;

namespace BradeTro.Web.Pages.Identity.ApiResources
{
    /// <summary>
    /// Only callers who satisfy the "AdminOnly" policy can reach this route; everyone else is
    /// stopped before the component runs.
    /// </summary>
    [Authorize(Policy = "AdminOnly")]
    [Route("/admin/api-resources/create-scope")]
    public class CreateScope : ComponentBase
    {
        [Inject] private ILogger<CreateScope> Logger { get; set; } = null!;
        [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
        [Inject] private ILocalizationService L { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        /// <summary>
        /// Used twice per submit: once to look up an existing scope by name and once to create the
        /// new one.
        /// </summary>
        [Inject] private IOpenIddictScopeManager ScopeManager { get; set; } = null!;
        /// <summary>
        /// Read only once, in `OnInitializedAsync`, to fill the resource dropdown.
        /// </summary>
        [Inject] private IApiResourceRepository ApiResourceRepository { get; set; } = null!;

        /// <summary>
        /// Assigned by the reference capture in `BuildCardContent` after the first render.
        /// `HandleSubmit` calls `Validate` on it, which works because the submit button only exists
        /// once that render has happened.
        /// </summary>
        private MudForm _form = null!;
        /// <summary>
        /// The field callbacks update this single instance in place, so values survive a failed
        /// submit and the user can correct and retry.
        /// </summary>
        private CreateScopeModel _model = new();
        private List<ApiResourceDto> _apiResources = [];
        /// <summary>
        /// Set by the form's `IsValidChanged` callback. `HandleSubmit` reads it right after
        /// `Validate` to decide whether to continue.
        /// </summary>
        private bool _isFormValid;
        /// <summary>
        /// Disables the submit button and swaps its content for a spinner while a create is in
        /// flight.
        /// </summary>
        private bool _isSubmitting;
        private bool _success;
        /// <summary>
        /// A non-null value shows the red alert. It is cleared at the start of each submit, so a
        /// stale error does not linger.
        /// </summary>
        private string? _errorMessage;

        /// <summary>
        /// The last crumb has no link and its third argument is true, so it shows as the current,
        /// non-clickable page.
        /// </summary>
        private List<BreadcrumbItem> _breadcrumbs =
        [
            new("Home", "/"),
            new("API Scopes", "/admin/api-scopes"),
            new("Create Scope", null, true)
        ];

        /// <summary>
        /// Validation rules for the form. The text fields pass `For` expressions that point at
        /// these properties, and `MudBlazor` reads the annotations through those expressions.
        /// </summary>
        public class CreateScopeModel
        {
            /// <summary>
            /// The pattern accepts letters, digits, dot, underscore and hyphen. For example,
            /// "dms-api.read" passes, but "dms api" fails because of the space.
            /// </summary>
            [Required(ErrorMessage = "Scope name is required")]
            [MaxLength(200)]
            [RegularExpression(@"^[a-zA-Z0-9._-]+$", ErrorMessage = "Scope name can only contain letters, numbers, dots, underscores, and hyphens")]
            public string Name { get; set; } = string.Empty;

            [MaxLength(200)]
            public string? DisplayName { get; set; }

            [MaxLength(500)]
            public string? Description { get; set; }

            /// <summary>
            /// The select field passes no `For` expression. Its required check comes from the
            /// `Required` and `RequiredError` parameters set in `BuildFormFields`.
            /// </summary>
            [Required(ErrorMessage = "Please select an API resource")]
            public string? SelectedResource { get; set; }
        }

        /// <summary>
        /// A projection of repository rows for the dropdown. Only `Name` is rendered; `Id` and
        /// `DisplayName` are copied but unused in this page.
        /// </summary>
        private class ApiResourceDto
        {
            public Guid Id { get; set; }
            public string Name { get; set; } = string.Empty;
            public string? DisplayName { get; set; }
        }

        /// <summary>
        /// Sequence numbers are literal constants that increase in source order. Blazor's diffing
        /// matches frames by these numbers, so they must stay fixed per call site rather than being
        /// computed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The browser title is the localized "CreateScope" text followed by a fixed suffix.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, L["CreateScope"]);
                title.AddContent(3, " - MelneVex");
            }));
            builder.CloseComponent();

            // Page Header
            builder.OpenComponent<MudStack>(5);
            builder.AddComponentParameter(6, "Row", true);
            builder.AddComponentParameter(7, "Justify", (Justify?)Justify.SpaceBetween);
            builder.AddComponentParameter(8, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(9, "Class", "mb-4");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudBreadcrumbs>(11);
                // The cast matches the declared type of the `Items` parameter, because the builder
                // assigns parameters by name without conversion.
                stack.AddComponentParameter(12, "Items", (IReadOnlyList<BreadcrumbItem>)_breadcrumbs);
                stack.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudGrid>(14);
            builder.AddComponentParameter(15, "Justify", Justify.Center);
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(17);
                grid.AddComponentParameter(18, "xs", 12);
                grid.AddComponentParameter(19, "md", 8);
                grid.AddComponentParameter(20, "lg", 6);
                grid.AddAttribute(21, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudCard>(22);
                    item.AddComponentParameter(23, "Elevation", 2);
                    // The card body is delegated to `BuildCard` as a method-group
                    // `RenderFragment`, which keeps this nesting shallow.
                    item.AddAttribute(24, "ChildContent", (RenderFragment)BuildCard);
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildCard(RenderTreeBuilder card)
        {
            card.OpenComponent<MudCardHeader>(25);
            card.AddAttribute(26, "CardHeaderAvatar", (RenderFragment)(avatar =>
            {
                avatar.OpenComponent<MudAvatar>(27);
                avatar.AddComponentParameter(28, "Color", Color.Primary);
                avatar.AddComponentParameter(29, "Variant", Variant.Outlined);
                avatar.AddAttribute(30, "ChildContent", (RenderFragment)(icon =>
                {
                    icon.OpenComponent<MudIcon>(31);
                    icon.AddComponentParameter(32, "Icon", Icons.Material.Filled.VpnKey);
                    icon.CloseComponent();
                }));
                avatar.CloseComponent();
            }));
            card.AddAttribute(33, "CardHeaderContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(34);
                content.AddComponentParameter(35, "Typo", Typo.h6);
                content.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, "Create New Scope")));
                content.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(39);
            card.AddAttribute(40, "ChildContent", (RenderFragment)BuildCardContent);
            card.CloseComponent();

            // The jump to 103 leaves room for the form's numbers (41–101). Only ordering within a
            // builder matters, not gaps.
            card.OpenComponent<MudCardActions>(103);
            card.AddAttribute(104, "ChildContent", (RenderFragment)BuildCardActions);
            card.CloseComponent();
        }

        private void BuildCardContent(RenderTreeBuilder content)
        {
            // The error and success alerts can't both show after one submit, because
            // `HandleSubmit` sets `_success` only after creation succeeds and the catch block
            // never sets it.
            if (_errorMessage != null)
            {
                content.OpenComponent<MudAlert>(41);
                content.AddComponentParameter(42, "Severity", Severity.Error);
                content.AddComponentParameter(43, "Class", "mb-4");
                content.AddAttribute(44, "ChildContent", (RenderFragment)(alert => alert.AddContent(45, _errorMessage)));
                content.CloseComponent();
            }

            if (_success)
            {
                content.OpenComponent<MudAlert>(46);
                content.AddComponentParameter(47, "Severity", Severity.Success);
                content.AddComponentParameter(48, "Class", "mb-4");
                content.AddAttribute(49, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<MudIcon>(50);
                    alert.AddComponentParameter(51, "Icon", Icons.Material.Filled.CheckCircle);
                    alert.AddComponentParameter(52, "Class", "mr-1");
                    alert.CloseComponent();
                    alert.AddContent(53, L["ScopeCreatedSuccess"]);
                }));
                content.CloseComponent();
            }

            content.OpenComponent<MudForm>(54);
            content.AddComponentParameter(55, "Model", (object)_model);
            // `IsValid` and `IsValidChanged` together form a two-way binding, so the form pushes
            // its validity state back into `_isFormValid`.
            content.AddComponentParameter(56, "IsValid", _isFormValid);
            content.AddComponentParameter(57, "IsValidChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _isFormValid = value));
            content.AddAttribute(58, "ChildContent", (RenderFragment)BuildFormFields);
            // Stores the live `MudForm` instance in `_form` each time it renders, so
            // `HandleSubmit` can trigger validation programmatically.
            content.AddComponentReferenceCapture(101, value => _form = (MudForm)value);
            content.CloseComponent();
        }

        private void BuildFormFields(RenderTreeBuilder form)
        {
            form.OpenComponent<MudTextField<string>>(59);
            form.AddComponentParameter(60, "Label", "Scope Name");
            form.AddComponentParameter(61, "Required", true);
            form.AddComponentParameter(62, "RequiredError", "Scope name is required");
            form.AddComponentParameter(63, "Variant", Variant.Outlined);
            form.AddComponentParameter(64, "Class", "mb-4");
            form.AddComponentParameter(65, "HelperText", "A unique identifier (e.g., 'dms-api.read', 'dms-api.write')");
            form.AddComponentParameter(66, "Value", _model.Name);
            form.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _model.Name = value));
            // The `For` expression lets validation use the `Required`, `MaxLength` and
            // `RegularExpression` attributes on `Name`.
            form.AddComponentParameter(68, "For", (Expression<Func<string>>)(() => _model.Name));
            form.CloseComponent();

            form.OpenComponent<MudTextField<string>>(69);
            form.AddComponentParameter(70, "Label", L["DisplayName"]);
            form.AddComponentParameter(71, "Variant", Variant.Outlined);
            form.AddComponentParameter(72, "Class", "mb-4");
            form.AddComponentParameter(73, "Value", _model.DisplayName);
            form.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _model.DisplayName = value));
            form.AddComponentParameter(75, "For", (Expression<Func<string>>)(() => _model.DisplayName));
            form.CloseComponent();

            form.OpenComponent<MudTextField<string>>(76);
            form.AddComponentParameter(77, "Label", L["Description"]);
            form.AddComponentParameter(78, "Variant", Variant.Outlined);
            form.AddComponentParameter(79, "Class", "mb-4");
            form.AddComponentParameter(80, "Lines", 2);
            form.AddComponentParameter(81, "Value", _model.Description);
            form.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _model.Description = value));
            form.AddComponentParameter(83, "For", (Expression<Func<string>>)(() => _model.Description));
            form.CloseComponent();

            // Bound to `SelectedResource`, whose value is a resource name string.
            form.OpenComponent<MudSelect<string>>(84);
            form.AddComponentParameter(85, "Label", L["ApiResource"]);
            form.AddComponentParameter(86, "Required", true);
            form.AddComponentParameter(87, "RequiredError", "Please select an API resource");
            form.AddComponentParameter(88, "Variant", Variant.Outlined);
            form.AddComponentParameter(89, "HelperText", "Select the API resource this scope belongs to");
            form.AddComponentParameter(90, "Value", _model.SelectedResource);
            form.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _model.SelectedResource = value));
            form.AddAttribute(92, "ChildContent", (RenderFragment)(select =>
            {
                // A placeholder entry whose value is null. Leaving it selected keeps
                // `SelectedResource` null, which fails the required check.
                select.OpenComponent<MudSelectItem<string>>(93);
                select.AddComponentParameter(94, "Value", (string?)null);
                select.AddAttribute(95, "ChildContent", (RenderFragment)(option => option.AddContent(96, "-- Select an API Resource --")));
                select.CloseComponent();

                // Each resource's `Name` serves as both the option value and its visible text.
                // Repeated sequence numbers inside the loop are normal, since each iteration emits
                // the same frame shape.
                foreach (var resource in _apiResources)
                {
                    select.OpenComponent<MudSelectItem<string>>(97);
                    select.AddComponentParameter(98, "Value", resource.Name);
                    select.AddAttribute(99, "ChildContent", (RenderFragment)(option => option.AddContent(100, resource.Name)));
                    select.CloseComponent();
                }
            }));
            form.CloseComponent();
        }

        private void BuildCardActions(RenderTreeBuilder actions)
        {
            actions.OpenComponent<MudButton>(105);
            actions.AddComponentParameter(106, "Variant", Variant.Outlined);
            // Cancel is a plain link back to the list; it never touches `_model` or the scope
            // manager.
            actions.AddComponentParameter(107, "Href", "/admin/api-scopes");
            actions.AddComponentParameter(108, "StartIcon", Icons.Material.Filled.ArrowBack);
            actions.AddAttribute(109, "ChildContent", (RenderFragment)(button => button.AddContent(110, L["Cancel"])));
            actions.CloseComponent();

            // The spacer pushes the create button to the far right of the actions row.
            actions.OpenComponent<MudSpacer>(112);
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(114);
            actions.AddComponentParameter(115, "Variant", Variant.Filled);
            actions.AddComponentParameter(116, "Color", Color.Primary);
            actions.AddComponentParameter(117, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
            // The handler sets `_isSubmitting` only after validation passes. The first render with
            // the disabled button happens at the next await, the duplicate-name lookup.
            actions.AddComponentParameter(118, "Disabled", _isSubmitting);
            actions.AddAttribute(119, "ChildContent", (RenderFragment)(button =>
            {
                // While submitting, the button shows a small spinner and "Creating..."; otherwise
                // it shows a check icon and the localized label.
                if (_isSubmitting)
                {
                    button.OpenComponent<MudProgressCircular>(120);
                    button.AddComponentParameter(121, "Class", "ms-n1");
                    button.AddComponentParameter(122, "Size", Size.Small);
                    button.AddComponentParameter(123, "Indeterminate", true);
                    button.CloseComponent();
                    button.OpenComponent<MudText>(125);
                    button.AddComponentParameter(126, "Class", "ms-2");
                    button.AddAttribute(127, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(128, L["Creating"]);
                        text.AddContent(129, "...");
                    }));
                    button.CloseComponent();
                }
                else
                {
                    button.OpenComponent<MudIcon>(130);
                    button.AddComponentParameter(131, "Icon", Icons.Material.Filled.Check);
                    button.AddComponentParameter(132, "Class", "mr-1");
                    button.CloseComponent();
                    button.OpenComponent<MudText>(134);
                    button.AddAttribute(135, "ChildContent", (RenderFragment)(text => text.AddContent(136, L["CreateScope"])));
                    button.CloseComponent();
                }
            }));
            actions.CloseComponent();
        }

        /// <summary>
        /// Runs once before the first interactive render. A failure in `ListAsync` is not caught
        /// here, so it escapes to the framework rather than appearing in the page's alert.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Load API resources for dropdown
            var resources = await ApiResourceRepository.ListAsync(default);
            // Copies each repository row into the local DTO list that the dropdown loop iterates.
            _apiResources = resources.Select(r => new ApiResourceDto
            {
                Id = r.Id,
                Name = r.Name,
                DisplayName = r.DisplayName
            }).ToList();
        }

        /// <summary>
        /// Returns early if validation fails or the name already exists. Otherwise it creates the
        /// scope, shows success for about half a second and navigates away. Any exception is logged
        /// and shown in the error alert.
        /// </summary>
        private async Task HandleSubmit()
        {
            // Validation runs first so that `_isFormValid` reflects the current field values
            // before it is checked on the next line.
            await _form.Validate();
            if (!_isFormValid) return;

            // State is reset before the first await, so the following render shows the busy button
            // and no old alerts.
            _isSubmitting = true;
            _errorMessage = null;
            _success = false;

            try
            {
                // Check if scope already exists
                var existingScope = await ScopeManager.FindByNameAsync(_model.Name);
                if (existingScope != null)
                {
                    _errorMessage = $"Scope '{_model.Name}' already exists.";
                    // Returning from inside `try` still runs `finally`, so the button is
                    // re-enabled after a duplicate-name rejection.
                    return;
                }
                // Only the name, display name and description come from the form. The resource is
                // added separately below.
                var scope = new OpenIddictScopeDescriptor
                {
                    Name = _model.Name,
                    DisplayName = _model.DisplayName,
                    Description = _model.Description
                };

                // Add resources if specified
                if (!string.IsNullOrWhiteSpace(_model.SelectedResource))
                {
                    scope.Resources.Add(_model.SelectedResource);
                }

                // The scope manager persists the descriptor; any error it raises is handled by the
                // catch block below.
                await ScopeManager.CreateAsync(scope);
                _success = true;

                // The await lets Blazor render the success alert, which stays visible for about
                // 500 ms before navigation leaves the page.
                await Task.Delay(500);
                Navigation.NavigateTo("/admin/api-scopes");
            }
            catch (Exception ex)
            {
                // Logs the full exception with its type name and message as structured fields for
                // searching.
                Logger.LogError(ex, "[ApiResources.CreateScope] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
                // The raw exception message is shown directly in the error alert.
                _errorMessage = ex.Message;
            }
            finally
            {
                // Runs on every exit path — success, duplicate name or exception — so the submit
                // button is never left disabled.
                _isSubmitting = false;
            }
        }
    }
}
