/*
 * Final wizard step that shows the generated credentials and, on click, hands completion to the
 * parent through OnComplete. It holds the shared busy flag meanwhile, which disables the button
 * and the step.
 */
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Components.Pages.Auth.Wizard;

public partial class AdminStep : ComponentBase, IWizardStep
{
    [Parameter, EditorRequired]
    public SetupWizardState State { get; set; } = null!;

    [Parameter]
    public ILocalizationService Loc { get; set; } = null!;

    [Parameter]
    public EventCallback OnComplete { get; set; }

    [Inject]
    private ILogger<AdminStep> Logger { get; set; } = null!;

    public string Title => "Admin";
    public string Description => "Complete setup";

    public bool IsValid => !State.IsBusy;

    public async Task<bool> OnEnterAsync()
    {
        return await Task.FromResult(true);
    }

    public Task<bool> OnLeaveAsync()
    {
        return Task.FromResult(true);
    }

    public Task<bool> ValidateAsync()
    {
        return Task.FromResult(IsValid);
    }

    private async Task OnCompleteClick()
    {
        // Both guards return silently, so a second click while busy or a click before all sections
        // are applied does nothing.
        if (State.IsBusy) return;
        if (!State.AllBlocksComplete) return;

        State.IsBusy = true;
        State.ClearError();
        // Re-renders before awaiting so the spinner and disabled button show while the parent
        // works.
        StateHasChanged();

        try
        {
            // AdminStep just signals the parent to proceed with the ceremony.
            if (OnComplete.HasDelegate)
                await OnComplete.InvokeAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[AdminStep] OnCompleteClick: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            State.LastError = "Failed to complete setup: " + ex.Message;
        }
        finally
        {
            // Clears busy even after a failure, so the user can retry.
            State.IsBusy = false;
            StateHasChanged();
        }
    }
}
