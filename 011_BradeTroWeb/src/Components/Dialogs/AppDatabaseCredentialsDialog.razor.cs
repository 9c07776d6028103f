/*
 * Builds a Blazor modal by hand through RenderTreeBuilder calls. It shows the provisioned database
 * details from Info, with copy buttons, and a checkbox that gates the close button.
 * BuildRenderTree puts RenderBody into the dialog's content slot and RenderActions into its
 * actions slot. Both read the shared _acknowledged field, so ticking the checkbox re-renders the
 * component and enables Done. Every copy button comes from RenderCopyButton, which calls
 * CopyToClipboard and reports the outcome in a snackbar. Done then closes the dialog with an
 * Ok(true) result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;

namespace BradeTro.Web.Components.Dialogs;

/// <summary>
/// Provisioned-DB credentials dialog.
///
/// Why a dialog and not an inline panel: giving the user a modal they have
/// to actively close (by clicking a "Done" button that stays disabled until
/// they confirm they saved the credentials) maximises the chance the password
/// gets copied before navigating away.
/// </summary>
public class AppDatabaseCredentialsDialog : ComponentBase
{
    /// <summary>
    /// Supplied as a cascading value rather than passed by the caller. Done calls Close on it, so
    /// the component must be rendered where this instance is cascaded.
    /// </summary>
    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;

    /// <summary>
    /// Defaults to an empty DTO, so rendering never dereferences null. Each displayed field is
    /// written into the markup exactly as it stands.
    /// </summary>
    [Parameter] public AppDatabaseInfoDto Info { get; set; } = new();

    /// <summary>
    /// Starts false, so Done is disabled when the dialog opens. Only the checkbox's ValueChanged
    /// callback ever changes it.
    /// </summary>
    private bool _acknowledged = false;

    /// <summary>
    /// Every fragment lambda gets its own builder with its own sequence space, which is why
    /// numbering restarts at 0 inside each one. Sequence numbers must stay constant literals so the
    /// renderer can diff the tree between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(0);
            content.AddComponentParameter(1, "Spacing", 3);
            content.AddAttribute(2, "ChildContent", (RenderFragment)RenderBody);
            content.CloseComponent();
        }));
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Warning);
        builder.AddComponentParameter(2, "Icon", Icons.Material.Filled.Warning);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudText>(0);
            alert.AddComponentParameter(1, "Typo", Typo.body2);
            alert.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenElement(0, "strong");
                text.AddContent(1, Loc["SaveCredentialsWarning"]);
                text.CloseElement();
            }));
            alert.CloseComponent();
            // Keeps a space between the bold warning and the description that follows it.
            alert.AddMarkupContent(3, " ");
            alert.OpenComponent<MudText>(4);
            alert.AddComponentParameter(5, "Typo", Typo.body2);
            alert.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["SaveCredentialsDescription"])));
            alert.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h6);
        builder.AddComponentParameter(6, "Color", Color.Success);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(heading =>
        {
            heading.OpenComponent<MudIcon>(0);
            heading.AddComponentParameter(1, "Icon", Icons.Material.Filled.CheckCircle);
            heading.AddComponentParameter(2, "Class", "mr-1");
            heading.CloseComponent();
            heading.AddMarkupContent(3, " ");
            heading.AddContent(4, Loc["AppDatabaseProvisioned"]);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSimpleTable>(8);
        builder.AddComponentParameter(9, "Dense", true);
        builder.AddComponentParameter(10, "Elevation", 0);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(table =>
        {
            table.OpenElement(0, "tbody");
            // Each row is written inside its own region at sequence 1 to 4. That lets
            // RenderCredentialRow reuse sequences 0 to 9 internally without colliding with its
            // siblings.
            RenderCredentialRow(table, 1, "AppName", Info.AppName);
            RenderCredentialRow(table, 2, "DatabaseName", Info.DatabaseName);
            // The Username label is filled from RoleName.
            RenderCredentialRow(table, 3, "Username", Info.RoleName);
            // Only the password row gets user-select: all, so a single click selects the whole
            // value.
            RenderCredentialRow(table, 4, "Password", Info.Password, "user-select: all;");
            table.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(12);
        builder.AddComponentParameter(13, "Class", "pa-3");
        builder.AddComponentParameter(14, "Elevation", 0);
        builder.AddComponentParameter(15, "Style", "background: var(--mud-palette-background-grey, #f5f5f5);");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Row", true);
            paper.AddComponentParameter(2, "Justify", Justify.SpaceBetween);
            paper.AddComponentParameter(3, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(4, "Class", "mb-2");
            paper.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(0);
                header.AddComponentParameter(1, "Typo", Typo.subtitle2);
                header.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["ConnectionString"])));
                header.CloseComponent();
                header.AddMarkupContent(3, " ");
                // Sequence 4 becomes a region in RenderCopyButton, so the button's own numbering
                // starts over inside it.
                RenderCopyButton(header, 4, Info.ConnectionString);
            }));
            paper.CloseComponent();
            // Sequence 6 follows the header stack's 5 within the paper fragment. The code block
            // uses user-select: all and word-break so a long connection string wraps and can be
            // selected in one click.
            paper.OpenElement(6, "code");
            paper.AddAttribute(7, "style", "user-select: all; display: block; word-break: break-all; font-size: 12px;");
            paper.AddContent(8, Info.ConnectionString);
            paper.CloseElement();
        }));
        builder.CloseComponent();

        string acknowledgeLabel = Loc["SavedCredentialsAck"];
        builder.OpenComponent<MudCheckBox<bool>>(17);
        builder.AddComponentParameter(18, "Color", Color.Primary);
        builder.AddComponentParameter(19, "Label", acknowledgeLabel);
        builder.AddComponentParameter(20, "Value", _acknowledged);
        // Value is passed one way, so this callback is what stores the new state. Because the
        // callback is created with this as its receiver, invoking it re-renders this component
        // afterwards. That re-render is what re-evaluates Disabled in RenderActions.
        builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _acknowledged = value));
        builder.CloseComponent();
    }

    private void RenderCredentialRow(RenderTreeBuilder builder, int sequence, string labelKey, string value, string? valueStyle = null)
    {
        // The caller's sequence number is used for the region itself. Callers must give each call
        // a distinct sequence within their fragment.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, Loc[labelKey]);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(4, "td");
        builder.OpenElement(5, "code");
        // The style attribute is added only when valueStyle is given. Its sequence stays fixed at
        // 6 whether or not it is emitted.
        if (valueStyle is not null)
        {
            builder.AddAttribute(6, "style", valueStyle);
        }
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(8, "td");
        RenderCopyButton(builder, 9, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The lambda captures value, so each button copies its own string rather than the last one
    /// rendered.
    /// </summary>
    private void RenderCopyButton(RenderTreeBuilder builder, int sequence, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIconButton>(0);
        builder.AddComponentParameter(1, "Icon", Icons.Material.Filled.ContentCopy);
        builder.AddComponentParameter(2, "Size", Size.Small);
        // Clicks are routed through an EventCallback bound to this component, so the component
        // re-renders after CopyToClipboard finishes.
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyToClipboard(value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Color", Color.Primary);
        builder.AddComponentParameter(2, "Variant", Variant.Filled);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Done));
        // Recomputed on every render from _acknowledged. Unticking the box disables the button
        // again.
        builder.AddComponentParameter(4, "Disabled", !_acknowledged);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["Done"])));
        builder.CloseComponent();
    }

    private async Task CopyToClipboard(string text)
    {
        try
        {
            // Any failure of the interop call, including the browser refusing clipboard access,
            // lands in the catch. Only a completed call reaches the success snackbar.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Snackbar.Add(Loc["CopiedToClipboard"], Severity.Success);
        }
        catch
        {
            // The exception is swallowed after the error snackbar, so a failed copy never breaks
            // the dialog. The user can still select the text by hand.
            Snackbar.Add(Loc["CopyFailed"], Severity.Error);
        }
    }

    private void Done()
    {
        // Ok(true) lets the opener tell this close apart from a cancelled dialog.
        MudDialog.Close(DialogResult.Ok(true));
    }
}
