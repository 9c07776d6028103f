/*
 * Runs a five-step wizard whose fields are bound to the page markup. NextStep checks the current
 * step index before it advances; leaving the scope step adds the typed scope name. CreateAll turns
 * the collected values into an API resource (when not stored yet), OpenIddict scopes, one
 * application descriptor and an access group (new, or the existing one of that name) that allows
 * the client. Existing API resources are found at initialization by reading stored
 * scope names of the form "resource.suffix". Picking an existing API clears the typed name and
 * loads that API's scopes, which become the client's scope permissions if no new scopes were
 * added. After creation, the generated secret is kept in fields that the success dialog reads, and
 * the copy buttons send values to the browser clipboard through JS interop.
 */
using System.Security.Cryptography;
using BradeTro.Web.Services.Portal;
using MediatR;
using MelneVex.Identity.Application.AccessGroups.Commands;
using MelneVex.Identity.Application.AccessGroups.Queries;
using MelneVex.Identity.Application.ApiResources.Commands;
using MelneVex.Identity.Application.ApiResources.Queries;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace BradeTro.Web.Pages.Identity.TaskCenter;

public partial class AddClient
{
    /// <summary>
    /// Index into Steps, from 0 to 4; both the markup switch and the progress bar read it, so it
    /// must stay within Steps.Count - 1.
    /// </summary>
    private int _currentStep = 0;
    /// <summary>
    /// Disables the create button while CreateAll runs; the finally block resets it, so a failed
    /// attempt can be retried.
    /// </summary>
    private bool _isCreating = false;
    private bool _showSuccessModal = false;
    private string? _errorMessage;
    /// <summary>
    /// Wins over _apiResourceName in every "_selectedExistingApi ?? _apiResourceName" lookup, so
    /// setting it decides which API prefixes scopes.
    /// </summary>
    private string? _selectedExistingApi;

    // Created values for success modal
    private string? _createdClientId;
    /// <summary>
    /// Plain-text secret generated in CreateAll and kept here so the dialog can show it and the
    /// copy button can send it.
    /// </summary>
    private string? _createdClientSecret;
    private Guid _createdGroupId;

    // API Resource
    private string _apiResourceName = "";
    private string _apiResourceDisplayName = "";
    private List<ApiResourceInfo> _existingApiResources = new();

    // Scope
    private string _scopeName = "read";
    /// <summary>
    /// Full scope names such as "orders.read" that CreateAll will create; AddRecommendedScope never
    /// adds the same name twice.
    /// </summary>
    private List<string> _customScopes = new();
    /// <summary>
    /// Stored scope names under the selected API; CreateAll grants these to the client only when
    /// _customScopes is empty.
    /// </summary>
    private List<string> _existingScopes = new();
    /// <summary>
    /// Lets one scope listing run at a time: each clears and fills _existingScopes through the
    /// scope manager's database context, which two listings cannot share at once.
    /// </summary>
    private readonly SemaphoreSlim _scopeListing = new(1, 1);

    // Client
    private string _clientId = "";
    private string _clientDisplayName = "";
    private string _redirectUri = "";
    private string _postLogoutRedirectUri = "";

    // Access Group
    private string _accessGroupName = "";
    private string _accessGroupDescription = "";
    private bool _linkClientToGroup = true;
    private List<AccessGroupInfo> _existingAccessGroups = new();

    /// <summary>
    /// Filled in OnInitialized; the markup divides by Steps.Count - 1 to get the progress width, so
    /// the list needs at least two entries.
    /// </summary>
    private List<StepInfo> Steps = new();

