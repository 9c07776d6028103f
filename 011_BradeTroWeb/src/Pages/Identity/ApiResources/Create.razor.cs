/*
 * Renders a page where an administrator enters a name, an optional display name and a description,
 * then sends a CreateApiResourceCommand through MediatR. BuildRenderTree lays out the title, the
 * breadcrumbs and a centered card, and hands the card body to RenderCard, which splits it into
 * RenderCardContent (error alert and form) and RenderCardActions (Cancel and Create buttons). The
 * form binds straight into _model and reports its validity into _isFormValid. HandleSubmit
 * validates through the captured _form reference, sends the command, and then either navigates to
 * the list or stores the exception message in _errorMessage for the next render. _isSubmitting is
 * shared between HandleSubmit and the Create button so the button stays disabled while a request
 * runs.
 */
using MelneVex.Identity.Application.ApiResources.Commands;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace BradeTro.Web.Pages.Identity.ApiResources;

/// <summary>
/// Only users who satisfy the AdminOnly authorization policy can open this route. Both Cancel and a
/// successful submit lead back to /admin/api-resources.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/api-resources/create")]
public class Create : ComponentBase
{
    /// <summary>
    /// These three constants hold inline SVG path markup that is passed as the Icon or StartIcon
    /// value. They are used in the card header avatar, the Cancel button and the idle Create
    /// button, in that order.
    /// </summary>
    private const string ApiIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
    private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

