/*
 * Shows a MudBlazor dialog with one text field, used to edit a single storage value, and returns
 * the edited string. OnInitialized copies the FieldValue parameter into the private _value, the
 * text field is bound to _value through Value and ValueChanged, and Confirm closes the dialog with
 * Ok(_value). Cancel cancels the dialog, so the caller gets no value back, and FieldValue itself
 * is never written.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class StorageEditDialog : ComponentBase
{
    [CascadingParameter]
    public IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// This is read only once, in OnInitialized, so if the caller changes it after the first render
    /// the field does not update.
    /// </summary>
    [Parameter]
    public string FieldValue { get; set; } = "";

    /// <summary>
    /// Used both as the heading text and as the text field's label.
    /// </summary>
    [Parameter]
    public string FieldLabel { get; set; } = "";

    [Parameter]
    public string FieldPlaceholder { get; set; } = "";

    /// <summary>
    /// Working copy that the field edits and Confirm returns; it is kept apart from FieldValue so
    /// that edits never flow back into the parameter.
    /// </summary>
    private string _value = "";

    [Inject]
    private Services.Portal.ILocalizationService Loc { get; set; } = null!;

    protected override void OnInitialized()
    {
        _value = FieldValue;
    }

    /// <summary>
    /// Returns _value exactly as typed, with no trimming or validation; for example, a field that
    /// starts as "a" and is cleared returns Ok("").
    /// </summary>
    protected void Confirm() => MudDialog.Close(DialogResult.Ok(_value));
    protected void Cancel() => MudDialog.Cancel();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 3);
            content.AddComponentParameter(4, "Class", "pa-4");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(6);
                stack.AddComponentParameter(7, "Typo", Typo.h6);
                stack.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(9, FieldLabel)));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(11);
                stack.AddComponentParameter(12, "Label", FieldLabel);
                stack.AddComponentParameter(13, "Placeholder", FieldPlaceholder);
                stack.AddComponentParameter(14, "AutoFocus", true);
                // Value and ValueChanged form a manual two-way binding: each change is stored into
                // _value, and because the callback's receiver is this component, Blazor rerenders
                // it and feeds _value back in as Value.
                stack.AddComponentParameter(15, "Value", _value);
                stack.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _value = value));
                stack.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(17, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(18);
            actions.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(20, "ChildContent", (RenderFragment)(button =>
                button.AddContent(21, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(23);
            actions.AddComponentParameter(24, "Variant", Variant.Filled);
            // The Save button is the only path that returns the edited value.
            actions.AddComponentParameter(25, "Color", Color.Primary);
            actions.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            actions.AddAttribute(27, "ChildContent", (RenderFragment)(button =>
                button.AddContent(28, Loc["Save"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
