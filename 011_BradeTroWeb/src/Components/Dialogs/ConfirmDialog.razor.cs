/*
 * Guards a destructive action by requiring the user to type ConfirmText before the confirm button
 * enables. The caller supplies Message and may override the default word. Each keystroke updates
 * _confirmInput and re-renders the dialog. On each render, _confirmed decides whether the button
 * is disabled. Confirming closes the dialog with true as the result data, and cancelling closes it
 * without data.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class ConfirmDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private ILocalizationService Loc { get; set; } = null!;

    [Parameter] public string Message { get; set; } = "";
    /// <summary>
    /// This is the word the user must type. It defaults to "confirm" when the caller does not set
    /// it.
    /// </summary>
    [Parameter] public string ConfirmText { get; set; } = "confirm";

    private string _confirmInput = "";
    /// <summary>
    /// The input is trimmed and compared ignoring case. For example, "  CONFIRM " matches
    /// "confirm", but "confirmed" does not. ConfirmText itself is not trimmed.
    /// </summary>
    private bool _confirmed => _confirmInput.Trim().Equals(ConfirmText, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ok(true) lets the caller tell a confirmation apart from a cancel.
    /// </summary>
    private void Confirm() => MudDialog.Close(DialogResult.Ok(true));
    private void Cancel() => MudDialog.Cancel();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddAttribute(3, "Typo", Typo.body1);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, Message)));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(6);
            // The localized label receives ConfirmText as a format argument, so the hint shows the
            // actual word required.
            content.AddAttribute(7, "Label", Loc["ConfirmDialogTypeHint", ConfirmText]);
            content.AddAttribute(8, "Value", _confirmInput);
            content.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => { _confirmInput = v; }));
            // Immediate re-evaluates _confirmed on every keystroke, so the button enables as soon
            // as the word matches, without leaving the field.
            content.AddAttribute(10, "Immediate", true);
            content.AddAttribute(11, "Variant", Variant.Outlined);
            content.AddAttribute(12, "Class", "mt-4");
            content.CloseComponent();
        }));
        builder.AddAttribute(13, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(14);
            actions.AddAttribute(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(18);
            actions.AddAttribute(19, "Color", Color.Error);
            actions.AddAttribute(20, "Variant", Variant.Filled);
            actions.AddAttribute(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            // The confirm button stays disabled until the typed text matches. It uses error colour
            // and a warning icon to mark the action as dangerous.
            actions.AddAttribute(22, "Disabled", !_confirmed);
            actions.AddAttribute(23, "StartIcon", Icons.Material.Filled.Warning);
            actions.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, Loc["Confirm"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