    /// <summary>
    /// The logger is used only in HandleSubmit's catch block.
    /// </summary>
    [Inject] private ILogger<Create> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILocalizationService L { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ISender Sender { get; set; } = default!;


    /// <summary>
    /// Set by the reference capture in RenderCardContent when the form first renders. HandleSubmit
    /// dereferences it, so it relies on the form having rendered before the Create button can be
    /// clicked.
    /// </summary>
    private MudForm? _form;
    /// <summary>
    /// Starts false, is written only by the form's IsValidChanged callback, and is read by
    /// HandleSubmit after ValidateAsync.
    /// </summary>
    private bool _isFormValid;
    private bool _isSubmitting;
    /// <summary>
    /// A non-null value makes RenderCardContent show the error alert. HandleSubmit clears it before
    /// each send and sets it to the exception message on failure.
    /// </summary>
    private string? _errorMessage;

    /// <summary>
    /// The single instance the text fields write into through their ValueChanged callbacks, and the
    /// one whose values go into the command.
    /// </summary>
    private CreateApiResourceModel _model = new();

    public class CreateApiResourceModel
    {
        /// <summary>
        /// Name must be 1 to 200 characters of letters, digits, hyphens or underscores. For
        /// example, "dms-api" and "pss_api" match the pattern, while "dms api" and "dms.api" do
        /// not.
        /// </summary>
        [Required(ErrorMessage = "Resource name is required")]
        [MaxLength(200)]
        [RegularExpression(@"^[a-zA-Z0-9_-]+$", ErrorMessage = "Name can only contain letters, numbers, hyphens, and underscores")]
        public string Name { get; set; } = string.Empty;

        [MaxLength(200)]
        public string? DisplayName { get; set; }

        /// <summary>
        /// DisplayName is capped at 200 characters and Description at 500. Both may be null when
        /// left unfilled.
        /// </summary>
        [MaxLength(500)]
        public string? Description { get; set; }
    }

    /// <summary>
    /// The last crumb has no href and is disabled, so it marks the current page instead of acting
    /// as a link.
    /// </summary>
    private List<BreadcrumbItem> _breadcrumbs = new()
    {
        new BreadcrumbItem("Home", href: "/"),
        new BreadcrumbItem("API Resources", href: "/admin/api-resources"),
        new BreadcrumbItem("Create", href: null, disabled: true)
    };

    /// <summary>
    /// The renderer uses the sequence numbers in these builder calls to match frames between
    /// renders. Each call site should keep its own fixed literal, and none should be computed at
    /// runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["CreateApiResource"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenComponent<MudStack>(5);
        builder.AddComponentParameter(6, "Row", true);
        builder.AddComponentParameter(7, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(8, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(9, "Class", "mb-4");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudBreadcrumbs>(11);
            stack.AddComponentParameter(12, "Items", (IReadOnlyList<BreadcrumbItem>)_breadcrumbs);
            stack.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n\n");

        builder.OpenComponent<MudGrid>(14);
        builder.AddComponentParameter(15, "Justify", Justify.Center);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(17);
            // The card spans all 12 columns on extra-small screens, 8 on medium and 6 on large,
            // and the grid's center justification keeps it in the middle.
            grid.AddComponentParameter(18, "xs", 12);
            grid.AddComponentParameter(19, "md", 8);
            grid.AddComponentParameter(20, "lg", 6);
            grid.AddAttribute(21, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudCard>(22);
                item.AddComponentParameter(23, "Elevation", 2);
                item.AddAttribute(24, "ChildContent", (RenderFragment)RenderCard);
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderCard(RenderTreeBuilder card)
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
                icon.AddComponentParameter(32, "Icon", ApiIcon);
                icon.CloseComponent();
            }));
            avatar.CloseComponent();
        }));
        card.AddAttribute(33, "CardHeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(34);
            header.AddComponentParameter(35, "Typo", Typo.h6);
            header.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, L["CreateNewApiResource"])));
            header.CloseComponent();
        }));
        card.CloseComponent();
        card.AddMarkupContent(38, "\n            ");

        card.OpenComponent<MudCardContent>(39);
        card.AddAttribute(40, "ChildContent", (RenderFragment)RenderCardContent);
        card.CloseComponent();
        // Numbering jumps from 40 to 76 because 41 through 75 are used inside RenderCardContent,
        // which renders within this card's content component.
        card.AddMarkupContent(76, "\n            ");

        card.OpenComponent<MudCardActions>(77);
        card.AddAttribute(78, "ChildContent", (RenderFragment)RenderCardActions);
        card.CloseComponent();
    }

    private void RenderCardContent(RenderTreeBuilder content)
    {
        // The alert appears only after a failed submit has stored a message.
        if (_errorMessage != null)
        {
            content.OpenComponent<MudAlert>(41);
            content.AddComponentParameter(42, "Severity", Severity.Error);
            content.AddComponentParameter(43, "Class", "mb-4");
            content.AddAttribute(44, "ChildContent", (RenderFragment)(alert => alert.AddContent(45, _errorMessage)));
            content.CloseComponent();
        }

        content.OpenComponent<MudForm>(46);
        content.AddComponentParameter(47, "Model", (object)_model);
        // IsValid and IsValidChanged form a two-way binding: the form raises IsValidChanged when
        // its validity changes, and the lambda stores the new value in _isFormValid.
        content.AddComponentParameter(48, "IsValid", _isFormValid);
        content.AddComponentParameter(49, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _isFormValid = value));
        content.AddAttribute(50, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<MudTextField<string>>(51);
            form.AddComponentParameter(52, "Label", L["ResourceName"]);
            form.AddComponentParameter(53, "Required", true);
            form.AddComponentParameter(54, "RequiredError", "Resource name is required");
            form.AddComponentParameter(55, "Variant", Variant.Outlined);
            form.AddComponentParameter(56, "Class", "mb-4");
            form.AddComponentParameter(57, "HelperText", "Unique identifier (e.g., 'dms-api', 'pss-api')");
            form.AddComponentParameter(58, "Value", _model.Name);
            form.AddComponentParameter(111, "For", (Expression<Func<string>>)(() => _model.Name));
            // Each field's ValueChanged lambda writes straight into _model, so _model always holds
            // what was last typed. Only Name is marked Required on the field itself, and its error
            // text matches the model attribute's message.
            form.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Name = value));
            form.CloseComponent();
            form.AddMarkupContent(60, "\n                    ");

            form.OpenComponent<MudTextField<string>>(61);
            form.AddComponentParameter(62, "Label", L["DisplayName"]);
            form.AddComponentParameter(63, "Variant", Variant.Outlined);
            form.AddComponentParameter(64, "Class", "mb-4");
            form.AddComponentParameter(65, "Value", _model.DisplayName);
            form.AddComponentParameter(112, "For", (Expression<Func<string>>)(() => _model.DisplayName));
            form.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.DisplayName = value));
            form.CloseComponent();
            form.AddMarkupContent(67, "\n                    ");

            form.OpenComponent<MudTextField<string>>(68);
            form.AddComponentParameter(69, "Label", L["Description"]);
            form.AddComponentParameter(70, "Variant", Variant.Outlined);
            form.AddComponentParameter(71, "Class", "mb-4");
            form.AddComponentParameter(72, "Lines", 2);
            form.AddComponentParameter(73, "Value", _model.Description);
            form.AddComponentParameter(113, "For", (Expression<Func<string>>)(() => _model.Description));
            form.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Description = value));
            form.CloseComponent();
        }));
        // Captures the rendered MudForm instance into _form so HandleSubmit can call ValidateAsync
        // on it.
        content.AddComponentReferenceCapture(75, reference => _form = (MudForm)reference);
        content.CloseComponent();
    }

    private void RenderCardActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(79);
        actions.AddComponentParameter(80, "Variant", Variant.Outlined);
        // Cancel is a plain link, so nothing is validated or sent and any typed values are
        // discarded.
        actions.AddComponentParameter(81, "Href", "/admin/api-resources");
        actions.AddComponentParameter(82, "StartIcon", BackIcon);
        actions.AddAttribute(83, "ChildContent", (RenderFragment)(text => text.AddContent(84, "Cancel")));
        actions.CloseComponent();
        actions.AddMarkupContent(85, "\n                ");

        actions.OpenComponent<MudSpacer>(86);
        actions.CloseComponent();
        actions.AddMarkupContent(87, "\n                ");

        actions.OpenComponent<MudButton>(88);
        actions.AddComponentParameter(89, "Variant", Variant.Filled);
        actions.AddComponentParameter(90, "Color", Color.Primary);
        actions.AddComponentParameter(91, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
        // The button is disabled while _isSubmitting is true, so clicks during a pending send have
        // no effect.
        actions.AddComponentParameter(92, "Disabled", _isSubmitting);
        actions.AddAttribute(93, "ChildContent", (RenderFragment)(button =>
        {
            // While submitting, a small spinner and the Creating text replace the icon and label.
            // The early return stops the idle content from rendering as well.
            if (_isSubmitting)
            {
                button.OpenComponent<MudProgressCircular>(94);
                button.AddComponentParameter(95, "Class", "ms-n1");
                button.AddComponentParameter(96, "Size", Size.Small);
                button.AddComponentParameter(97, "Indeterminate", true);
                button.CloseComponent();
                button.AddMarkupContent(98, "\n                        ");
                button.OpenComponent<MudText>(99);
                button.AddComponentParameter(100, "Class", "ms-2");
                button.AddAttribute(101, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(102, L["Creating"]);
                    text.AddContent(103, "...");
                }));
                button.CloseComponent();
                return;
            }

            button.OpenComponent<MudIcon>(104);
            button.AddComponentParameter(105, "Icon", CheckIcon);
            button.AddComponentParameter(106, "Class", "mr-1");
            button.CloseComponent();
            button.AddMarkupContent(107, "\n                        ");
            button.OpenComponent<MudText>(108);
            button.AddAttribute(109, "ChildContent", (RenderFragment)(text => text.AddContent(110, L["Create"])));
            button.CloseComponent();
        }));
        actions.CloseComponent();
    }

    private async Task HandleSubmit()
    {
        // The form's IsValidChanged callback keeps _isFormValid current, so the check below
        // decides whether the command is sent. An invalid form returns without clearing any
        // earlier error message.
        await _form!.Validate();
        if (!_isFormValid)
        {
            return;
        }

        // _isSubmitting is set before the send and reset in finally, so the button becomes usable
        // again whether the command succeeds or throws.
        _isSubmitting = true;
        _errorMessage = null;

        try
        {
            // DisplayName and Description are sent as entered, which is null if a field was never
            // filled in.
            await Sender.Send(new CreateApiResourceCommand(_model.Name, _model.DisplayName, _model.Description));

            // Navigate back to the list view after successful creation.
            Navigation.NavigateTo("/admin/api-resources");
        }
        catch (Exception ex)
        {
            // Every exception type is caught here. The log records the exception together with its
            // type name and message, and the same message is then shown to the user in the alert
            // above the form.
            Logger.LogError(ex, "[ApiResources.Create] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            _isSubmitting = false;
        }
    }
}
