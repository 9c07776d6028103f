/*
 * Builds a MudBlazor dialog by hand in the render tree, with a title, a URL text field with a help
 * caption, and Cancel and Save buttons. OnInitialized copies InitialUrl into Url once. Edits come
 * back into Url through the field's ValueChanged callback, and each render then works out again
 * whether Save is disabled. Cancel and Save both act on the cascaded dialog instance, and Save
 * returns the trimmed URL as an Ok result.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Hub;

/// <summary>
/// A simple single-input dialog for editing the MelneVex Store base URL.
/// </summary>
public class HubUrlDialog : ComponentBase
{
    /// <summary>
    /// Cascaded from the enclosing MudDialog host; Cancel and Save call into it, so this component
    /// must be shown as a MudBlazor dialog for either button to work.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>The URL to seed the input with when the dialog opens.</summary>
    [Parameter] public string InitialUrl { get; set; } = "";

    /// <summary>Two-way bound value of the input.</summary>
    public string Url { get; set; } = "";

    /// <summary>
    /// Every caption is looked up here by resource key; only the placeholder is a literal.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, Loc["HubUrlDialogTitle"])));
            title.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(7);
            content.AddComponentParameter(8, "Label", Loc["HubUrlLabel"]);
            content.AddComponentParameter(9, "Placeholder", "https://store.example");
            content.AddComponentParameter(10, "Variant", Variant.Outlined);
            // With Immediate false, Url changes when the field commits rather than on each
            // keystroke, so Save's disabled state follows the committed text.
            content.AddComponentParameter(11, "Immediate", false);
            content.AddComponentParameter(12, "Value", Url);
            // Creating the callback with this as receiver re-renders the dialog after Url is set,
            // which is what re-evaluates the Disabled flag on Save.
            content.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Url = value));
            content.CloseComponent();
            content.AddMarkupContent(14, "\n        ");
            content.OpenComponent<MudText>(15);
            content.AddComponentParameter(16, "Typo", Typo.caption);
            content.AddComponentParameter(17, "Color", Color.Secondary);
            content.AddComponentParameter(18, "Class", "mt-2");
            content.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, Loc["HubUrlHelp"])));
            content.CloseComponent();
        }));
        builder.AddAttribute(21, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(22);
            actions.AddComponentParameter(23, "Variant", Variant.Text);
            actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, Loc["Cancel"])));
            actions.CloseComponent();
            actions.AddMarkupContent(27, "\n        ");
            actions.OpenComponent<MudButton>(28);
            actions.AddComponentParameter(29, "Variant", Variant.Filled);
            actions.AddComponentParameter(30, "Color", Color.Primary);
            actions.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // Whitespace-only input counts as blank; for example "   " keeps Save disabled, so
            // Save never returns an empty string after trimming.
            actions.AddComponentParameter(32, "Disabled", string.IsNullOrWhiteSpace(Url));
            actions.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, Loc["HubSaveUrl"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Runs once, so later InitialUrl changes from the parent do not overwrite the user's edit;
        // null becomes empty so Url.Trim in Save never sees null.
        Url = InitialUrl ?? "";
    }

    private void Cancel() => MudDialog.Cancel();

    private void Save()
    {
        MudDialog.Close(DialogResult.Ok(Url.Trim()));
    }
}
