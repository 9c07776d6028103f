/*
 * Collects a new password for the user named by Username and returns it to the caller that opened
 * the dialog. The render tree binds two password fields to private strings, and each edit
 * re-renders the dialog. On every render, _passwordMismatch is computed again from those strings.
 * It drives both the confirmation field's error state and whether Save is enabled. Cancel ends the
 * dialog without data. Save ends it with the new password string as the result data.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class ChangePasswordDialog : ComponentBase
{
    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private ILocalizationService Loc { get; set; } = null!;

    [Parameter] public string Username { get; set; } = "";

    private string _newPassword = "";
    private string _confirmPassword = "";

    /// <summary>
    /// An empty confirmation never counts as a mismatch, so the error shows only once something is
    /// typed. For example, new "abc" and confirm "" gives false, while confirm "ab" gives true.
    /// </summary>
    private bool _passwordMismatch => !string.IsNullOrEmpty(_confirmPassword) && _newPassword != _confirmPassword;

    protected void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Save repeats the mismatch check, so a click can never close the dialog with two different
    /// entries.
    /// </summary>
    protected void Save()
    {
        if (_passwordMismatch || _newPassword != _confirmPassword)
            return;
        // The result data is the plain string from the first field, with no trimming or other
        // checks.
        MudDialog.Close(DialogResult.Ok(_newPassword));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor can diff renders; they must
        // stay unique and stable when editing this tree.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddAttribute(3, "Typo", Typo.h6);
            content.AddAttribute(4, "Class", "mb-4");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(6, Loc["ChangePassword"]);
                title.AddContent(7, " - ");
                title.AddContent(8, Username);
            }));
            content.CloseComponent();

            content.OpenComponent<MudStack>(9);
            content.AddAttribute(10, "Spacing", 3);
            content.AddAttribute(11, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<MudTextField<string>>(12);
                fields.AddAttribute(13, "Label", Loc["Password"]);
                fields.AddAttribute(14, "InputType", InputType.Password);
                fields.AddAttribute(15, "Variant", Variant.Outlined);
                fields.AddAttribute(16, "Value", _newPassword);
                // Setting the field inside an EventCallback created on this component triggers a
                // re-render, which re-evaluates the Error and Disabled bindings below.
                fields.AddAttribute(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newPassword = value; }));
                fields.CloseComponent();

                fields.OpenComponent<MudTextField<string>>(18);
                fields.AddAttribute(19, "Label", Loc["ConfirmPassword"]);
                fields.AddAttribute(20, "InputType", InputType.Password);
                fields.AddAttribute(21, "Variant", Variant.Outlined);
                // Error and ErrorText pair up: the localized mismatch text appears only while
                // _passwordMismatch is true.
                fields.AddAttribute(22, "Error", _passwordMismatch);
                fields.AddAttribute(23, "ErrorText", Loc["PasswordMismatch"]);
                fields.AddAttribute(24, "Value", _confirmPassword);
                fields.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _confirmPassword = value; }));
                fields.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(26, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(27);
            actions.AddAttribute(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(31);
            actions.AddAttribute(32, "Color", Color.Primary);
            actions.AddAttribute(33, "Variant", Variant.Filled);
            actions.AddAttribute(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // Save stays disabled while the new password is empty or the entries differ. With new
            // "x" and confirm "", it is enabled, because an empty confirmation is not a mismatch.
            actions.AddAttribute(35, "Disabled", string.IsNullOrEmpty(_newPassword) || _passwordMismatch);
            actions.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, Loc["Save"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
