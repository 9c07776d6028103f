/*
 * Renders the markup for Blazor's reconnection UI: a dialog with id components-reconnect-modal
 * that holds one paragraph or button for each connection state, plus a module script. Each child
 * carries a components-*-visible class, and this component renders that markup once and keeps no
 * state. All visible text comes from ILocalizationService. The ids and class names are fixed
 * strings, so any script or stylesheet that selects them stops matching if they are renamed.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Layout;

public class ReconnectModal : ComponentBase
{
   [Inject]
   private ILocalizationService Loc { get; set; } = default!;

   protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
   {
      __builder.OpenElement(0, "script");
      __builder.AddAttribute(1, "type", "module");
      // Assets resolves the logical path to the URL of the static asset, so the src follows the
      // asset mapping rather than a hard-coded path.
      __builder.AddAttribute(2, "src", Assets["Components/Layout/ReconnectModal.razor.js"]);
      __builder.CloseElement();
      __builder.AddMarkupContent(3, "\n\n");
      __builder.OpenElement(4, "dialog");
      __builder.AddAttribute(5, "id", "components-reconnect-modal");
      // A boolean attribute with no value; it asks search engines not to quote the dialog's text
      // in result snippets.
      __builder.AddAttribute(6, "data-nosnippet");
      __builder.OpenElement(7, "div");
      __builder.AddAttribute(8, "class", "components-reconnect-container");
      // The animation divs are aria-hidden, so screen readers skip them and read only the status
      // paragraphs.
      __builder.AddMarkupContent(9, "<div class=\"components-rejoining-animation\" aria-hidden=\"true\"><div></div>\n            <div></div></div>\n        ");
      __builder.OpenElement(10, "p");
      __builder.AddAttribute(11, "class", "components-reconnect-first-attempt-visible");
      __builder.AddContent(12, Loc["ReconnectModalRejoining"]);
      __builder.CloseElement();
      __builder.AddMarkupContent(13, "\n        ");
      __builder.OpenElement(14, "p");
      __builder.AddAttribute(15, "class", "components-reconnect-repeated-attempt-visible");
      __builder.AddContent(16, Loc["ReconnectModalRejoinFailedPrefix"]);
      // The span is left empty here and sits between the prefix and suffix texts, so whatever
      // fills components-seconds-to-next-attempt reads as part of one sentence.
      __builder.AddMarkupContent(17, " <span id=\"components-seconds-to-next-attempt\"></span> ");
      __builder.AddContent(18, Loc["ReconnectModalRejoinFailedSuffix"]);
      __builder.CloseElement();
      __builder.AddMarkupContent(19, "\n        ");
      __builder.OpenElement(20, "p");
      __builder.AddAttribute(21, "class", "components-reconnect-failed-visible");
      // Casting to MarkupString inserts the localized string as raw HTML instead of encoded text,
      // so this resource entry may contain tags.
      __builder.AddContent(22, (MarkupString)Loc["ReconnectModalFailedToRejoin"]);
      __builder.CloseElement();
      __builder.AddMarkupContent(23, "\n        ");
      __builder.OpenElement(24, "button");
      __builder.AddAttribute(25, "id", "components-reconnect-button");
      __builder.AddAttribute(26, "class", "components-reconnect-failed-visible");
      __builder.AddContent(27, Loc["ReconnectModalRetry"]);
      __builder.CloseElement();
      __builder.AddMarkupContent(28, "\n        ");
      __builder.OpenElement(29, "p");
      __builder.AddAttribute(30, "class", "components-pause-visible");
      __builder.AddContent(31, Loc["ReconnectModalSessionPaused"]);
      __builder.CloseElement();
      __builder.AddMarkupContent(32, "\n        ");
      __builder.OpenElement(33, "p");
      __builder.AddAttribute(34, "class", "components-resume-failed-visible");
      // This entry is also inserted as raw HTML, unlike the plain-text entries around it.
      __builder.AddContent(35, (MarkupString)Loc["ReconnectModalFailedToResume"]);
      __builder.CloseElement();
      __builder.AddMarkupContent(36, "\n        ");
      __builder.OpenElement(37, "button");
      __builder.AddAttribute(38, "id", "components-resume-button");
      // The button carries two visibility classes, so it belongs to both the paused state and the
      // resume-failed state.
      __builder.AddAttribute(39, "class", "components-pause-visible components-resume-failed-visible");
      __builder.AddContent(40, Loc["ReconnectModalResume"]);
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.CloseElement();
   }
}
