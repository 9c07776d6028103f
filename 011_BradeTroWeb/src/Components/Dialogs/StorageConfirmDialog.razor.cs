/*
 * Renders a MudBlazor dialog that confirms a storage reset, with a fixed localized heading and a
 * warning alert holding text supplied by the caller. The caller sets ContentText, ButtonText and
 * Color; Confirm closes the dialog with Ok(true) and Cancel cancels it, both through the cascaded
 * IMudDialogInstance. The tree is built in code with fixed sequence numbers for Blazor's diff.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class StorageConfirmDialog : ComponentBase
{
    [CascadingParameter]
    public IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Shown inside the warning alert and empty by default, so a caller that omits it gets an alert
    /// with no text.
    /// </summary>
    [Parameter]
    public string ContentText { get; set; } = "";

    /// <summary>
    /// The default label is a literal, not a localized string like the Cancel label.
    /// </summary>
    [Parameter]
    public string ButtonText { get; set; } = "Confirm";

    /// <summary>
    /// This property shares its name with the MudBlazor Color type, and C# resolves Color.Error in
    /// the initializer to the enum member.
    /// </summary>
    [Parameter]
    public Color Color { get; set; } = Color.Error;

    [Inject]
    private Services.Portal.ILocalizationService Loc { get; set; } = null!;

    protected void Confirm() => MudDialog.Close(DialogResult.Ok(true));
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
                // The heading is always the ConfirmReset string, whatever ContentText says.
                stack.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(9, Loc["ConfirmReset"])));
                stack.CloseComponent();

                stack.OpenComponent<MudAlert>(11);
                stack.AddComponentParameter(12, "Severity", Severity.Warning);
                stack.AddAttribute(13, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(14, ContentText)));
                stack.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(15, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(16);
            actions.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(18, "ChildContent", (RenderFragment)(button =>
                button.AddContent(19, Loc["Cancel"])));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(21);
            actions.AddComponentParameter(22, "Variant", Variant.Filled);
            // Color here is this component's parameter, so the caller controls only the confirm
            // button's color; Cancel keeps the default look.
            actions.AddComponentParameter(23, "Color", Color);
            actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            actions.AddAttribute(25, "ChildContent", (RenderFragment)(button =>
                button.AddContent(26, ButtonText)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
