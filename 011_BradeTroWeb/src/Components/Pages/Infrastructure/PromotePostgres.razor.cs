/*
 * Renders a four-step wizard page on top of WizardPageBase, which owns the current step index, the
 * shared PromotePostgresWizardState and the back and next handlers. BuildRenderTree lays out, in
 * order, the heading, the step header, the global error, the current step and the navigation. Only
 * the current step is rendered, and its instance is captured into a field so the base class can
 * reach it through CurrentStepComponent or GetStepComponent. CanAdvanceAsync blocks leaving the
 * promote step until the verify status is Success. The verify step can send the operator back
 * through GoBackToPromoteAsync, which marks the status Failed and so sets that block again.
 */
namespace BradeTro.Web.Components.Pages.Infrastructure;

using BradeTro.Web.Components.Pages.Infrastructure.Wizard;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

/// <summary>
/// Only users who meet the AdminOnly authorization policy can open the page at this route.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "AdminOnly")]
[Microsoft.AspNetCore.Components.Route("/infrastructure/promote-postgres")]
public class PromotePostgres : WizardPageBase<PromotePostgresWizardState>
{
    /// <summary>
    /// SVG markup handed as the Icon parameter to the heading's back button.
    /// </summary>
    private const string BackIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";

    /// <summary>
    /// Order matters here. Each entry's position is the step index used by the switches below, by
    /// CanAdvanceAsync and by JumpToStep. The count of four decides where RenderNavigation stops
    /// drawing.
    /// </summary>
    private readonly List<WizardStepDescriptor> _stepDescriptors =
    [
        new("Backup", "Save the current SQLite control plane"),
        new("Target", "PostgreSQL connection details"),
        new("Promote", "Confirm and switch the backend"),
        new("Verify", "Wait for the new service to come up"),
    ];

    /// <summary>
    /// Each field is assigned only by the reference capture in RenderCurrentStep when its step is
    /// rendered. It holds null until then, and afterwards keeps the instance from the last time
    /// that step was shown.
    /// </summary>
    private BackupStep _step0 = null!;
    private TargetStep _step1 = null!;
    private PromoteStep _step2 = null!;
    private VerifyStep _step3 = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.Extensions.Logging.ILogger<PromotePostgres> Logger { get; set; } = null!;
    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private ILocalizationService Loc { get; set; } = null!;

    /// <summary>
    /// A running promote counts as busy even when the base busy flag is clear. This value is what
    /// RenderNavigation passes to WizardNavigation.
    /// </summary>
    protected override bool IsBusy => State.IsBusy || State.Promoting;

    protected override List<WizardStepDescriptor> StepDescriptors => _stepDescriptors;

    /// <summary>
    /// Maps indexes 0 to 3 to their captured components; any other index gives null.
    /// </summary>
    protected override IWizardStep? CurrentStepComponent => CurrentStepIndex switch
    {
        0 => _step0,
        1 => _step1,
        2 => _step2,
        3 => _step3,
        _ => null,
    };

    /// <summary>
    /// Unlike CurrentStepComponent, this maps only indexes 0 to 2; index 3 and anything else give
    /// null.
    /// </summary>
    protected override IWizardStep? GetStepComponent(int index) => index switch
    {
        0 => _step0,
        1 => _step1,
        2 => _step2,
        _ => null,
    };

