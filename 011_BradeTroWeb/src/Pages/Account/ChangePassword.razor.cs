/*
 * Renders a signed-in user's password change form as a hand-built render tree and sends the change
 * as a MediatR command. OnInitializedAsync reads the auth state, redirects anonymous users to
 * login, takes the user's Guid from the name-identifier claim and clears _loading; until then
 * BuildPaperContent shows only a spinner. The three password fields write straight into _model
 * through AddPasswordField callbacks. The submit button calls HandleSubmit, which checks the
 * fields, sends ChangePasswordCommand with _userId, and on success clears the model, waits and
 * navigates to the profile. The error and success texts live in two fields that drive dismissible
 * alerts above the form.
 */
using System.ComponentModel.DataAnnotations;
using MelneVex.Identity.Application.Users.Commands;
using MelneVex.Identity.Domain.Common;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Pages.Account;

/// <summary>
/// Password change page.
/// </summary>
[Authorize]
[Route("/account/change-password")]
public class ChangePassword : ComponentBase
{
    /// <summary>
    /// SVG markup strings passed to MudBlazor's Icon, StartIcon and AdornmentIcon parameters, which
    /// accept raw SVG content.
    /// </summary>
    private const string ArrowBackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string KeyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";
    private const string LockIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z\"/>";
    private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

