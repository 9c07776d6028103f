/*
 * Renders a MudBlazor dialog that asks the operator to confirm either a shutdown or a restart. The
 * render tree is built in code rather than in markup. The IsRestart parameter chooses the icon,
 * the heading, the body text and the confirm label, and all visible text comes from the injected
 * localization service. Confirm closes the cascaded dialog instance with Ok(true), and Cancel
 * cancels it, so the caller tells the two outcomes apart by whether the result was canceled.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class ShutdownConfirmationDialog : ComponentBase
{
    /// <summary>
    /// Inline SVG markup passed to MudIcon's Icon parameter when IsRestart is true; PowerIcon is
    /// used otherwise.
    /// </summary>
    private const string RestartIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M12,5V2L8,6l4,4V7c3.31,0,6,2.69,6,6c0,2.97-2.17,5.43-5,5.91v2.02c3.95-0.49,7-3.85,7-7.93C20,8.58,16.42,5,12,5z\"/><path d=\"M6,13c0-1.65,0.67-3.15,1.76-4.24L6.34,7.34C4.9,8.79,4,10.79,4,13c0,4.08,3.05,7.44,7,7.93v-2.02 C8.17,18.43,6,15.97,6,13z\"/></g></g>";

    private const string PowerIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 3h-2v10h2V3zm4.83 2.17l-1.42 1.42C17.99 7.86 19 9.81 19 12c0 3.87-3.13 7-7 7s-7-3.13-7-7c0-2.19 1.01-4.14 2.58-5.42L6.17 5.17C4.23 6.82 3 9.26 3 12c0 4.97 4.03 9 9 9s9-4.03 9-9c0-2.74-1.23-5.18-3.17-6.83z\"/>";

    /// <summary>
    /// Set by MudBlazor's dialog provider when this component is shown as a dialog, and it must be
    /// set before Confirm or Cancel run.
    /// </summary>
    [CascadingParameter]
    public IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// False by default, which means shutdown; every text and icon choice in BuildRenderTree
    /// branches on this one flag.
    /// </summary>
    [Parameter]
    public bool IsRestart { get; set; }

    [Inject]
    private Services.Portal.ILocalizationService Loc { get; set; } = null!;

    /// <summary>
    /// The true payload carries no information of its own; the only decision the caller receives is
    /// Ok versus canceled.
    /// </summary>
    protected void Confirm() => MudDialog.Close(DialogResult.Ok(true));
    protected void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames across rerenders; keep
    /// each one unique and never compute them at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // The body is handed to MudDialog as a RenderFragment attribute named DialogContent, and
        // each nested builder writes into its own child's fragment.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 3);
            content.AddComponentParameter(4, "AlignItems", (AlignItems?)AlignItems.Center);
            content.AddComponentParameter(5, "Class", "pa-4");
            content.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(7);
                stack.AddComponentParameter(8, "Icon", IsRestart ? RestartIcon : PowerIcon);
                stack.AddComponentParameter(9, "Size", Size.Large);
                stack.AddComponentParameter(10, "Color", Color.Warning);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(12);
                stack.AddComponentParameter(13, "Typo", Typo.h5);
                stack.AddAttribute(14, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(15, IsRestart ? Loc["RestartSystem"] : Loc["ShutDownSystem"])));
                stack.CloseComponent();

                stack.OpenComponent<MudText>(17);
                stack.AddComponentParameter(18, "Typo", Typo.body1);
                stack.AddComponentParameter(19, "Color", Color.Default);
                stack.AddComponentParameter(20, "Style", "text-align: center");
                stack.AddAttribute(21, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(22, IsRestart ? Loc["SystemWillRestart"] : Loc["SystemWillPowerOff"])));
                stack.CloseComponent();

                // The physical-access warning appears for both restart and shutdown, unlike the
                // texts above it.
                stack.OpenComponent<MudAlert>(24);
                stack.AddComponentParameter(25, "Severity", Severity.Warning);
                stack.AddComponentParameter(26, "Dense", true);
                stack.AddAttribute(27, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(28, Loc["RequiresPhysicalAccess"])));
                stack.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(29, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(30);
            actions.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(32, "ChildContent", (RenderFragment)(button =>
                button.AddContent(33, Loc["Cancel"])));
            actions.CloseComponent();

            // The confirm button is filled and uses Color.Error in both modes, so only its label
            // follows IsRestart.
            actions.OpenComponent<MudButton>(35);
            actions.AddComponentParameter(36, "Variant", Variant.Filled);
            actions.AddComponentParameter(37, "Color", Color.Error);
            actions.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            actions.AddAttribute(39, "ChildContent", (RenderFragment)(button =>
                button.AddContent(40, IsRestart ? Loc["Restart"] : Loc["ShutDown"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
