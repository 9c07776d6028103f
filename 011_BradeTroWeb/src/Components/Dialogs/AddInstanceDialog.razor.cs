/*
 * Renders a PostgreSQL registration form as a MudDialog built directly with RenderTreeBuilder, and
 * keeps every input in private fields through Value/ValueChanged pairs. Each edit goes through an
 * EventCallback bound to this component, so the component re-renders and the submit button's
 * Disabled rule is checked again. Submitting sends the current field values to the agent. Success
 * closes the dialog and passes on the agent's return value; failure keeps the dialog open with an
 * error snackbar so the user can correct the input and retry.
 */
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

/// <summary>
/// MudDialog is supplied by the enclosing dialog as a cascading value, and both Cancel and
/// TestAndAdd end the dialog through it.
/// </summary>
public class AddInstanceDialog : ComponentBase
{
    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IAgentClient Agent { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;

    /// <summary>
    /// Form state; these initial values prefill the inputs, so the form opens at localhost, port
    /// 5432, user postgres, with an empty name and password.
    /// </summary>
    private string _name = "";
    private string _host = "localhost";
    private int _port = 5432;
    private string _user = "postgres";
    private string _password = "";
    /// <summary>
    /// True while the agent call is running; it disables the submit button and adds the spinner to
    /// its label.
    /// </summary>
    private bool _testing;

    /// <summary>
    /// Blazor's diff matches frames between renders by the constant sequence numbers given to each
    /// builder call. New frames need numbers not already used in this method, and the numbers must
    /// stay literals rather than be computed at runtime.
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
                fields.AddComponentParameter(13, "Placeholder", "Local PostgreSQL");
                fields.AddComponentParameter(14, "Variant", Variant.Outlined);
                fields.AddComponentParameter(15, "Value", _name);
                // The callback's receiver is this component, so Blazor re-renders it after the
                // write; that is how the submit button becomes enabled once a name is entered.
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
                // The field accepts values from 1 to 65535, the TCP port range.
                fields.AddComponentParameter(28, "Max", 65535);
                fields.AddComponentParameter(29, "Variant", Variant.Outlined);
                fields.AddComponentParameter(30, "Value", _port);
                fields.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _port = value));
                fields.CloseComponent();

                fields.OpenComponent<MudTextField<string>>(33);
                fields.AddComponentParameter(34, "Label", Loc["Username"]);
                fields.AddComponentParameter(35, "Placeholder", "postgres");
                fields.AddComponentParameter(36, "Variant", Variant.Outlined);
                fields.AddComponentParameter(37, "Value", _user);
                fields.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _user = value));
                fields.CloseComponent();

                fields.OpenComponent<MudTextField<string>>(40);
                fields.AddComponentParameter(41, "Label", Loc["Password"]);
                // Masks the characters in the browser; the bound value is still the typed text.
                fields.AddComponentParameter(42, "InputType", InputType.Password);
                fields.AddComponentParameter(43, "Variant", Variant.Outlined);
                fields.AddComponentParameter(44, "Value", _password);
                fields.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
                fields.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(46, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(47);
            actions.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(49, "ChildContent", (RenderFragment)(label => label.AddContent(50, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(52);
            actions.AddComponentParameter(53, "Color", Color.Primary);
            actions.AddComponentParameter(54, "Variant", Variant.Filled);
            actions.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAndAdd));
            // Only the name and the running flag are checked. For example, with _name empty the
            // button stays disabled; once a name is typed and no call is running, both sides are
            // false and the button can be clicked.
            actions.AddComponentParameter(56, "Disabled", _testing || string.IsNullOrEmpty(_name));
            actions.AddAttribute(57, "ChildContent", (RenderFragment)(label =>
            {
                // The spinner appears only during a call, next to the unchanged label.
                if (_testing)
                {
                    label.OpenComponent<MudProgressCircular>(58);
                    label.AddComponentParameter(59, "Size", Size.Small);
                    label.AddComponentParameter(60, "Indeterminate", true);
                    label.AddComponentParameter(61, "Class", "mr-2");
                    label.CloseComponent();
                }
                label.AddContent(62, Loc["AddInstance"]);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// _testing is set before the await, so when the handler yields Blazor renders the disabled
    /// button with its spinner. On success the dialog closes with DialogResult.Ok carrying whatever
    /// AddPostgresInstanceAsync returned. Any exception adds its message to the localized failure
    /// text in an error snackbar and leaves the dialog open. The finally block clears _testing in
    /// both cases, and the render after the handler completes enables the button again.
    /// </summary>
    protected async Task TestAndAdd()
    {
        _testing = true;
        try
        {
            var result = await Agent.AddPostgresInstanceAsync(_name, _host, _port, _user, _password);
            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (Exception ex)
        {
            Snackbar.Add(Loc["InstanceAddFailed"] + ": " + ex.Message, Severity.Error);
        }
        finally
        {
            _testing = false;
        }
    }
}
