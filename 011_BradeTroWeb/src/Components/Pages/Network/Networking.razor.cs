/*
 * Backs the admin Networking page that /settings links to: it shows the current base LAN domain
 * and changes it through the agent client's MigrateLanDomainAsync, which moves every installed
 * app (DNS, proxy routes, certificates, OIDC redirect URIs, compose files) before it writes the new
 * setting. The migration's progress reports fill the _phase, _completed, _total and _currentApp
 * fields while _migrating drives the disabled button and the progress bar; the finished run's
 * result stays in _result for the markup's summary, warnings and errors.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Network;

[Authorize(Policy = "AdminOnly")]
[Route("/network")]
public partial class Networking : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private IAgentClient Agent { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private string _currentDomain = "";
    private string _newDomain = "";
    private bool _migrating;
    private string _phase = "";
    private int _completed;
    private int _total;
    private string? _currentApp;
    /// <summary>
    /// Null until a change has run; a failed call (an exception) leaves it null and the error
    /// handler tells the user.
    /// </summary>
    private LanDomainMigrationResult? _result;

    protected override async Task OnInitializedAsync()
    {
        await LoadDomainAsync();
    }

    private async Task LoadDomainAsync()
    {
        var config = await ErrorHandler.RunAsync(
            () => Agent.GetSystemConfigAsync(), "Failed to load the LAN domain", nameof(LoadDomainAsync));
        _currentDomain = config?.BaseLanDomain ?? "";
    }

    private async Task ChangeDomain()
    {
        if (string.IsNullOrWhiteSpace(_newDomain))
        {
            Snackbar.Add(Loc["NetworkingNewDomainRequired"], Severity.Warning);
            return;
        }

        _migrating = true;
        _result = null;
        _phase = "";
        _completed = 0;
        _total = 0;
        _currentApp = null;
        // Progress<T> posts each report to the circuit's synchronization context; InvokeAsync keeps
        // the re-render on it either way.
        var progress = new Progress<(string Phase, int Completed, int Total, string? CurrentAppId)>(p =>
        {
            (_phase, _completed, _total, _currentApp) = p;
            _ = InvokeAsync(StateHasChanged);
        });
        // Most of the migration's steps run synchronously, so it runs on the thread pool; on the
        // circuit it would hold the renderer until the end and no progress would show.
        _result = await ErrorHandler.RunAsync(
            () => Task.Run(() => Agent.MigrateLanDomainAsync(_newDomain, progress)),
            "Failed to change the LAN domain", nameof(ChangeDomain));
        _migrating = false;
        await LoadDomainAsync();
    }
}
