/*
 * Renders ChildContent only when the current edition reaches RequiredEdition and the licence is
 * valid. Otherwise it shows an info alert naming the required edition, or nothing at all when
 * ShowUpgradePrompt is false. The check runs on every render, so the wrapped content appears or
 * disappears whenever the parent re-renders after a licence change.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Licensing;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Identity;

/// <summary>
/// Conditional wrapper that hides content based on license edition.
/// </summary>
public class LicenseGate : ComponentBase
{
   [Parameter]
   public RenderFragment? ChildContent { get; set; }

   [Inject]
   private ILocalizationService Loc { get; set; } = default!;

   [Inject]
   private ILicenseService LicenseService { get; set; } = default!;

   /// <summary>
   /// The minimum license edition required to show content.
   /// </summary>
   [Parameter]
   public ProductEdition RequiredEdition { get; set; } = ProductEdition.BusinessPro;

   /// <summary>
   /// Show upgrade message if edition not met.
   /// </summary>
   [Parameter]
   public bool ShowUpgradePrompt { get; set; } = true;

   protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
   {
      // The >= compares the underlying numeric values of ProductEdition, so the gate depends on
      // how the members are numbered. An invalid licence hides the content even when the edition
      // is high enough.
      if (LicenseService.CurrentEdition >= RequiredEdition && LicenseService.IsLicenseValid)
      {
         // A null ChildContent renders nothing, so a gate without content is empty even when it
         // passes.
         __builder.AddContent(0, ChildContent);
         return;
      }

      if (ShowUpgradePrompt)
      {
         __builder.OpenElement(1, "div");
         __builder.AddAttribute(2, "class", "license-gate-upgrade alert alert-info d-flex align-items-center");
         __builder.AddAttribute(3, "role", "alert");
         __builder.AddMarkupContent(4, "<i class=\"bi bi-lock-fill me-2\"></i>\n        ");
         __builder.OpenElement(5, "div");
         __builder.OpenElement(6, "strong");
         // Prints the enum member's name, for example "Professional", ahead of the localized
         // feature label.
         __builder.AddContent(7, RequiredEdition);
         __builder.AddContent(8, " ");
         __builder.AddContent(9, Loc["LicenseGateFeature"]);
         __builder.CloseElement();
         __builder.AddMarkupContent(10, "\n            ");
         __builder.OpenElement(11, "span");
         __builder.AddAttribute(12, "class", "ms-1");
         // RequiredEdition is passed as a format argument to the localized text, and the result is
         // inserted as raw HTML.
         __builder.AddContent(13, (MarkupString)Loc["LicenseGateUpgradeMessage", RequiredEdition]);
         __builder.CloseElement();
         __builder.CloseElement();
         __builder.CloseElement();
      }
   }
}
