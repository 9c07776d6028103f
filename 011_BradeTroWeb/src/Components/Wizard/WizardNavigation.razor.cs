/*
 * Renders the bottom bar of a wizard: a Back button, a centre slot that shows a spinner and
 * caption while busy, and a Next button whose label changes to a finish label on the last step.
 * The parent owns the step index and the busy flag. This component only reads them and forwards
 * clicks to OnPrev and OnNext, so the parent must change CurrentStep itself and re-render. Any
 * label left null falls back to a localized string from Loc.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using BradeTro.Web.Services.Portal;

namespace BradeTro.Web.Components.Wizard;

/// <summary>Previous/Next navigation row with Back/Next/Finish labels and a busy spinner.</summary>
public class WizardNavigation : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// CurrentStep is zero-based: 0 disables Back, and TotalSteps - 1 marks the last step, where
    /// the finish label is shown.
    /// </summary>
    [Parameter, EditorRequired] public int CurrentStep { get; set; }
    [Parameter, EditorRequired] public int TotalSteps { get; set; }
    [Parameter] public bool IsBusy { get; set; }
    [Parameter] public string? PrevLabel { get; set; }
    [Parameter] public string? NextLabel { get; set; }
    [Parameter] public string? FinalLabel { get; set; }
    [Parameter] public string? BusyLabel { get; set; }
    /// <summary>
    /// Defaults to true, so Next is usable unless the parent turns it off, for example while the
    /// current step's input is incomplete.
    /// </summary>
    [Parameter] public bool IsNextEnabled { get; set; } = true;
    [Parameter, EditorRequired] public EventCallback OnPrev { get; set; }
    [Parameter, EditorRequired] public EventCallback OnNext { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-center mt-4 pa-3");
        builder.AddAttribute(2, "style", "border-top: 1px solid var(--mud-palette-divider);");

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Color", Color.Default);
        builder.AddComponentParameter(6, "StartIcon", Icons.Material.Filled.ArrowBack);
        // Back is disabled on the first step and while busy, so the user can't step back while an
        // operation is still running.
        builder.AddComponentParameter(7, "Disabled", CurrentStep == 0 || IsBusy);
        // Wraps the parent's parameterless callback so it can serve as the button's mouse-click
        // handler; the mouse event arguments are discarded.
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPrev));
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content =>
            content.AddContent(10, PrevLabel ?? Loc["Back"])));
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n\n    ");

        // The centre div is always emitted, even when empty, so justify-space-between keeps Back
        // on the left and Next on the right.
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex align-center gap-2");
        if (IsBusy)
        {
            builder.OpenComponent<MudProgressCircular>(14);
            builder.AddComponentParameter(15, "Size", Size.Small);
            builder.AddComponentParameter(16, "Indeterminate", true);
            builder.CloseComponent();
            builder.AddMarkupContent(17, "\n            ");
            builder.OpenComponent<MudText>(18);
            builder.AddComponentParameter(19, "Typo", Typo.caption);
            builder.AddComponentParameter(20, "Color", Color.Secondary);
            builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content =>
                content.AddContent(22, BusyLabel ?? Loc["WizardNavigationWorking"])));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n\n    ");

        builder.OpenComponent<MudButton>(24);
        builder.AddComponentParameter(25, "Variant", Variant.Filled);
        builder.AddComponentParameter(26, "Color", Color.Primary);
        builder.AddComponentParameter(27, "EndIcon", Icons.Material.Filled.ArrowForward);
        // Busy also disables Next, which blocks a second submit while the first one is still
        // running.
        builder.AddComponentParameter(28, "Disabled", !IsNextEnabled || IsBusy);
        builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNext));
        builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(content =>
        {
            // Example: with TotalSteps 3, steps 0 and 1 show NextLabel or the localized "Next",
            // and step 2 shows FinalLabel or the localized finish text.
            content.AddContent(31, CurrentStep != TotalSteps - 1
                ? NextLabel ?? Loc["Next"]
                : FinalLabel ?? Loc["WizardNavigationFinish"]);
            content.AddMarkupContent(32, " &rarr;\n    ");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
