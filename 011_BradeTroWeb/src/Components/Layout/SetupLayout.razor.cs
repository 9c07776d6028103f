/*
 * Gives setup pages a dark MudBlazor theme and mounts the popover, dialog and snackbar providers
 * before Body, like MinimalLayout.
 */
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Layout;

public class SetupLayout : LayoutComponentBase
{
   /// <summary>
   /// Differs from MinimalLayout's palette only by the drawer and app bar entries, which use the
   /// same hex value as Background and Surface. Drawers and app bars on setup pages therefore blend
   /// into the page instead of standing out.
   /// </summary>
   private MudBlazor.MudTheme _darkTheme = new()
   {
      PaletteDark = new MudBlazor.PaletteDark()
      {
         Background = "#1c1c1e",
         Surface = "#1c1c1e",
         DrawerBackground = "#1c1c1e",
         DrawerText = "rgba(255,255,255,0.9)",
         AppbarBackground = "#1c1c1e",
         TextPrimary = "rgba(255,255,255,0.9)",
         TextSecondary = "rgba(255,255,255,0.7)"
      }
   };

   protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
   {
      __builder.OpenComponent<MudBlazor.MudThemeProvider>(0);
      __builder.AddComponentParameter(1, "Theme", _darkTheme);
      __builder.AddComponentParameter(2, "IsDarkMode", true);
      __builder.CloseComponent();
      __builder.AddMarkupContent(3, "\n");
      __builder.OpenComponent<MudBlazor.MudPopoverProvider>(4);
      __builder.CloseComponent();
      __builder.AddMarkupContent(5, "\n");
      __builder.OpenComponent<MudBlazor.MudDialogProvider>(6);
      __builder.CloseComponent();
      __builder.AddMarkupContent(7, "\n");
      __builder.OpenComponent<MudBlazor.MudSnackbarProvider>(8);
      __builder.CloseComponent();
      __builder.AddMarkupContent(9, "\n\n");
      // Body is rendered after the providers, so the page content always appears below them in the
      // markup.
      __builder.AddContent(10, Body);
   }
}
