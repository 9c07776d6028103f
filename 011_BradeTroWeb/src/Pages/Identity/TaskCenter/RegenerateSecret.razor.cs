/*
 * Runs a three-step wizard: choose an SSO client, confirm the warning, then replace the client's
 * secret and show it. OnInitializedAsync fills _allClients from the deployed apps, and the search
 * box filters that list through _filteredClients. NextStep and PreviousStep move _currentStep,
 * which decides both the page content and the buttons. DoRegenerateSecret writes a fresh random
 * secret to the OpenIddict application and keeps it in _newSecret. CopyNewSecret then sends it to
 * the browser clipboard.
 */
using System.Security.Cryptography;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using BradeTro.Web.Services.Portal;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using OpenIddict.Abstractions;

namespace BradeTro.Web.Pages.Identity.TaskCenter;

[Authorize(Policy = "ClientsManage")]
[Route("/task-center/regenerate-secret")]
public partial class RegenerateSecret : ComponentBase
{
    [Inject] private ILogger<RegenerateSecret> Logger { get; set; } = default!;
    [Inject] private IAppInstanceRepository AppInstances { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IOpenIddictApplicationManager ApplicationManager { get; set; } = default!;

    /// <summary>
    /// Runs from 0 to 2 and indexes both Steps and the page's step switch.
    /// </summary>
    private int _currentStep;
    private bool _isRegenerating;
    private bool _confirmRegenerate;
    private string _searchText = "";
    private string? _errorMessage;
    private string? _newSecret;
    private ClientInfo? _selectedClient;
    private List<ClientInfo> _allClients = new();
    private List<StepInfo> Steps = new();

    private record StepInfo(string Title, string Description);

    /// <summary>
    /// These are the rows of the picker, built once in LoadClients.
    /// </summary>
    private sealed class ClientInfo
    {
        public string ClientId { get; }
        public string DisplayName { get; }
        public List<string> Scopes { get; }

        public ClientInfo(string clientId, string displayName, List<string> scopes)
        {
            ClientId = clientId;
            DisplayName = displayName;
            Scopes = scopes;
        }
    }

    /// <summary>
    /// Matches the search text, ignoring case, against either the id or the display name, so "web"
    /// finds ClientId "webapp" and DisplayName "Web Portal". Blank or whitespace text returns
    /// _allClients itself.
    /// </summary>
    private List<ClientInfo> _filteredClients
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                return _allClients
                    .Where(c => c.ClientId.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                                || c.DisplayName.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            return _allClients;
        }
    }

    /// <summary>
    /// The synchronous hook runs before OnInitializedAsync, so Steps is already filled when the
    /// first render draws the indicator.
    /// </summary>
    protected override void OnInitialized()
    {
        Steps = new List<StepInfo>
        {
            new("Select Client", "Choose client to regenerate"),
            new("Warning", "Confirm regeneration"),
            new("New Secret", "Copy new secret")
        };
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadClients();
    }

    /// <summary>
    /// Adds to _allClients and is called once, from OnInitializedAsync. On failure the clients
    /// loaded so far stay in the list and the error shows on the page.
    /// </summary>
    private async Task LoadClients()
    {
        try
        {
            var appInstances = await AppInstances.ListDeployedWithSsoAsync();

            foreach (var app in appInstances)
            {
                // Apps with no SSO client or an empty client id are skipped, because they can't be
                // looked up in OpenIddict later.
                if (app.SsoClient is not null)
                {
                    var clientId = app.SsoClient.ClientId;
                    if (!string.IsNullOrEmpty(clientId))
                    {
                        // The ?? catches only null. An empty SSO display name is kept here and
                        // then replaced by the client id below, not by the app name.
                        var displayName = app.SsoClient.DisplayName ?? app.DisplayName;
                        if (string.IsNullOrEmpty(displayName))
                        {
                            displayName = clientId;
                        }

                        // Every client gets the same three scopes. The picker shows at most three
                        // of them.
                        var scopes = new List<string> { "openid", "profile", "email" };

                        _allClients.Add(new ClientInfo(clientId, displayName, scopes));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[TaskCenter.RegenerateSecret] LoadClients: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = "Failed to load clients: " + ex.Message;
        }
    }

    private void SelectClient(ClientInfo client)
    {
        _selectedClient = client;
        // Clears the confirmation so that the warning tick always belongs to the client now
        // chosen.
        _confirmRegenerate = false;
    }

    private void NextStep()
    {
        _errorMessage = null;

        // These two checks match the Next button's Disabled condition in the markup, so a call
        // made anyway can't skip a step.
        if (_currentStep == 0 && _selectedClient is null)
        {
            _errorMessage = "Please select a client first.";
            return;
        }

        if (_currentStep == 1 && !_confirmRegenerate)
        {
            _errorMessage = "Please confirm that you understand the warning.";
            return;
        }

        _currentStep++;
    }

    private void PreviousStep()
    {
        if (_currentStep > 0)
        {
            _currentStep--;
        }
    }

    private async Task DoRegenerateSecret()
    {
        if (_selectedClient is null)
        {
            return;
        }

        // StateHasChanged renders the spinner and disables the button before the first await. A
        // second click can't start another update.
        _isRegenerating = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            var application = await ApplicationManager.FindByClientIdAsync(_selectedClient.ClientId);
            if (application is null)
            {
                throw new Exception("Client not found");
            }

            // Gives 64 lowercase hex characters, which is 32 random bytes.
            _newSecret = RandomNumberGenerator.GetHexString(64, lowercase: true);

            var descriptor = new OpenIddictApplicationDescriptor();
            // PopulateAsync copies all of the stored application's settings into the descriptor.
            // UpdateAsync then keeps them and changes only the secret, besides the id and name set
            // from the picked client.
            await ApplicationManager.PopulateAsync(descriptor, application);
            descriptor.ClientId = _selectedClient.ClientId;
            descriptor.ClientSecret = _newSecret;
            descriptor.DisplayName = _selectedClient.DisplayName;

            await ApplicationManager.UpdateAsync(application, descriptor);

            Snackbar.Add(Loc["SecretRegeneratedSuccess"], Severity.Success);
            // The step only moves after UpdateAsync has succeeded. On any failure the page stays
            // where it is and shows the message.
            _currentStep = 2;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[TaskCenter.RegenerateSecret] DoRegenerateSecret: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
            Snackbar.Add(_errorMessage, Severity.Error);
        }
        finally
        {
            // The finally block re-enables the button on both success and failure.
            _isRegenerating = false;
            StateHasChanged();
        }
    }

    private async Task CopyNewSecret()
    {
        if (!string.IsNullOrEmpty(_newSecret))
        {
            try
            {
                // If the browser refuses the write, the exception is logged as a warning and only
                // a snackbar is shown. The secret stays on screen to copy by hand.
                await JS.InvokeVoidAsync("navigator.clipboard.writeText", _newSecret);
                Snackbar.Add(Loc["CopiedToClipboard"], Severity.Success);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "[TaskCenter.RegenerateSecret] CopyNewSecret: clipboard write failed");
                Snackbar.Add(Loc["CopyFailed"], Severity.Warning);
            }
        }
    }
}
