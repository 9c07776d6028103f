/*
 * Edits one API resource: on init it queries the resource by the route Id through MediatR and
 * copies its fields into a form model. On submit it validates the form, sends an update command
 * with the resource's Id and the edited fields, and returns to the list. The loading flag, the
 * loaded resource and the error message decide whether the markup shows a spinner, a not-found
 * alert or the form.
 */
using MelneVex.Identity.Application.ApiResources.Commands;
using MelneVex.Identity.Application.ApiResources.Queries;
using MelneVex.Identity.Domain.ApiResources;
using BradeTro.Web.Services.Portal;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.ComponentModel.DataAnnotations;

namespace BradeTro.Web.Pages.Identity.ApiResources;

/// <summary>
/// Edit API resource page - modify existing API resource.
/// </summary>
public partial class Edit : ComponentBase
{
    [Parameter]
    public Guid Id { get; set; }

    [Inject] private ISender Sender { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private MelneVex.Platform.Services.Services.UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private ILogger<Edit> Logger { get; set; } = null!;
    [Inject] private ILocalizationService L { get; set; } = null!;

    private MudBlazor.MudForm _form = null!;
    private EditApiResourceModel _model = new();
    private bool _isFormValid;

    private ApiResource? _resource;
    private bool _isLoading = true;
    private bool _isSubmitting;
    private string? _errorMessage;
    private List<BreadcrumbItem> _breadcrumbs = new()
    {
        new("Home", "/"),
        new("API Resources", "/admin/api-resources"),
        new("Edit", null, true)
    };

    protected override async Task OnInitializedAsync()
    {
        // A null result leaves _resource unset, so the markup shows the not-found alert.
        _resource = await Sender.Send(new GetApiResourceByIdQuery(Id));

        if (_resource != null)
        {
            _model = new EditApiResourceModel
            {
                Name = _resource.Name,
                DisplayName = _resource.DisplayName,
                Description = _resource.Description
            };
        }

        // Cleared whether or not the resource was found, so the spinner always gives way to either
        // the form or the alert.
        _isLoading = false;
    }

    private async Task HandleSubmit()
    {
        // Without a loaded resource there is no Id to update.
        if (_resource == null) return;

        // Validation runs first so the bound _isFormValid reflects the current input before it is
        // checked.
        await _form.Validate();
        if (!_isFormValid)
            return;

        // This disables the save button until the finally block clears it, including after a
        // failure.
        _isSubmitting = true;
        _errorMessage = null;

        try
        {
            await Sender.Send(new UpdateApiResourceCommand(
                _resource.Id,
                _model.Name,
                _model.DisplayName,
                _model.Description));

            Navigation.NavigateTo("/admin/api-resources");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[ApiResources.Edit] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // The message appears in the alert above the form, and the user stays on the page.
            _errorMessage = ex.Message;
        }
        finally
        {
            _isSubmitting = false;
        }
    }

    public class EditApiResourceModel
    {
        /// <summary>
        /// "dms-api" passes the pattern, while "dms api" fails because of the space.
        /// </summary>
        [Required(ErrorMessage = "Resource name is required")]
        [MaxLength(200)]
        [RegularExpression(@"^[a-zA-Z0-9_-]+$", ErrorMessage = "Name can only contain letters, numbers, hyphens, and underscores")]
        public string Name { get; set; } = string.Empty;

        [MaxLength(200)]
        public string? DisplayName { get; set; }

        [MaxLength(500)]
        public string? Description { get; set; }
    }
}
