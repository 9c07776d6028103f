/*
 * Draws a horizontal row of numbered avatars, one per wizard step, styled by position relative to
 * CurrentStep. Earlier steps show a check mark in the success colour, the current step is filled
 * primary, and later steps are outlined. Clicks on either the avatar or the title block go through
 * OnStepClickedAsync. That method ignores the current step and otherwise raises OnStepClick
 * with the zero-based index, leaving it to the parent whether to navigate. Vertical dividers
 * separate the steps and are tinted with the success colour after completed steps.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Wizard;

/// <summary>Numbered chips header for a multi-step wizard.</summary>
public class WizardStepHeader : ComponentBase
{
    [Parameter, EditorRequired] public int CurrentStep { get; set; }
    /// <summary>
    /// List order defines step numbering: index 0 is displayed as 1 and compared against the
    /// zero-based CurrentStep.
    /// </summary>
    [Parameter, EditorRequired] public List<WizardStepDescriptor> Steps { get; set; } = [];
    [Parameter] public EventCallback<int> OnStepClick { get; set; }

    /// <summary>
    /// A click on the step already shown returns early, so the parent is never asked to move to
    /// where it already is.
    /// </summary>
    private async Task OnStepClickedAsync(int target)
    {
        if (target == CurrentStep) return;
        await OnStepClick.InvokeAsync(target);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center mb-4");
        builder.AddAttribute(2, "style", "gap: 8px;");

        for (var i = 0; i < Steps.Count; i++)
        {
            // Copies the loop variable so each click lambda captures its own index. Without the
            // copy, every lambda would share i and, running after the loop, see Steps.Count.
            var index = i;
            var step = Steps[i];
            var isCurrent = i == CurrentStep;
            var isCompleted = i < CurrentStep;
            // Requires a bound handler and covers completed steps plus the one right after the
            // current step. Example: at CurrentStep 1, steps 0 and 2 get the pointer cursor, and
            // step 3 onward does not.
            var isClickable = OnStepClick.HasDelegate && (isCompleted || i == CurrentStep + 1);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "d-flex align-center");
            builder.AddAttribute(5, "style", "flex: 1;");

            builder.OpenComponent<MudTooltip>(6);
            // The tooltip uses the description when there is one and otherwise repeats the title.
            builder.AddComponentParameter(7, "Text", step.Description ?? step.Title);
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudAvatar>(9);
                tooltip.AddComponentParameter(10, "Size", Size.Medium);
                tooltip.AddComponentParameter(11, "Color", isCurrent ? Color.Primary : isCompleted ? Color.Success : Color.Default);
                tooltip.AddComponentParameter(12, "Variant", isCurrent || isCompleted ? Variant.Filled : Variant.Outlined);
                tooltip.AddComponentParameter(13, "Class", isClickable ? "cursor-pointer" : "");
                // The click handler is attached to every avatar; isClickable only controls the
                // pointer cursor class.
                tooltip.AddComponentParameter(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStepClickedAsync(index)));
                tooltip.AddComponentParameter(15, "ChildContent", (RenderFragment)(avatar =>
                {
                    if (isCompleted)
                    {
                        avatar.OpenComponent<MudIcon>(16);
                        avatar.AddComponentParameter(17, "Icon", Icons.Material.Filled.Check);
                        avatar.CloseComponent();
                        // Returning here keeps the number out of completed avatars, so they show
                        // only the check mark.
                        return;
                    }
                    // Displayed numbers are one-based, so index 2 shows as 3.
                    avatar.AddContent(18, index + 1);
                }));
                tooltip.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(19, "\n            ");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "ml-2 flex-grow-1");
            builder.AddAttribute(22, "style", isClickable ? "cursor: pointer;" : "");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStepClickedAsync(index)));

            builder.OpenComponent<MudText>(24);
            builder.AddComponentParameter(25, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(26, "Color", isCurrent ? Color.Primary : Color.Default);
            builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, step.Title)));
            builder.CloseComponent();

            // The caption is rendered only for a non-empty description, so an empty string
            // produces no blank line.
            if (!string.IsNullOrEmpty(step.Description))
            {
                builder.OpenComponent<MudText>(29);
                builder.AddComponentParameter(30, "Typo", Typo.caption);
                builder.AddComponentParameter(31, "Color", Color.Secondary);
                builder.AddComponentParameter(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, step.Description)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // A divider goes only between steps, never after the last one.
            if (i < Steps.Count - 1)
            {
                builder.OpenComponent<MudDivider>(34);
                builder.AddComponentParameter(35, "Vertical", true);
                builder.AddComponentParameter(36, "Class", "mx-3");
                // The divider colour follows the step to its left, so the success tint traces the
                // completed part of the wizard.
                builder.AddComponentParameter(37, "Style", isCompleted ? "border-color: var(--mud-palette-success);" : "");
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