    [Inject] private ILogger<AddClient> Logger { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IOpenIddictScopeManager ScopeManager { get; set; } = default!;
    [Inject] private IOpenIddictApplicationManager ApplicationManager { get; set; } = default!;
    [Inject] private ISender Sender { get; set; } = default!;

    private record StepInfo(string Title, string Description);

    private string GetAccessGroupDescriptionPlaceholder()
    {
        // Builds the description placeholder from the current client ID, so it follows what was
        // typed in the client step.
        return $"Users who can access {_clientId ?? "this app"}";
    }

    protected override void OnInitialized()
    {
        // The order must match the case numbers in the markup switch, because _currentStep indexes
        // both.
        Steps = new List<StepInfo>
        {
            new("API Resource", "Define the protected API"),
            new("Scopes", "Create access permissions"),
            new("Client", "Register your application"),
            new("Access Group", "Grant user access"),
            new("Summary", "Review and create")
        };
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadExistingResources();
        await LoadExistingAccessGroups();
    }

    private async Task LoadExistingResources()
    {
        var resources = new HashSet<string>();

        // Each scope name is read one by one; for example "orders.read", "orders.write" and
        // "openid" give the single resource "orders". Names without a dot are skipped, and the
        // HashSet drops repeats.
        await foreach (var scope in ScopeManager.ListAsync())
        {
            var name = await ScopeManager.GetNameAsync(scope);
            if (name != null && name.Contains('.'))
            {
                // Only the text before the first dot is kept, so "a.b.c" becomes resource "a".
                var resource = name.ToString()!.Split('.')[0];
                resources.Add(resource);
            }
        }

        // The resource name is also used as its display name because no separate display name is
        // stored.
        _existingApiResources = resources.Select(r => new ApiResourceInfo(r, r)).ToList();
    }

    private async Task LoadExistingAccessGroups()
    {
        _existingAccessGroups = (await Sender.Send(new ListAccessGroupsQuery()))
            .Select(g => new AccessGroupInfo(g.Id, g.Name, g.Description)).ToList();
    }

    private async Task SelectExistingApi(ApiResourceInfo api)
    {
        _selectedExistingApi = api.Name;
        // Clears the typed name so the summary and the scope prefix show only the selected API.
        _apiResourceName = "";
        // A pick made while an earlier pick's listing still runs waits for it, so the last pick's
        // scopes are the ones kept.
        await _scopeListing.WaitAsync();
        try
        {
            await LoadExistingScopesForApi(api.Name);
        }
        finally
        {
            _scopeListing.Release();
        }
    }

    private async Task LoadExistingScopesForApi(string apiName)
    {
        // Clears the list before listing again, so switching APIs replaces the earlier scopes
        // instead of adding to them.
        _existingScopes.Clear();

        await foreach (var scope in ScopeManager.ListAsync())
        {
            var name = await ScopeManager.GetNameAsync(scope);
            // Matching on the name plus a trailing dot stops "orders" from also matching
            // "ordersx.read".
            if (name != null && name.ToString()!.StartsWith(apiName + "."))
            {
                _existingScopes.Add(name.ToString()!);
            }
        }
    }

    private void AddReadScope() => AddRecommendedScope("read");
    private void AddWriteScope() => AddRecommendedScope("write");
    private void AddAdminScope() => AddRecommendedScope("admin");
    private void AddFullScope() => AddRecommendedScope("full");

    /// <summary>
    /// Used by the four quick-add buttons; API "orders" with suffix "write" gives "orders.write".
    /// </summary>
    private void AddRecommendedScope(string suffix)
    {
        var api = _selectedExistingApi ?? _apiResourceName;
        if (string.IsNullOrEmpty(api))
        {
            _errorMessage = "Please select or create an API Resource first.";
            return;
        }

        var name = $"{api}.{suffix}";
        if (!_customScopes.Contains(name))
        {
            _customScopes.Add(name);
        }
    }

    private void RemoveScope(string scope) => _customScopes.Remove(scope);

    private void NextStep()
    {
        _errorMessage = null;

        // Step 0 passes when either an existing API is selected or a new name is typed.
        if (_currentStep == 0 && string.IsNullOrEmpty(_selectedExistingApi) && string.IsNullOrEmpty(_apiResourceName))
        {
            _errorMessage = "Please select or create an API Resource.";
            return;
        }

        if (_currentStep == 2)
        {
            if (string.IsNullOrEmpty(_clientId) || string.IsNullOrEmpty(_redirectUri))
            {
                _errorMessage = "Client ID and Redirect URI are required.";
                return;
            }
        }

        // The scope name typed in the scope step joins the scopes to create, as a quick-add does.
        if (_currentStep == 1 && !string.IsNullOrWhiteSpace(_scopeName))
        {
            AddRecommendedScope(_scopeName);
        }

        // Auto-fill access group name from client ID if empty
        if (_currentStep == 2 && string.IsNullOrEmpty(_accessGroupName))
        {
            // Leaving the client step with no group name copies the client ID into it, so step 4
            // passes unless the user clears the field.
            _accessGroupName = _clientId;
        }

        if (_currentStep == 3 && string.IsNullOrEmpty(_accessGroupName))
        {
            _errorMessage = "Please enter an access group name or select an existing one.";
            return;
        }

        // Next is rendered only while _currentStep < Steps.Count - 1, which keeps this increment
        // within the steps.
        _currentStep++;
    }

    private void PreviousStep()
    {
        if (_currentStep > 0)
        {
            _currentStep--;
        }
    }

    private async Task CreateAll()
    {
        _isCreating = true;
        _errorMessage = null;

        try
        {
            var apiName = _selectedExistingApi ?? _apiResourceName;
            // New scopes take priority; with none, the existing scopes loaded for the selected API
            // are used.
            var scopesToUse = _customScopes.Any() ? _customScopes : _existingScopes;

            // An API not yet stored becomes an API resource, which /admin/api-resources lists.
            if (!(await Sender.Send(new ListApiResourcesQuery())).Any(r => r.Name == apiName.ToLowerInvariant()))
            {
                await Sender.Send(new CreateApiResourceCommand(apiName, _apiResourceDisplayName, ""));
            }

            // 1. Create scopes (an existing scope of the selected API is only granted)
            foreach (var scopeName in _customScopes.Except(_existingScopes))
            {
                // Each new scope lists the chosen API name as its resource.
                var descriptor = new OpenIddictScopeDescriptor
                {
                    Name = scopeName,
                    Resources = { apiName }
                };
                await ScopeManager.CreateAsync(descriptor);
            }

            // 2. Create client
            var clientSecret = RandomNumberGenerator.GetHexString(64, lowercase: true);
            var clientDescriptor = new OpenIddictApplicationDescriptor
            {
                ClientId = _clientId,
                ClientSecret = clientSecret,
                DisplayName = _clientDisplayName,
                Permissions =
                {
                    Permissions.Endpoints.Authorization,
                    "ept:logout",
                    Permissions.Endpoints.Token,
                }
            };

            // Sets up the authorization code flow and requires PKCE.
            clientDescriptor.Permissions.Add(Permissions.GrantTypes.AuthorizationCode);
            clientDescriptor.Permissions.Add(Permissions.ResponseTypes.Code);
            clientDescriptor.Requirements.Add(Requirements.Features.ProofKeyForCodeExchange);

            // Add platform scopes
            var platformScopes = new[] { "openid", "profile", "email" };
            foreach (var scope in platformScopes)
            {
                // OpenIddict stores scope permissions with the "scp:" prefix, so "openid" becomes
                // "scp:openid".
                clientDescriptor.Permissions.Add($"scp:{scope}");
            }

            // Add custom scopes
            foreach (var scope in scopesToUse)
            {
                clientDescriptor.Permissions.Add($"scp:{scope}");
            }

            // A redirect value that does not parse as an absolute URI is not added, and creation
            // still goes ahead.
            if (!string.IsNullOrEmpty(_redirectUri) && Uri.TryCreate(_redirectUri, UriKind.Absolute, out var redirect))
            {
                clientDescriptor.RedirectUris.Add(redirect);
            }

            if (!string.IsNullOrEmpty(_postLogoutRedirectUri) && Uri.TryCreate(_postLogoutRedirectUri, UriKind.Absolute, out var postLogout))
            {
                clientDescriptor.PostLogoutRedirectUris.Add(postLogout);
            }

            // Any exception from either manager goes to the catch, which shows its message in the
            // error alert above the buttons.
            await ApplicationManager.CreateAsync(clientDescriptor);

            // 3. Create the access group, or take the existing one of that name, and link the client.
            var groupId = _existingAccessGroups.FirstOrDefault(g => string.Equals(g.Name, _accessGroupName, StringComparison.OrdinalIgnoreCase))?.Id
                ?? (await Sender.Send(new CreateAccessGroupCommand(_accessGroupName, _accessGroupDescription))).Id;
            if (_linkClientToGroup)
            {
                await Sender.Send(new AddClientToAccessGroupCommand(groupId, _clientId));
            }

            // Store created values for modal
            _createdClientId = _clientId;
            _createdClientSecret = clientSecret;
            _createdGroupId = groupId;

            // Show success modal instead of navigating
            _showSuccessModal = true;
            // The dialog opens and a snackbar also confirms success; the page stays on this route
            // until the dialog closes.
            Snackbar.Add(Loc["ClientCreatedSuccess"], Severity.Success);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[TaskCenter.AddClient] CreateAll: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = ex.Message;
        }
        finally
        {
            _isCreating = false;
        }
    }

    private async Task CopyClientId()
    {
        // Copies an empty string if nothing has been created yet.
        await CopyToClipboard(_createdClientId ?? "");
    }

    private async Task CopyClientSecret()
    {
        await CopyToClipboard(_createdClientSecret ?? "");
    }

    private async Task CopyToClipboard(string text)
    {
        try
        {
            // Calls the browser Clipboard API; this can throw if the browser refuses clipboard
            // access.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[AddClient] Clipboard write failed");
            // On failure the value, including the secret, stays in a snackbar for 30 seconds so it
            // can be copied by hand.
            Snackbar.Add($"Clipboard copy failed. Value to copy manually: {text}",
                Severity.Warning,
                config => config.VisibleStateDuration = 30000);
        }
    }

    private void CloseModal()
    {
        _showSuccessModal = false;
        // Navigates within the app without reloading the page.
        Navigation.NavigateTo("/task-center", forceLoad: false);
    }

    /// <summary>
    /// Holds the resource names found in LoadExistingResources for the radio list.
    /// </summary>
    private class ApiResourceInfo
    {
        public string Name { get; }
        public string DisplayName { get; }

        public ApiResourceInfo(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }
    }

    private class AccessGroupInfo
    {
        public Guid Id { get; }
        public string Name { get; }
        public string? Description { get; }

        public AccessGroupInfo(Guid id, string name, string? description)
        {
            Id = id;
            Name = name;
            Description = description;
        }
    }
}