    /// <summary>
    /// Only index 2, the promote step, is gated. Leaving it needs State.Verify to be Success;
    /// otherwise the instructions go into LastError and the result is false. Every other index
    /// passes, and the task is always already completed.
    /// </summary>
    protected override Task<bool> CanAdvanceAsync(IWizardStep step, int stepIndex)
    {
        if (stepIndex == 2 && State.Verify != PromotePostgresWizardState.VerifyStatus.Success)
        {
            State.LastError = "Promote must succeed before verifying. "
                + "Click the Promote button and wait for the success message.";
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    /// <summary>
    /// Wired to the verify step's OnBackToPromote callback. Setting Verify to Failed means
    /// CanAdvanceAsync refuses to leave the promote step again until Verify is set back to Success.
    /// The ??= keeps an existing verify message and falls back to the promote error only when none
    /// is set.
    /// </summary>
    private Task GoBackToPromoteAsync()
    {
        State.Verify = PromotePostgresWizardState.VerifyStatus.Failed;
        State.VerifyErrorMessage ??= State.PromoteErrorMessage;
        JumpToStep(2); // promote step
        return Task.CompletedTask;
    }

    /// <summary>
    /// The tree is built by hand. Each sequence number is a literal constant for its call site,
    /// which Blazor's diffing relies on, so new elements need fresh, unreused numbers rather than
    /// computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title renders as the localized PromoteTitle followed by " - MelneVex".
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["PromoteTitle"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(5);
        builder.AddComponentParameter(6, "MaxWidth", MaxWidth.ExtraLarge);
        builder.AddComponentParameter(7, "Class", "mt-4");
        // Each helper writes into this container's child content, so the call order below is the
        // top-to-bottom order on the page.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
        {
            RenderHeading(content);
            RenderStepHeader(content);
            RenderGlobalError(content);
            RenderCurrentStep(content);
            RenderNavigation(content);
        }));
        builder.CloseComponent();
    }