    /// <summary>
    /// Blazor injects these after construction; default! only silences nullable warnings, so none
    /// of them can be used in the constructor.
    /// </summary>
    [Inject] private ISender Sender { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ILogger<ChangePassword> Logger { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;

    /// <summary>
    /// Blazor fills this from posted form data in static server rendering; the interactive form
    /// below reads and writes _model instead.
    /// </summary>
    [SupplyParameterFromForm]
    private ChangePasswordModel? _formModel { get; set; }

    /// <summary>
    /// The live form state: field callbacks assign into it, HandleSubmit reads it, and a successful
    /// change replaces it with a new instance so the fields render empty.
    /// </summary>
    private ChangePasswordModel _model = new();
    /// <summary>
    /// Starts true so the first render shows only the spinner; OnInitializedAsync sets it to false
    /// after reading the user id.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True while the command is in flight and through the delay after success, which disables the
    /// submit button and shows its small spinner.
    /// </summary>
    private bool _isSubmitting;
    /// <summary>
    /// Null means no alert; each message field renders its own dismissible alert, and closing the
    /// alert sets the field back to null.
    /// </summary>
    private string? _errorMessage;
    private string? _successMessage;
    /// <summary>
    /// Set from the name-identifier claim; if the claim is missing or is not a Guid, it keeps its
    /// default value, and that value goes into the command.
    /// </summary>
    private Guid _userId;

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders. Each
    /// RenderFragment lambda gets its own builder, so its numbering is independent of the parent's.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title is the localized ChangePassword text followed by " - MelneVex".
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, this.Loc["ChangePassword"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "window-page");
        builder.AddAttribute(6, "style", "max-width: 560px; margin: 0 auto;");

        builder.OpenComponent<MudStack>(7);
        builder.AddComponentParameter(8, "Row", true);
        builder.AddComponentParameter(9, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(10, "Spacing", 2);
        builder.AddComponentParameter(11, "Class", "mb-4");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudIconButton>(13);
            // The back button links to the profile page, the same target as the Cancel button.
            header.AddComponentParameter(14, "Icon", ArrowBackIcon);
            header.AddComponentParameter(15, "Href", "/account/profile");
            header.AddComponentParameter(16, "Size", Size.Small);
            header.CloseComponent();

            header.OpenComponent<MudText>(17);
            header.AddComponentParameter(18, "Typo", Typo.h4);
            header.AddAttribute(19, "ChildContent", (RenderFragment)(heading =>
            {
                heading.OpenComponent<MudIcon>(20);
                heading.AddComponentParameter(21, "Icon", KeyIcon);
                heading.AddComponentParameter(22, "Class", "mr-2");
                heading.CloseComponent();
                heading.AddContent(23, this.Loc["ChangePassword"]);
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(24);
        builder.AddComponentParameter(25, "Elevation", 2);
        builder.AddComponentParameter(26, "Class", "pa-6");
        // A method group cast to RenderFragment, so BuildPaperContent runs with its own builder
        // and its sequence numbers restart at 0.
        builder.AddAttribute(27, "ChildContent", (RenderFragment)this.BuildPaperContent);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildPaperContent(RenderTreeBuilder builder)
    {
        // While loading, only the spinner is rendered and the method returns early, so the alerts
        // and form never appear before OnInitializedAsync finishes. For an anonymous user who is
        // being redirected, this state stays on screen until navigation happens.
        if (this._loading)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "display: flex; justify-content: center; padding: 40px;");
            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (this._errorMessage != null)
        {
            builder.OpenComponent<MudAlert>(4);
            builder.AddComponentParameter(5, "Severity", Severity.Error);
            builder.AddComponentParameter(6, "Class", "mb-3");
            builder.AddComponentParameter(7, "ShowCloseIcon", true);
            // The EventCallback is created with this as receiver, so the component re-renders
            // after the message is cleared and the alert disappears.
            builder.AddComponentParameter(8, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => this._errorMessage = null));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(alert => alert.AddContent(10, this._errorMessage)));
            builder.CloseComponent();
        }

        // HandleSubmit clears both messages before it sends the command, so each attempt starts
        // with no alerts showing.
        if (this._successMessage != null)
        {
            builder.OpenComponent<MudAlert>(11);
            builder.AddComponentParameter(12, "Severity", Severity.Success);
            builder.AddComponentParameter(13, "Class", "mb-3");
            builder.AddComponentParameter(14, "ShowCloseIcon", true);
            builder.AddComponentParameter(15, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => this._successMessage = null));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(alert => alert.AddContent(17, this._successMessage)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudStack>(18);
        builder.AddComponentParameter(19, "Spacing", 3);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(form =>
        {
            // Each field passes in the current value and passes out a setter lambda, giving
            // two-way binding without @bind: typing updates _model, and the next render feeds the
            // new value back.
            this.AddPasswordField(form, 21, this.Loc["CurrentPassword"], this._model.CurrentPassword, value => this._model.CurrentPassword = value);
            this.AddPasswordField(form, 22, this.Loc["NewPassword"], this._model.NewPassword, value => this._model.NewPassword = value);

            form.OpenComponent<MudText>(23);
            form.AddComponentParameter(24, "Typo", Typo.caption);
            form.AddComponentParameter(25, "Color", Color.Default);
            form.AddComponentParameter(26, "Class", "ml-2");
            form.AddAttribute(27, "ChildContent", (RenderFragment)(hint => hint.AddContent(28, this.Loc["PasswordMinLength"])));
            form.CloseComponent();

            // The confirm field uses sequence 29, after the hint's 23-28 range; each
            // AddPasswordField call takes up only its one region number in this builder.
            this.AddPasswordField(form, 29, this.Loc["ConfirmPassword"], this._model.ConfirmPassword, value => this._model.ConfirmPassword = value);

            form.OpenComponent<MudStack>(30);
            form.AddComponentParameter(31, "Row", true);
            form.AddComponentParameter(32, "Justify", (Justify?)Justify.SpaceBetween);
            form.AddComponentParameter(33, "Class", "mt-2");
            form.AddAttribute(34, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(35);
                actions.AddComponentParameter(36, "Variant", Variant.Text);
                actions.AddComponentParameter(37, "Href", "/account/profile");
                actions.AddComponentParameter(38, "StartIcon", CloseIcon);
                actions.AddAttribute(39, "ChildContent", (RenderFragment)(cancel => cancel.AddContent(40, this.Loc["Cancel"])));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(41);
                actions.AddComponentParameter(42, "Variant", Variant.Filled);
                actions.AddComponentParameter(43, "Color", Color.Primary);
                // Using this as receiver makes Blazor re-render when HandleSubmit first yields at
                // Send, which shows the submitting spinner, and again when the task finishes.
                actions.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(this.HandleSubmit)));
                // Disabled while submitting, so a second click cannot send the command again while
                // the first is in flight.
                actions.AddComponentParameter(45, "Disabled", this._isSubmitting);
                actions.AddComponentParameter(46, "StartIcon", CheckIcon);
                actions.AddAttribute(47, "ChildContent", (RenderFragment)(submit =>
                {
                    if (this._isSubmitting)
                    {
                        submit.OpenComponent<MudProgressCircular>(48);
                        submit.AddComponentParameter(49, "Size", Size.Small);
                        submit.AddComponentParameter(50, "Indeterminate", true);
                        submit.AddComponentParameter(51, "Class", "mr-2");
                        submit.CloseComponent();
                    }

                    submit.AddContent(52, this.Loc["ChangePassword"]);
                }));
                actions.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// OpenRegion gives each field its own sequence space, so the inner numbers 0-9 can repeat
    /// across the three calls while the caller's number (21, 22 or 29) tells the fields apart.
    /// </summary>
    private void AddPasswordField(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Required", true);
        builder.AddComponentParameter(5, "InputType", InputType.Password);
        builder.AddComponentParameter(6, "Adornment", Adornment.Start);
        builder.AddComponentParameter(7, "AdornmentIcon", LockIcon);
        builder.AddComponentParameter(8, "Value", value);
        // Created with receiver this, so the page re-renders after setValue updates _model.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs once when the component initializes, and _loading stays true until it reaches its end.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await this.AuthStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;

        // Comparing against true makes both a missing Identity and a false IsAuthenticated count
        // as signed out.
        if (user.Identity?.IsAuthenticated != true)
        {
            this.Navigation.NavigateTo("/account/login");
            return;
        }

        // This URI is the standard name-identifier claim type, the same string as
        // ClaimTypes.NameIdentifier.
        var userIdClaim = user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
        if (!string.IsNullOrEmpty(userIdClaim))
        {
            // The return value of TryParse is ignored; on failure, the out parameter writes the
            // default Guid into _userId.
            Guid.TryParse(userIdClaim, out this._userId);
        }

        // Also reached when the claim is absent, so the form shows whether or not a user id was
        // found.
        this._loading = false;
    }

    /// <summary>
    /// Both local checks run before any other state changes, so a failed check leaves _isSubmitting
    /// false and only replaces _errorMessage; an earlier success message stays.
    /// </summary>
    private async Task HandleSubmit()
    {
        if (string.IsNullOrEmpty(this._model.CurrentPassword))
        {
            this._errorMessage = "Current password is required.";
            return;
        }

        // Ordinal comparison, so "Secret1" and "secret1" count as different values.
        if (this._model.NewPassword != this._model.ConfirmPassword)
        {
            this._errorMessage = "New passwords do not match.";
            return;
        }

        // Messages are cleared only after the checks pass, so an error from an earlier attempt
        // stays visible until a new request actually starts.
        this._isSubmitting = true;
        this._errorMessage = null;
        this._successMessage = null;

        try
        {
            // The command takes the user id, the current password and the new password by
            // position; the confirmation is not sent because it was already checked above.
            var command = new ChangePasswordCommand(this._userId, this._model.CurrentPassword, this._model.NewPassword);

            // The Send result is discarded and success is inferred from the absence of an
            // exception; any failure must be thrown as an exception to reach the catch blocks.
            _ = await this.Sender.Send(command);

            this._successMessage = "Password changed successfully!";
            // Replacing the model empties all three fields on the next render, which happens
            // during the delay.
            this._model = new();

            // Delay to show success message and allow audit to complete
            await Task.Delay(2000);
            // The finally block runs only after this navigation, so the submit button stays
            // disabled for the whole delay.
            this.Navigation.NavigateTo("account/profile");
        }
        catch (DomainException ex)
        {
            // DomainException messages are shown as they are, while other exceptions get an "An
            // error occurred:" prefix; both are logged with the type name and message.
            this.Logger.LogError(ex, "[Account.ChangePassword] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            this._errorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            this.Logger.LogError(ex, "[Account.ChangePassword] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            this._errorMessage = $"An error occurred: {ex.Message}";
        }
        finally
        {
            // Reset on every way out of the try block, so the button becomes enabled again after
            // any failure.
            this._isSubmitting = false;
        }
    }

    /// <summary>
    /// DataAnnotations rules for the form fields; Compare ties ConfirmPassword to NewPassword when
    /// the model is checked by a DataAnnotations validator. HandleSubmit repeats the
    /// current-password and match checks itself.
    /// </summary>
    public class ChangePasswordModel
    {
        [Required(ErrorMessage = "Current password is required")]
        public string CurrentPassword { get; set; } = string.Empty;

        [Required(ErrorMessage = "New password is required")]
        public string NewPassword { get; set; } = string.Empty;

        [Required(ErrorMessage = "Please confirm your password")]
        [Compare(nameof(NewPassword), ErrorMessage = "Passwords do not match")]
        public string ConfirmPassword { get; set; } = string.Empty;
    }
}
