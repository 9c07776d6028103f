/*
 * Wraps every page that uses this layout in a dark MudBlazor theme. It mounts the popover, dialog
 * and snackbar providers ahead of Body so that MudBlazor popovers, dialogs and snackbars opened
 * from the page have a host to render into.
 */
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Layout;

public class MinimalLayout : LayoutComponentBase
{
   /// <summary>
   /// Only the dark palette is filled in because IsDarkMode is always passed as true; primary and
   /// secondary text are white at 90% and 70% opacity.
   /// </summary>
   private MudBlazor.MudTheme _darkTheme = new()
   {
      PaletteDark = new MudBlazor.PaletteDark()
      {
         Background = "#1c1c1e",
         Surface = "#1c1c1e",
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
      // Body is added last, after every provider.
      __builder.AddContent(10, Body);
   }
}
