/*
 * Renders a Redis registration form as a MudDialog built with RenderTreeBuilder, binding host,
 * port, optional password and database index to private fields through Value/ValueChanged
 * callbacks that re-render this component. Add sends the values to the agent and turns an empty
 * password into null before sending. It ignores the agent's return value: success shows a
 * confirmation snackbar and closes the dialog with a plain true. Failure shows an error snackbar
 * and keeps the dialog open for another try.
 */
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

/// <summary>
/// Cancel and Add end the dialog through the cascaded MudDialog instance.
/// </summary>
public class AddRedisInstanceDialog : ComponentBase
{
    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private IAgentClient Agent { get; set; } = null!;

    /// <summary>
    /// Defaults open the form at localhost, port 6379, database 0, with an empty name and no
    /// password.
    /// </summary>
    private string _name = "";
    private string _host = "localhost";
    private int _port = 6379;
    private string _password = "";
    private int _database;
    /// <summary>
    /// Set for the length of the agent call; it drives the Disabled state and the spinner of the
    /// submit button.
    /// </summary>
    private bool _adding;

    /// <summary>
    /// Sequence numbers are constant literals that Blazor's diff uses to match frames; a new frame
    /// needs a number not already used in this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.h6);
            content.AddComponentParameter(4, "Class", "mb-4");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, Loc["AddInstance"])));
            content.CloseComponent();

            content.OpenComponent<MudStack>(8);
            content.AddComponentParameter(9, "Spacing", 3);
            content.AddAttribute(10, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<MudTextField<string>>(11);
                fields.AddComponentParameter(12, "Label", Loc["Name"]);
                fields.AddComponentParameter(13, "Placeholder", "Local Redis");
                fields.AddComponentParameter(14, "Variant", Variant.Outlined);
                fields.AddComponentParameter(15, "Value", _name);
                // Because the receiver is this component, each write causes a re-render, so the
                // Disabled rule below sees the current name.
                fields.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
                fields.CloseComponent();

                fields.OpenComponent<MudTextField<string>>(18);
                fields.AddComponentParameter(19, "Label", "Host");
                fields.AddComponentParameter(20, "Placeholder", "localhost");
                fields.AddComponentParameter(21, "Variant", Variant.Outlined);
                fields.AddComponentParameter(22, "Value", _host);
                fields.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _host = value));
                fields.CloseComponent();

                fields.OpenComponent<MudNumericField<int>>(25);
                fields.AddComponentParameter(26, "Label", Loc["Port"]);
                fields.AddComponentParameter(27, "Min", 1);
                fields.AddComponentParameter(28, "Max", 65535);
                fields.AddComponentParameter(29, "Variant", Variant.Outlined);
                fields.AddComponentParameter(30, "Value", _port);
                fields.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _port = value));
                fields.CloseComponent();

                fields.OpenComponent<MudTextField<string>>(33);
                fields.AddComponentParameter(34, "Label", Loc["Password"]);
                fields.AddComponentParameter(35, "InputType", InputType.Password);
                fields.AddComponentParameter(36, "Variant", Variant.Outlined);
                fields.AddComponentParameter(37, "Value", _password);
                fields.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
                fields.CloseComponent();

                // The database index is limited to 0–15 in the field.
                fields.OpenComponent<MudNumericField<int>>(40);
                fields.AddComponentParameter(41, "Label", Loc["Database"]);
                fields.AddComponentParameter(42, "Min", 0);
                fields.AddComponentParameter(43, "Max", 15);
                fields.AddComponentParameter(44, "Variant", Variant.Outlined);
                fields.AddComponentParameter(45, "Value", _database);
                fields.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _database = value));
                fields.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(47, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(48);
            actions.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(50, "ChildContent", (RenderFragment)(label => label.AddContent(51, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(53);
            actions.AddComponentParameter(54, "Color", Color.Primary);
            actions.AddComponentParameter(55, "Variant", Variant.Filled);
            actions.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            // The button is disabled while the name is empty or a call is running, which also
            // keeps a second click from starting a parallel call.
            actions.AddComponentParameter(57, "Disabled", string.IsNullOrEmpty(_name) || _adding);
            actions.AddAttribute(58, "ChildContent", (RenderFragment)(label =>
            {
                // Only the spinner depends on _adding; the label text is the same in both states.
                if (_adding)
                {
                    label.OpenComponent<MudProgressCircular>(59);
                    label.AddComponentParameter(60, "Size", Size.Small);
                    label.AddComponentParameter(61, "Indeterminate", true);
                    label.AddComponentParameter(62, "Class", "mr-2");
                    label.CloseComponent();
                }
                label.AddContent(63, Loc["AddInstance"]);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// _adding is set before the await, so the button renders disabled with a spinner while the
    /// call is pending. Example: an empty password field is sent as null, and "secret" is sent
    /// unchanged. On success the confirmation snackbar is queued before the dialog closes, and the
    /// caller receives only true. On failure the exception message follows the localized failure
    /// text and the form keeps its values. The finally block resets _adding on both paths.
    /// </summary>
    protected async Task Add()
    {
        _adding = true;
        try
        {
            await Agent.AddRedisInstanceAsync(_name, _host, _port, string.IsNullOrEmpty(_password) ? null : _password, _database);
            Snackbar.Add(Loc["InstanceAdded"], Severity.Success);
            // The result carries true rather than anything from the agent.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            Snackbar.Add(Loc["InstanceAddFailed"] + ": " + ex.Message, Severity.Error);
        }
        finally
        {
            _adding = false;
        }
    }
}
