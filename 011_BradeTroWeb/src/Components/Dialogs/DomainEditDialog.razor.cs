/*
 * Renders a dialog that shows an application's current address and lets the operator edit its
 * subdomain, previewing the resulting https address while typing. It makes no service call itself:
 * Save closes the dialog with the edited subdomain as the result data, and the code that opened it
 * decides what to do with that. The edit starts from CurrentSubdomain, copied once in
 * OnInitialized, and both the preview and the Save button follow the private field on each render.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

public class DomainEditDialog : ComponentBase
{
    [CascadingParameter] private MudBlazor.IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Parameter] public string AppId { get; set; } = "";
    [Parameter] public string CurrentSubdomain { get; set; } = "";
    [Parameter] public string BaseDomain { get; set; } = "";

    /// <summary>
    /// Working copy seeded once from CurrentSubdomain, so later parameter updates do not overwrite
    /// an edit in progress.
    /// </summary>
    private string _subdomain = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.h6);
            content.AddComponentParameter(4, "Class", "mb-2");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, Loc["DomainEditDialogTitle", new object[] { AppId }])));
            content.CloseComponent();
            content.AddMarkupContent(7, "\n        ");
            content.OpenComponent<MudText>(8);
            content.AddComponentParameter(9, "Typo", Typo.body2);
            content.AddComponentParameter(10, "Color", Color.Secondary);
            content.AddComponentParameter(11, "Class", "mb-3");
            content.AddAttribute(12, "ChildContent", (RenderFragment)(current =>
            {
                current.AddContent(13, Loc["DomainEditDialogCurrent"]);
                current.AddContent(14, " ");
                current.OpenElement(15, "strong");
                // Shows the stored address as given: CurrentSubdomain "shop" with BaseDomain
                // "example.com" renders as shop.example.com.
                current.AddContent(16, CurrentSubdomain);
                current.AddContent(17, ".");
                current.AddContent(18, BaseDomain);
                current.CloseElement();
            }));
            content.CloseComponent();
            content.AddMarkupContent(19, "\n        ");
            content.OpenComponent<MudTextField<string>>(20);
            content.AddComponentParameter(21, "Label", Loc["DomainEditDialogSubdomain"]);
            content.AddComponentParameter(22, "Variant", Variant.Outlined);
            content.AddComponentParameter(23, "Margin", Margin.Normal);
            content.AddComponentParameter(24, "HelperText", Loc["DomainEditDialogHelperText", new object[] { "https://" + _subdomain + "." + BaseDomain }]);
            // Immediate makes ValueChanged fire on each keystroke, so the preview and the Save
            // button update during typing rather than on blur.
            content.AddComponentParameter(25, "Immediate", true);
            content.AddComponentParameter(26, "Value", _subdomain);
            content.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _subdomain = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(28, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(29);
            actions.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddContent(32, Loc["Cancel"])));
            actions.CloseComponent();
            actions.AddMarkupContent(33, "\n        ");
            actions.OpenComponent<MudButton>(34);
            actions.AddComponentParameter(35, "Color", Color.Primary);
            actions.AddComponentParameter(36, "Variant", Variant.Filled);
            actions.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // Empty or whitespace-only input disables Save; any other text, including surrounding
            // spaces or dots, is passed on untrimmed.
            actions.AddComponentParameter(38, "Disabled", string.IsNullOrWhiteSpace(_subdomain));
            actions.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, Loc["Save"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _subdomain = CurrentSubdomain;
    }

    private void Save()
    {
        // Saving an unchanged value still returns Ok with that value, so the caller must compare
        // it with the current subdomain if that matters.
        MudDialog!.Close(DialogResult.Ok(_subdomain));
    }

    private void Cancel()
    {
        MudDialog!.Cancel();
    }
}
