/*
 * Shows at most one dismissible alert bar, chosen from the licence service: a warning when a valid
 * licence expires within 30 days, a danger bar when an invalid licence is expired, otherwise an
 * info bar for the Community edition. The checks run in that order and each branch returns, so the
 * first match wins and nothing renders when none match. Each branch uses its own range of sequence
 * numbers, which keeps the diff keys stable when the chosen branch changes.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Licensing;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Identity;

/// <summary>
/// Displays a notification bar when license is expiring soon or in trial mode.
/// </summary>
public class LicenseBanner : ComponentBase
{
   [Inject]
   private ILocalizationService Loc { get; set; } = default!;

   [Inject]
   private ILicenseService LicenseService { get; set; } = default!;

   protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
   {
      // License is valid but expiring soon (within 30 days)
      if (LicenseService.IsLicenseValid && LicenseService.License?.IsExpired == false)
      {
         // License is non-null here, because the outer comparison IsExpired == false fails for a
         // null licence. Example: ExpiresAt 12 days ahead enters this branch. At 45 days ahead it
         // is skipped, the red branch is skipped as well because the licence is valid, and control
         // reaches the Community check.
         if (LicenseService.License.ExpiresAt < DateTimeOffset.UtcNow.AddDays(30))
         {
               __builder.OpenElement(0, "div");
               __builder.AddAttribute(1, "class", "alert alert-warning alert-dismissible fade show mb-0 rounded-0 py-2 d-flex align-items-center");
               __builder.AddAttribute(2, "role", "alert");
               __builder.AddMarkupContent(3, "<i class=\"bi bi-exclamation-circle-fill me-2\"></i>\n        ");
               __builder.OpenElement(4, "span");
               // TimeSpan.Days truncates toward zero, so 2 days 23 hours left shows 2 and less
               // than one day left shows 0. UtcNow is read again here, a moment after the
               // comparison above.
               __builder.AddContent(5, Loc["LicenseBannerExpiresInDays", (LicenseService.License.ExpiresAt - DateTimeOffset.UtcNow).Days]);
               __builder.AddMarkupContent(6, "\n            ");
               __builder.OpenElement(7, "a");
               __builder.AddAttribute(8, "href", "/admin/license");
               __builder.AddAttribute(9, "class", "alert-link");
               __builder.AddContent(10, Loc["LicenseBannerRenewLicense"]);
               __builder.CloseElement();
               __builder.CloseElement();
               __builder.AddMarkupContent(11, "\n        <button type=\"button\" class=\"btn-close btn-sm ms-auto\" data-bs-dismiss=\"alert\" aria-label=\"Close\"></button>");
               __builder.CloseElement();
               // Returning here keeps the Community bar from also rendering under the warning.
               return;
         }
      }

      // License invalid or expired
      if (!LicenseService.IsLicenseValid && LicenseService.License?.IsExpired == true)
      {
         // Reached only when the licence is invalid and also expired. An invalid licence that is
         // not expired, or a null licence, gets no red bar and falls through to the Community
         // check.
         __builder.OpenElement(12, "div");
         __builder.AddAttribute(13, "class", "alert alert-danger alert-dismissible fade show mb-0 rounded-0 py-2 d-flex align-items-center");
         __builder.AddAttribute(14, "role", "alert");
         __builder.AddMarkupContent(15, "<i class=\"bi bi-exclamation-triangle-fill me-2\"></i>\n        ");
         __builder.OpenElement(16, "span");
         __builder.OpenElement(17, "strong");
         __builder.AddContent(18, Loc["LicenseBannerExpiredTitle"]);
         __builder.CloseElement();
         __builder.AddContent(19, " ");
         __builder.AddContent(20, Loc["LicenseBannerExpiredHelp"]);
         __builder.AddMarkupContent(21, "\n            ");
         __builder.OpenElement(22, "a");
         __builder.AddAttribute(23, "href", "/admin/license");
         __builder.AddAttribute(24, "class", "alert-link");
         __builder.AddContent(25, Loc["LicenseBannerRenewLicense"]);
         __builder.CloseElement();
         __builder.CloseElement();
         __builder.AddMarkupContent(26, "\n        <button type=\"button\" class=\"btn-close btn-sm ms-auto\" data-bs-dismiss=\"alert\" aria-label=\"Close\"></button>");
         __builder.CloseElement();
         return;
      }

      // Community edition - show info
      if (LicenseService.CurrentEdition == ProductEdition.Community)
      {
         // Reached for Community when neither bar above rendered. That covers a valid licence with
         // 30 or more days left, an invalid one that is not expired, or no licence object at all.
         __builder.OpenElement(27, "div");
         __builder.AddAttribute(28, "class", "alert alert-light alert-dismissible fade show mb-0 rounded-0 py-2 d-flex align-items-center border-bottom");
         __builder.AddAttribute(29, "role", "alert");
         // The inline background overrides the colour that alert-light would apply.
         __builder.AddAttribute(30, "style", "background: #f0f4f8;");
         __builder.AddMarkupContent(31, "<i class=\"bi bi-info-circle-fill me-2 text-secondary\"></i>\n        ");
         __builder.OpenElement(32, "span");
         __builder.AddAttribute(33, "class", "text-secondary");
         // MarkupString inserts this message as raw HTML, so the resource entry may carry links or
         // emphasis.
         __builder.AddContent(34, (MarkupString)Loc["LicenseBannerCommunityMessage"]);
         __builder.CloseElement();
         __builder.AddMarkupContent(35, "\n        <button type=\"button\" class=\"btn-close btn-sm ms-auto\" data-bs-dismiss=\"alert\" aria-label=\"Close\"></button>");
         __builder.CloseElement();
      }
   }
}
