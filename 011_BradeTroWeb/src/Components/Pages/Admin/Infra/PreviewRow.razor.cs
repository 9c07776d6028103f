/*
 * Builds one settings row by hand in a Blazor render tree: a faded icon, the Label as a caption,
 * the Value in a monospace box, and a copy icon button inside a tooltip. The only state is the
 * three parameters. Each render reads Label and Value afresh, and a click hands the current Value
 * to the parent through OnCopy, which does the copying.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Infra;

public class PreviewRow : ComponentBase
{
    /// <summary>
    /// Raw SVG path markup is passed straight to the Icon parameter, so no icon-set lookup is
    /// involved.
    /// </summary>
    private const string StorageIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";

    private const string CopyIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>";

    /// <summary>
    /// EditorRequired only warns when a caller leaves these out; the empty-string defaults keep an
    /// omitted Label or Value from being null.
    /// </summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter, EditorRequired] public string Value { get; set; } = "";
    [Parameter, EditorRequired] public EventCallback<string> OnCopy { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each sequence number belongs to one source position and must stay unique and unchanged.
        // Blazor's diff matches frames by these numbers, so renumbering or reusing one would cause
        // needless rebuilds or mismatched updates.
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudIcon>(5);
            row.AddComponentParameter(6, "Icon", StorageIcon);
            row.AddComponentParameter(7, "Size", Size.Small);
            row.AddComponentParameter(8, "Style", "opacity: 0.5;");
            row.CloseComponent();
            // Literal whitespace between the children, matching what a markup template would
            // produce.
            row.AddMarkupContent(9, "\n    ");

            row.OpenComponent<MudText>(10);
            row.AddComponentParameter(11, "Typo", Typo.caption);
            row.AddComponentParameter(12, "Color", Color.Secondary);
            row.AddComponentParameter(13, "Style", "min-width: 140px; font-weight: 500;");
            row.AddAttribute(14, "ChildContent", (RenderFragment)(label => label.AddContent(15, Label)));
            row.CloseComponent();
            row.AddMarkupContent(16, "\n    ");

            row.OpenComponent<MudText>(17);
            row.AddComponentParameter(18, "Typo", Typo.body2);
            row.AddComponentParameter(19, "Style",
                "font-family: monospace; font-size: 0.78rem;\n                    word-break: break-all; flex: 1;\n                    background: rgba(0,0,0,0.03);\n                    padding: 4px 8px; border-radius: 4px;");
            row.AddAttribute(20, "ChildContent", (RenderFragment)(value => value.AddContent(21, Value)));
            row.CloseComponent();
            row.AddMarkupContent(22, "\n    ");

            row.OpenComponent<MudTooltip>(23);
            row.AddComponentParameter(24, "Text", "Copy");
            row.AddAttribute(25, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(26);
                tooltip.AddComponentParameter(27, "Icon", CopyIcon);
                tooltip.AddComponentParameter(28, "Size", Size.Small);
                // A null or empty Value disables the button, so it can't be clicked when there is
                // nothing to copy.
                tooltip.AddComponentParameter(29, "Disabled", string.IsNullOrEmpty(Value));
                tooltip.AddComponentParameter(30, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCopy.InvokeAsync(Value)));
                tooltip.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
