/*
 * Renders a dialog that collects a username, a password and an optional comma-separated list of
 * roles, then asks the agent client to create that PostgreSQL user on the instance given by
 * InstanceId. Each text field writes into a private field, and the username and password together
 * decide whether the Create button is enabled. Create turns the role text into an array, calls the
 * agent, reports the outcome in a snackbar and closes with Ok(true) only on success. The dialog
 * instance arrives as a cascading parameter, so the component must be shown through the MudBlazor
 * dialog service.
 */
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class CreateUserDialog : ComponentBase
{
    [CascadingParameter] public MudBlazor.IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IAgentClient Agent { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Parameter] public string InstanceId { get; set; } = "";

    private string _username = "";
    /// <summary>
    /// Kept in plain component state for the dialog's lifetime and sent as entered; the field hides
    /// it only on screen.
    /// </summary>
    private string _password = "";
    private string _roles = "";

    /// <summary>
    /// Blazor uses these literal sequence numbers to match elements between renders, so any new
    /// element needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.h6);
            content.AddComponentParameter(4, "Class", "mb-4");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, Loc["CreateUser"])));
            content.CloseComponent();
            content.AddMarkupContent(7, "\n        ");
            content.OpenComponent<MudStack>(8);
            content.AddComponentParameter(9, "Spacing", 3);
            content.AddAttribute(10, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<MudTextField<string>>(11);
                fields.AddComponentParameter(12, "Label", Loc["Username"]);
                fields.AddComponentParameter(13, "Placeholder", "new_user");
                fields.AddComponentParameter(14, "Variant", Variant.Outlined);
                fields.AddComponentParameter(15, "Value", _username);
                fields.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _username = value));
                fields.CloseComponent();
                fields.AddMarkupContent(17, "\n            ");
                fields.OpenComponent<MudTextField<string>>(18);
                fields.AddComponentParameter(19, "Label", Loc["Password"]);
                fields.AddComponentParameter(20, "InputType", InputType.Password);
                fields.AddComponentParameter(21, "Variant", Variant.Outlined);
                fields.AddComponentParameter(22, "Value", _password);
                fields.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
                fields.CloseComponent();
                fields.AddMarkupContent(24, "\n            ");
                fields.OpenComponent<MudTextField<string>>(25);
                fields.AddComponentParameter(26, "Label", Loc["Roles"]);
                fields.AddComponentParameter(27, "Variant", Variant.Outlined);
                fields.AddComponentParameter(28, "HelperText", Loc["RolesHint"]);
                fields.AddComponentParameter(29, "Value", _roles);
                // The raw text is stored as typed, with spaces and stray commas, and is parsed
                // only in Create.
                fields.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _roles = value));
                fields.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(31, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(32);
            actions.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, Loc["Cancel"])));
            actions.CloseComponent();
            actions.AddMarkupContent(36, "\n        ");
            actions.OpenComponent<MudButton>(37);
            actions.AddComponentParameter(38, "Color", Color.Primary);
            actions.AddComponentParameter(39, "Variant", Variant.Filled);
            actions.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            // Both fields must be non-empty, and because they update on blur, the button enables
            // only after the second field loses focus.
            actions.AddComponentParameter(41, "Disabled", string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password));
            actions.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, Loc["CreateUser"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected void Cancel() => MudDialog!.Cancel();

    protected async Task Create()
    {
        try
        {
            // For example, " admin, ,readonly " becomes ["admin", "readonly"] and an empty string
            // becomes null, while text of only spaces or commas becomes an empty array rather than
            // null.
            var roles = string.IsNullOrEmpty(_roles)
                ? null
                : _roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            await Agent.CreatePostgresUserAsync(InstanceId, _username, _password, roles);
            Snackbar.Add(Loc["UserCreated"], Severity.Success);
            // Reached only when the agent call returns without throwing.
            MudDialog!.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            // The exception message follows the localized prefix, and the dialog stays open for a
            // retry.
            Snackbar.Add($"{Loc["CreateFailed"]}: {ex.Message}", Severity.Error);
        }
    }
}
