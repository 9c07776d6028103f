/*
 * The admin console's default layout (Routes' DefaultLayout), in its plainest working form: the
 * MudBlazor theme, popover, dialog and snackbar providers, a top bar with the console's name, and
 * the page body. The left navigation that AdminNavModel describes is left to the pages issue.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace BradeTro.Web.Components.Layout;

public class AdminLayout : LayoutComponentBase
{
   private readonly MudTheme _theme = new();

   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      builder.OpenComponent<MudThemeProvider>(0);
      builder.AddComponentParameter(1, "Theme", _theme);
      builder.AddComponentParameter(2, "IsDarkMode", true);
      builder.CloseComponent();
      builder.OpenComponent<MudPopoverProvider>(3);
      builder.CloseComponent();
      builder.OpenComponent<MudDialogProvider>(4);
      builder.CloseComponent();
      builder.OpenComponent<MudSnackbarProvider>(5);
      builder.CloseComponent();

      builder.OpenComponent<MudLayout>(6);
      builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(layout =>
      {
         layout.OpenComponent<MudAppBar>(8);
         layout.AddComponentParameter(9, "Elevation", 1);
         layout.AddComponentParameter(10, "ChildContent", (RenderFragment)(bar =>
         {
            bar.OpenComponent<MudText>(11);
            bar.AddComponentParameter(12, "Typo", Typo.h6);
            bar.AddComponentParameter(13, "ChildContent", (RenderFragment)(t => t.AddContent(14, "Admin console")));
            bar.CloseComponent();
         }));
         layout.CloseComponent();

         layout.OpenComponent<MudMainContent>(15);
         layout.AddComponentParameter(16, "ChildContent", (RenderFragment)(main =>
         {
            main.OpenComponent<MudContainer>(17);
            main.AddComponentParameter(18, "MaxWidth", MaxWidth.ExtraLarge);
            main.AddComponentParameter(19, "Class", "mt-4");
            main.AddComponentParameter(20, "ChildContent", Body);
            main.CloseComponent();
         }));
         layout.CloseComponent();
      }));
      builder.CloseComponent();
   }
}