    private void RenderHeading(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(9);
        builder.AddComponentParameter(10, "Spacing", 1);
        builder.AddComponentParameter(11, "Class", "mb-4");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(13);
            stack.AddComponentParameter(14, "Row", true);
            stack.AddComponentParameter(15, "AlignItems", (AlignItems?)AlignItems.Center);
            stack.AddComponentParameter(16, "Spacing", 2);
            stack.AddAttribute(17, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIconButton>(18);
                row.AddComponentParameter(19, "Icon", BackIcon);
                // Navigates to the infrastructure page and leaves the wizard state untouched.
                row.AddComponentParameter(20, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/infrastructure")));
                row.CloseComponent();

                row.OpenComponent<MudText>(22);
                row.AddComponentParameter(23, "Typo", Typo.h4);
                row.AddComponentParameter(24, "Style", "font-weight:600;");
                row.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, Loc["PromoteTitle"])));
                row.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(28);
            stack.AddComponentParameter(29, "Typo", Typo.body1);
            stack.AddComponentParameter(30, "Color", Color.Default);
            stack.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddContent(32, Loc["PromoteDescription"])));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderStepHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WizardStepHeader>(34);
        builder.AddComponentParameter(35, "CurrentStep", CurrentStepIndex);
        builder.AddComponentParameter(36, "Steps", StepDescriptors);
        // Clicking a step in the header goes through the base class's GoToStepAsync.
        builder.AddComponentParameter(37, "OnStepClick", EventCallback.Factory.Create<int>(this, GoToStepAsync));
        builder.CloseComponent();
    }

    private void RenderGlobalError(RenderTreeBuilder builder)
    {
        // Nothing is rendered while GlobalError is null or empty, so the close handler's setting
        // it to null removes the alert.
        if (string.IsNullOrEmpty(GlobalError))
        {
            return;
        }

        builder.OpenComponent<MudAlert>(38);
        builder.AddComponentParameter(39, "Severity", Severity.Error);
        builder.AddComponentParameter(40, "Class", "mb-3");
        builder.AddComponentParameter(41, "ShowCloseIcon", true);
        builder.AddComponentParameter(42, "CloseIconClicked",
            EventCallback.Factory.Create<MudAlert>(this, () => { GlobalError = null; }));
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudText>(44);
            alert.AddComponentParameter(45, "Typo", Typo.subtitle2);
            alert.AddAttribute(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, "Wizard error")));
            alert.CloseComponent();

            alert.OpenComponent<MudText>(49);
            alert.AddComponentParameter(50, "Typo", Typo.body2);
            alert.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, GlobalError)));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderCurrentStep(RenderTreeBuilder builder)
    {
        // The ErrorBoundary keeps an exception thrown by a step inside this box. It replaces the
        // step with the ErrorContent alert instead of taking down the whole page.
        builder.OpenComponent<ErrorBoundary>(53);
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(body =>
        {
            // Every case passes the same State instance, so the steps share data only through it.
            // An index outside 0 to 3 leaves the boundary empty.
            switch (CurrentStepIndex)
            {
                case 0:
                    body.OpenComponent<BackupStep>(55);
                    body.AddComponentParameter(56, "State", State);
                    body.AddComponentParameter(57, "Loc", Loc);
                    body.AddComponentReferenceCapture(58, component => _step0 = (BackupStep)component);
                    body.CloseComponent();
                    break;
                case 1:
                    body.OpenComponent<TargetStep>(59);
                    body.AddComponentParameter(60, "State", State);
                    body.AddComponentParameter(61, "Loc", Loc);
                    body.AddComponentReferenceCapture(62, component => _step1 = (TargetStep)component);
                    body.CloseComponent();
                    break;
                case 2:
                    body.OpenComponent<PromoteStep>(63);
                    body.AddComponentParameter(64, "State", State);
                    body.AddComponentParameter(65, "Loc", Loc);
                    body.AddComponentReferenceCapture(66, component => _step2 = (PromoteStep)component);
                    body.CloseComponent();
                    break;
                case 3:
                    body.OpenComponent<VerifyStep>(67);
                    body.AddComponentParameter(68, "State", State);
                    body.AddComponentParameter(69, "Loc", Loc);
                    // Only the verify step gets this callback. It is that step's route back to the
                    // promote step, because RenderNavigation draws no back and next buttons on the
                    // last step.
                    body.AddComponentParameter(70, "OnBackToPromote", EventCallback.Factory.Create(this, GoBackToPromoteAsync));
                    body.AddComponentReferenceCapture(71, component => _step3 = (VerifyStep)component);
                    body.CloseComponent();
                    break;
            }
        }));
        // The alert shows the exception's Message together with a pointer to the log files for the
        // full details.
        builder.AddAttribute(72, "ErrorContent", (RenderFragment<Exception>)(ex => crash =>
        {
            crash.OpenComponent<MudAlert>(73);
            crash.AddComponentParameter(74, "Severity", Severity.Error);
            crash.AddComponentParameter(75, "Class", "mb-3");
            crash.AddAttribute(76, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudText>(77);
                alert.AddComponentParameter(78, "Typo", Typo.subtitle2);
                alert.AddAttribute(79, "ChildContent", (RenderFragment)(text => text.AddContent(80, "Step crashed")));
                alert.CloseComponent();

                alert.OpenComponent<MudText>(82);
                alert.AddComponentParameter(83, "Typo", Typo.body2);
                alert.AddAttribute(84, "ChildContent", (RenderFragment)(text => text.AddContent(85, ex.Message)));
                alert.CloseComponent();

                alert.OpenComponent<MudText>(87);
                alert.AddComponentParameter(88, "Typo", Typo.button);
                alert.AddComponentParameter(89, "Class", "mt-1");
                alert.AddAttribute(90, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(91, "See /data/melnevex/logs/melnevex-admin-*.log for full details.")));
                alert.CloseComponent();
            }));
            crash.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderNavigation(RenderTreeBuilder builder)
    {
        // With four descriptors this returns at index 3, the verify step, so that step is shown
        // without the navigation bar.
        if (CurrentStepIndex >= StepDescriptors.Count - 1)
        {
            return;
        }

        builder.OpenComponent<WizardNavigation>(92);
        builder.AddComponentParameter(93, "CurrentStep", CurrentStepIndex);
        builder.AddComponentParameter(94, "TotalSteps", StepDescriptors.Count);
        builder.AddComponentParameter(95, "IsNextEnabled", IsNextEnabled);
        builder.AddComponentParameter(96, "IsBusy", IsBusy);
        builder.AddComponentParameter(97, "PrevLabel", Loc["Back"]);
        builder.AddComponentParameter(98, "NextLabel", Loc["Continue"]);
        builder.AddComponentParameter(99, "FinalLabel", Loc["PromoteNow"]);
        builder.AddComponentParameter(100, "BusyLabel", Loc["Working"]);
        // Back and next are handled by the base class's HandleBackAsync and HandleNextAsync.
        builder.AddComponentParameter(101, "OnPrev", EventCallback.Factory.Create(this, HandleBackAsync));
        builder.AddComponentParameter(102, "OnNext", EventCallback.Factory.Create(this, HandleNextAsync));
        builder.CloseComponent();
    }
}
