/*
 * Renders a Bootstrap badge that shows the current licence edition name, coloured by edition. Its
 * tooltip says whether the licence is valid, and a warning icon is appended when it is not. Both
 * values are read from the licence service on each render, and the component keeps no state of its
 * own.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Licensing;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Identity;

/// <summary>
/// Renders a small badge indicating the current license edition.
/// </summary>
public class LicenseBadge : ComponentBase
{
   [Inject]
   private ILocalizationService Loc { get; set; } = default!;

   [Inject]
   private ILicenseService LicenseService { get; set; } = default!;

   protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
   {
      // Read once per render, so the badge only reflects a licence change when something
      // re-renders it.
      var edition = LicenseService.CurrentEdition;
      var isValid = LicenseService.IsLicenseValid;

      // Editions not listed here fall back to the same grey as Community; for example, Enterprise.
      var cssClass = edition switch
      {
         ProductEdition.Community => "bg-secondary",
         ProductEdition.BusinessPro => "bg-warning text-dark",
         _ => "bg-secondary"
      };

      __builder.OpenElement(0, "span");
      __builder.AddAttribute(1, "class", "badge " + cssClass);
      __builder.AddAttribute(2, "title", isValid ? Loc["LicenseBadgeValid"] : Loc["LicenseBadgeInvalid"]);
      // Writes the enum member's name, for example "Professional".
      __builder.AddContent(3, edition);
      if (!isValid)
      {
         __builder.AddMarkupContent(4, "<i class=\"bi bi-exclamation-triangle-fill ms-1\"></i>");
      }
      __builder.CloseElement();
   }
}
