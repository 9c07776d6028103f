/*
 * Shows a label, a monospaced value and a copy button in one row. Clicking the button writes Value
 * to the browser clipboard through JS interop. The result is reported in a snackbar: a success
 * message that includes the Label, or a warning if the call throws.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using BradeTro.Web.Services.Portal;

namespace BradeTro.Web.Components.Shared;

/// <summary>
/// Read-only value row with an inline copy-to-clipboard button. Uses the browser's
/// navigator.clipboard API.
/// </summary>
public class CopyableField : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Any exception from the interop call is caught, for example when the browser rejects
    /// clipboard access. The user sees a warning and nothing propagates to the caller.
    /// </summary>
    private async Task CopyValue()
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Value);
            // Label is passed as an argument to the localized message, so the confirmation names
            // the field that was copied.
            Snackbar.Add(Loc["CopyableFieldCopied", Label], Severity.Success);
        }
        catch
        {
            Snackbar.Add(Loc["CopyableFieldCopyFailed"], Severity.Warning);
        }
    }

    [Inject] private ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// Both parameters default to empty strings, so an unset value renders and copies as empty text
    /// rather than null.
    /// </summary>
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string Value { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 1);
        builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(4, "Class", "mb-1");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudText>(6);
            row.AddComponentParameter(7, "Typo", Typo.body2);
            // The fixed minimum width keeps values aligned when several fields are stacked.
            row.AddComponentParameter(8, "Style", "min-width: 140px; font-weight: 500;");
            row.AddComponentParameter(9, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(10, Label);
                // The colon is always appended, even when Label is empty.
                text.AddContent(11, ":");
            }));
            row.CloseComponent();
            row.AddMarkupContent(12, "\n    ");

            row.OpenComponent<MudText>(13);
            row.AddComponentParameter(14, "Typo", Typo.body2);
            // flex: 1 lets the value take the remaining width, which pushes the copy button to the
            // row's end.
            row.AddComponentParameter(15, "Style", "font-family: monospace; flex: 1;");
            row.AddComponentParameter(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, Value)));
            row.CloseComponent();
            row.AddMarkupContent(18, "\n    ");

            row.OpenComponent<MudIconButton>(19);
            row.AddComponentParameter(20, "Icon", Icons.Material.Filled.ContentCopy);
            row.AddComponentParameter(21, "Size", Size.Small);
            row.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyValue));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
