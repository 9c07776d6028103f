/*
 * Drives a multi-step wizard. A subclass supplies the ordered StepDescriptors and the step
 * components, while this base keeps the current index, runs navigation and turns State changes
 * into re-renders. Navigation only moves _currentStep and records it in _pendingOnEnterStep; the
 * step's OnEnterAsync runs later from OnAfterRender, once that step's component exists. The
 * State.PropertyChanged subscription lasts from OnInitialized to Dispose. Exceptions from Next,
 * Back and OnEnter are logged and passed to UserErrorHandler instead of propagating.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Components.Wizard;

/// <summary>
/// Shared base for the wizard pages. Encapsulates the step-index navigation,
/// state bridging, and error plumbing. Paired with
/// <see cref="WizardStateBase"/> for the state that drives re-renders, and
/// <see cref="IWizardStep"/> for the per-step contract.
/// </summary>
/// <typeparam name="TState">Concrete state type derived from
/// <see cref="WizardStateBase"/>. Holds shared members (IsBusy, LastError)
/// plus per-wizard form fields.</typeparam>
public abstract class WizardPageBase<TState> : ComponentBase, IDisposable
    where TState : WizardStateBase
{
    [Inject]
    private ILogger<WizardPageBase<TState>> Logger { get; set; } = null!;

    [Inject]
    protected UserErrorHandler ErrorHandler { get; set; } = null!;

    /// <summary>The ordered list of steps the wizard shows.</summary>
    protected abstract List<WizardStepDescriptor> StepDescriptors { get; }

    /// <summary>The component of the step currently shown, if any.</summary>
    protected abstract IWizardStep? CurrentStepComponent { get; }

    /// <summary>Returns the component of the step at <paramref name="index"/>, if any.</summary>
    protected abstract IWizardStep? GetStepComponent(int index);

    /// <summary>
    /// The wizard's state, created by the constructor.
    /// </summary>
    protected TState State { get; }

    /// <summary>
    /// Starts at 0. Every write is either bounds-checked against StepDescriptors.Count or moves one
    /// place inside it, so it stays a valid index while the list keeps its length.
    /// </summary>
    private int _currentStep;

    /// <summary>
    /// Zero-based index into <c>StepDescriptors</c>.
    /// </summary>
    protected int CurrentStepIndex
    {
        get => _currentStep;
        private set => _currentStep = value;
    }

    /// <summary>
    /// Busy state of the wizard. The default implementation reads
    /// <see cref="State"/>.<c>IsBusy</c>; subclasses whose busy state
    /// also lives on a child component can override this.
    /// </summary>
    protected virtual bool IsBusy => State.IsBusy;

    /// <summary>
    /// True when the current step is valid and nothing is in flight.
    /// </summary>
    protected bool IsNextEnabled => !IsBusy && (CurrentStepComponent?.IsValid ?? false);

    /// <summary>
    /// Page-level error message, cleared at the start of every Next attempt.
    /// </summary>
    private string? _globalError;
    protected string? GlobalError
    {
        get => _globalError;
        set => _globalError = value;
    }

    /// <summary>
    /// Override to populate defaults on <see cref="State"/> before the
    /// first render.
    /// </summary>
    protected virtual void SeedStateDefaults()
    {
    }

    /// <summary>
    /// Called before advancing from <paramref name="stepIndex"/> to the next
    /// step. Return <c>false</c> to block the transition.
    /// Default implementation always allows advance.
    /// </summary>
    protected virtual Task<bool> CanAdvanceAsync(IWizardStep step, int stepIndex) => Task.FromResult(true);

    /// <summary>
    /// Called before the wizard leaves the given step on a forward jump.
    /// Return <c>false</c> to abort the transition.
    /// </summary>
    protected virtual Task<bool> OnLeaveStepAsync(IWizardStep step) => step.OnLeaveAsync();

    /// <summary>
    /// Subscribes to <see cref="WizardStateBase.PropertyChanged"/> so every
    /// mutation on <see cref="State"/> drives a re-render, then invokes
    /// <see cref="SeedStateDefaults"/>.
    /// </summary>
    protected override void OnInitialized()
    {
        // State already exists because the constructor creates it. Subscribing here and
        // unsubscribing in Dispose ties the handler to the component's lifetime.
        State.PropertyChanged += HandleStatePropertyChanged;
        // Runs after the subscription, so each property the seed actually changes schedules a
        // re-render. Assigning a value equal to the current one raises nothing, because SetField
        // skips it.
        SeedStateDefaults();
    }

    private void HandleStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnStateChanged();
    }

    /// <summary>
    /// Virtual hook for subclasses that need to react to state mutations.
    /// The default implementation schedules <see cref="ComponentBase.StateHasChanged"/>;
    /// if you override, call through to base so re-render still happens.
    /// </summary>
    protected virtual void OnStateChanged()
    {
        // InvokeAsync moves StateHasChanged onto the renderer's dispatcher, because
        // PropertyChanged can fire from code running outside it. The returned task is discarded,
        // so this method never waits for the render.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Synchronously re-renders. Must be called on the renderer's sync context.
    /// </summary>
    protected virtual void NotifyReRender()
    {
        StateHasChanged();
    }

    /// <summary>
    /// Advance from the current step to the next. Sets <see cref="WizardStateBase.IsBusy"/> for
    /// the duration of the operation and clears any previous page-level error
    /// at entry so a retry starts from a clean state.
    /// </summary>
    protected virtual async Task HandleNextAsync()
    {
        // Resets the banner before validation runs so a fresh Next
        // attempt doesn't show the previous error during validation.
        GlobalError = null;

        // Without a step component there is nothing to validate. The method returns with
        // GlobalError already cleared, before IsBusy is touched.
        var step = CurrentStepComponent;
        if (step is null)
            return;

        // Captured before any await, so the gate and the log use the index this attempt started
        // from.
        var currentStepIndex = _currentStep;
        try
        {
            // IsBusy raises PropertyChanged, and NotifyReRender then renders immediately.
            // IsNextEnabled is therefore false in the rendered output before the first await.
            State.IsBusy = true;
            NotifyReRender();

            // A false return keeps the wizard on the current step.
            if (!await step.ValidateAsync())
                return;

            // Wizard-specific gate after step validation.
            if (!await CanAdvanceAsync(step, currentStepIndex))
                return;

            // Unlike GoToStepAsync, this path never calls OnLeaveStepAsync. On the last step a
            // successful Next changes nothing: with 3 descriptors, index 1 moves to 2, while index
            // 2 stays at 2 and no OnEnter is scheduled.
            if (_currentStep < StepDescriptors.Count - 1)
            {
                _currentStep++;
                // Recorded so OnAfterRenderCore calls the new step's OnEnterAsync once, after that
                // step's component has rendered.
                _pendingOnEnterStep = _currentStep;
            }
        }
        catch (Exception ex)
        {
            // Step validation and the advance gate may throw; report it
            // to the user instead of letting it reach the renderer.
            Logger.LogError(ex,
                "Wizard {WizardType} HandleNextAsync on step {Step}: {ExType}: {ExMessage}",
                GetType().Name, currentStepIndex, ex.GetType().Name, ex.Message);
            ErrorHandler.Report(
                userMessage: "Failed to advance the wizard",
                logContext: GetType().Name + ".HandleNextAsync",
                ex: ex);
        }
        finally
        {
            // Runs on every exit, including the early returns after a failed check, so the busy
            // flag never stays set. The final render shows either the new step or the unchanged
            // one.
            State.IsBusy = false;
            NotifyReRender();
        }
    }

    /// <summary>
    /// Go back one step. A no-op on the first step. Clears any previous
    /// error so it doesn't persist past the back-navigation.
    /// </summary>
    protected virtual Task HandleBackAsync()
    {
        try
        {
            State.IsBusy = true;
            // At index 0 only the busy flag flips and a render happens; the existing error is
            // kept.
            if (_currentStep > 0)
            {
                _currentStep--;
                // ClearError resets State.LastError and ErrorAcknowledged; GlobalError is left as
                // it is.
                State.ClearError();
                _pendingOnEnterStep = _currentStep;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex,
                "Wizard {WizardType} HandleBackAsync: {ExType}: {ExMessage}",
                GetType().Name, ex.GetType().Name, ex.Message);
            ErrorHandler.Report(
                userMessage: "Failed to go back",
                logContext: GetType().Name + ".HandleBackAsync",
                ex: ex);
        }
        finally
        {
            State.IsBusy = false;
            NotifyReRender();
        }
        // No await occurs in this method, so it hands back a completed task while keeping an async
        // signature for overrides.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Jump to <paramref name="target"/>. Backward jumps happen without
    /// validation; forward jumps require every step passed over to validate,
    /// leave and pass the advance gate.
    /// </summary>
    protected virtual async Task GoToStepAsync(int target)
    {
        // Jumping to the current step does nothing and does not render.
        if (target == _currentStep)
            return;

        // Out-of-range targets are ignored without any error or render.
        if (target < 0 || target >= StepDescriptors.Count)
            return;

        // Back-direction jumps skip validation on purpose.
        if (target < _currentStep)
        {
            // Backward jumps run no ValidateAsync, OnLeaveStepAsync or CanAdvanceAsync. Example:
            // going from step 3 to step 1 calls nothing on steps 3 or 2.
            _currentStep = target;
            State.ClearError();
            _pendingOnEnterStep = _currentStep;
            NotifyReRender();
            return;
        }

        // Forward jumps inherit all Next-page checks: every step in
        // [_currentStep, target) must validate before we let navigation
        // advance past them.
        for (var i = _currentStep; i < target; i++)
        {
            // Checks run from the current step up to target, excluding target itself. Example:
            // from 1 to 3, steps 1 and 2 are checked in order, and the first false or missing
            // component leaves the wizard on step 1 with no render. IsBusy is not set, and
            // exceptions are not caught in this method.
            var s = GetStepComponent(i);
            // A step with no available component stops the jump, so the wizard cannot skip over
            // steps it cannot validate.
            if (s is null)
                return;
            if (!await s.ValidateAsync())
                return;
            // Leave runs after validation but before the gate, so a step can receive its leave
            // call even when CanAdvanceAsync then refuses.
            if (!await OnLeaveStepAsync(s))
                return;
            if (!await CanAdvanceAsync(s, i))
                return;
        }

        // Unlike backward jumps, a forward jump does not call ClearError.
        _currentStep = target;
        _pendingOnEnterStep = _currentStep;
        NotifyReRender();
    }

    /// <summary>
    /// Synchronous jump to the target step without validation. Clears the
    /// error and schedules the step's OnEnter hook.
    /// </summary>
    protected void JumpToStep(int target)
    {
        // Does not render by itself. ClearError schedules a render only if an error field actually
        // changed. A target equal to the current index still reschedules that step's OnEnterAsync.
        if (target < 0 || target >= StepDescriptors.Count)
            return;
        _currentStep = target;
        State.ClearError();
        _pendingOnEnterStep = _currentStep;
    }

    /// <summary>
    /// Invokes <see cref="IWizardStep.OnEnterAsync"/> and converts any
    /// exception into a user-facing error via
    /// <see cref="UserErrorHandler"/>.
    /// </summary>
    private async Task InvokeOnEnterAsync(IWizardStep? step)
    {
        // A missing component means OnEnterAsync is skipped entirely, with no error reported.
        if (step is null)
            return;
        try
        {
            await step.OnEnterAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex,
                "Wizard {WizardType} OnEnterAsync for step threw: {ExType}: {ExMessage}",
                GetType().Name, ex.GetType().Name, ex.Message);
            // _currentStep is read when the report is made, which is the step that was being
            // entered unless navigation moved again in the meantime.
            ErrorHandler.Report(
                userMessage: "Step initialization failed",
                logContext: $"{GetType().Name}.OnEnter.{_currentStep}",
                ex: ex);
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Delegates to a virtual method so subclasses and the test accessor share one entry point.
        OnAfterRenderCore(firstRender);
    }

    protected virtual void OnAfterRenderCore(bool firstRender)
    {
        if (firstRender)
        {
            // On the first render the step components have only just been created, so this forces
            // a second render. Since _pendingOnEnterStep starts at -1, this class never calls
            // OnEnterAsync for the initial step; only navigation sets a pending index.
            NotifyReRender();
            return;
        }

        // Run OnEnter only once per navigation: when the current step is
        // the pending target and its component is available.
        if (_pendingOnEnterStep >= 0 && _pendingOnEnterStep == _currentStep
                                          && CurrentStepComponent is not null)
        {
            // Cleared before dispatching, so renders that happen while OnEnterAsync runs do not
            // call it a second time.
            _pendingOnEnterStep = -1;
            // Not awaited, so OnAfterRender returns at once. CurrentStepComponent is read again
            // when the delegate runs, and errors are handled inside InvokeOnEnterAsync.
            _ = InvokeAsync(() => InvokeOnEnterAsync(CurrentStepComponent));
            // The pending index is already -1, so the render triggered here does not dispatch
            // OnEnter again.
            NotifyReRender();
        }
    }

    /// <summary>
    /// -1 means nothing is pending; any other value is the index whose OnEnterAsync should run
    /// after the next render.
    /// </summary>
    private int _pendingOnEnterStep = -1;

    /// <summary>
    /// Stops listening for state mutations.
    /// </summary>
    public void Dispose()
    {
        // Removes the handler so further state mutations no longer schedule renders on this
        // disposed component.
        State.PropertyChanged -= HandleStatePropertyChanged;
        GC.SuppressFinalize(this);
    }

    /// <summary>Test accessor: invokes OnAfterRender on the wizard.</summary>
    protected internal void TestInvokeOnAfterRender(bool firstRender) => OnAfterRender(firstRender);

    /// <summary>Test accessor: invokes <see cref="OnInitialized"/> on the wizard.</summary>
    protected internal void TestInvokeOnInitialized() => OnInitialized();

    /// <summary>Test accessor: reads <see cref="CurrentStepIndex"/>.</summary>
    protected internal int TestGetCurrentStepIndex() => CurrentStepIndex;

    /// <summary>Test accessor: reads the internal step-transition flag.</summary>
    protected internal int TestGetPendingOnEnterStep() => _pendingOnEnterStep;

    protected WizardPageBase()
    {
        // State is created once per page instance, before OnInitialized, and is never replaced
        // because the property has no setter.
        State = Activator.CreateInstance<TState>()
                 ?? throw new InvalidOperationException(
                        $"Cannot create instance of {typeof(TState).Name}; the type must have a public parameterless constructor.");
    }
}
