/*
 * Renders the error page in code with MudBlazor components: a localized title, heading and
 * subtitle, the request's trace id when one is known, then localized advice and a warning about
 * development mode. OnInitialized picks the id once before the first render, and the render
 * methods read it through ShowRequestId. All visible text comes from the injected localization
 * service by key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages;

[Route("/Error")]
public class Error : ComponentBase
{
    [Inject] private BradeTro.Web.Services.Portal.ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// This is nullable because the cascade may not supply a context, so the id lookup below has to
    /// work without one.
    /// </summary>
    [CascadingParameter] private Microsoft.AspNetCore.Http.HttpContext? HttpContext { get; set; }

    private string? RequestId { get; set; }
    private bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    protected override void OnInitialized()
    {
        // The current Activity's id wins over the HttpContext trace identifier; if neither exists,
        // RequestId stays null and the id paragraph is not rendered.
        RequestId = System.Diagnostics.Activity.Current?.Id ?? HttpContext?.TraceIdentifier;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that keep increasing and stay unique across both
        // render methods, so the diff can match frames between renders; renumbering one changes
        // how the tree is compared.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["ErrorPageTitle"])));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Spacing", 3);
        builder.AddComponentParameter(6, "Class", "pa-4");
        // The stack's children come from RenderStackContent, which is passed as a RenderFragment
        // so that MudStack renders it within its own content.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderStackContent);
        builder.CloseComponent();
    }

    private void RenderStackContent(RenderTreeBuilder content)
    {
        content.OpenComponent<MudText>(8);
        content.AddComponentParameter(9, "Typo", Typo.h3);
        content.AddComponentParameter(10, "Color", Color.Error);
        content.AddAttribute(11, "ChildContent", (RenderFragment)(heading => heading.AddContent(12, Loc["ErrorPageHeading"])));
        content.CloseComponent();
        content.AddMarkupContent(13, "\n    ");

        content.OpenComponent<MudText>(14);
        content.AddComponentParameter(15, "Typo", Typo.h5);
        content.AddComponentParameter(16, "Color", Color.Error);
        content.AddAttribute(17, "ChildContent", (RenderFragment)(subtitle => subtitle.AddContent(18, Loc["ErrorPageSubtitle"])));
        content.CloseComponent();

        // The optional block keeps its own sequence numbers, 19 to 26, so when the id is absent
        // the renderer sees the paragraph as removed rather than misaligning later frames.
        if (ShowRequestId)
        {
            content.OpenComponent<MudText>(19);
            content.AddComponentParameter(20, "Typo", Typo.body1);
            content.AddAttribute(21, "ChildContent", (RenderFragment)(request =>
            {
                request.OpenElement(22, "strong");
                request.AddContent(23, Loc["ErrorPageRequestId"]);
                request.CloseElement();
                request.AddContent(24, " ");
                request.OpenElement(25, "code");
                // RequestId is added as text content, so Blazor encodes it rather than treating it
                // as markup.
                request.AddContent(26, RequestId);
                request.CloseElement();
            }));
            content.CloseComponent();
        }

        content.OpenComponent<MudDivider>(27);
        content.AddComponentParameter(28, "Class", "my-4");
        content.CloseComponent();
        content.AddMarkupContent(29, "\n\n    ");

        content.OpenComponent<MudText>(30);
        content.AddComponentParameter(31, "Typo", Typo.h6);
        content.AddAttribute(32, "ChildContent", (RenderFragment)(devMode => devMode.AddContent(33, Loc["ErrorPageDevMode"])));
        content.CloseComponent();
        content.AddMarkupContent(34, "\n    ");

        content.OpenComponent<MudText>(35);
        content.AddComponentParameter(36, "Typo", Typo.body1);
        content.AddAttribute(37, "ChildContent", (RenderFragment)(help => help.AddContent(38, Loc["ErrorPageDevModeHelp"])));
        content.CloseComponent();
        content.AddMarkupContent(39, "\n    ");

        // The warning alert always renders, whatever the environment.
        content.OpenComponent<MudAlert>(40);
        content.AddComponentParameter(41, "Severity", Severity.Warning);
        content.AddComponentParameter(42, "Class", "mt-2");
        content.AddAttribute(43, "ChildContent", (RenderFragment)(warning => warning.AddContent(44, Loc["ErrorPageDevModeWarning"])));
        content.CloseComponent();
    }
}
