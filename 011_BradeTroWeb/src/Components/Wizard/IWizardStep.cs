namespace BradeTro.Web.Components.Wizard;

/// <summary>
/// Contract every wizard step component implements.
/// The wizard calls each lifecycle hook at a well-defined moment; steps can
/// be added, removed, or reordered by editing the <c>StepDescriptors</c>
/// list on the host page.
/// </summary>
public interface IWizardStep
{
   /// <summary>
   /// Display title shown in the breadcrumb and step header.
   /// </summary>
   string Title { get; }

   /// <summary>
   /// Longer description rendered under the step title in the step
   /// header. Defaults to null.
   /// </summary>
   string? Description => null;

   /// <summary>
   /// Whether the user is permitted to advance past this step. The
   /// wizard queries this to enable / disable the Next button. Steps
   /// should keep this synchronous; asynchronous checks belong in
   /// <see cref="ValidateAsync"/>.
   /// </summary>
   bool IsValid { get; }

   /// <summary>
   /// Called when the wizard enters this step, from the render after
   /// the current step index changed. Use this for async seeding or
   /// any work that must wait for the DOM. Default is <c>true</c>.
   /// </summary>
   Task<bool> OnEnterAsync() => Task.FromResult(true);

   /// <summary>
   /// Called before leaving this step on a forward jump.
   /// Return <c>false</c> to block the transition.
   /// Default returns <c>true</c>.
   /// </summary>
   Task<bool> OnLeaveAsync() => Task.FromResult(true);

   /// <summary>
   /// Validation run by the wizard before advancing past this step.
   /// Return <c>false</c> to block the advance. Default returns
   /// <see cref="IsValid"/> so synchronous steps need no override.
   /// </summary>
   Task<bool> ValidateAsync() => Task.FromResult(IsValid);

   /// <summary>
   /// Hook for a step to reconcile its local UI state when it is shown
   /// again. Default is a no-op.
   /// </summary>
   Task OnRestoreAsync() => Task.CompletedTask;
}
