/*
 * Backs the admin page of the app-event relay grants: the grants (revoked ones when the switch is
 * on) with the relay's delivery counters, a form that creates a grant from a source app, an event
 * type filter ('*' or a type the subject catalog has seen) and a deployed target instance, revoke
 * and re-activate buttons, and the feedback-loop recipes with the action that creates a recipe's
 * missing grants. Every action runs through the error handler and ends with LoadAsync, which reads
 * the four lists again and rebuilds the recipes from them.
 */
using BradeTro.Web.Services.AppEvents;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.AppEvents;

/// <summary>
/// Relay grants between apps: which app's events the relay forwards to which instance.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/app-events/grants")]
public partial class Grants
{
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private IAppEventRelayGrantStore GrantStore { get; set; } = default!;
    [Inject] private IAppEventRelayDeliveryStore Deliveries { get; set; } = default!;
    [Inject] private IAppEventSubjectCatalogStore Subjects { get; set; } = default!;
    [Inject] private IAppInstanceRepository AppInstances { get; set; } = default!;

    private IReadOnlyList<AppEventRelayGrant> _grants = [];
    private IReadOnlyList<AppEventRelayDeliveryRow> _deliveries = [];
    private IReadOnlyList<AppEventSubjectRow> _subjects = [];
    private IReadOnlyList<AppInstance> _instances = [];
    private List<string> _sourceApps = [];
    private List<GrantRecipe> _recipes = [];
    private string? _aggregatorAppId;
    private bool _showRevoked;

    // The new grant's fields; all three start empty, and Create refuses while one still is.
    private string? _sourceAppId;
    private string? _eventTypeFilter;
    private string? _targetInstanceId;

    protected override async Task OnInitializedAsync() => await LoadSafe();

    private Task LoadSafe() => ErrorHandler.RunAsync(LoadAsync, Loc["AppEventGrantsLoadFailed"], "AppEventGrants.Load");

    private Task CreateSafeAsync() => ErrorHandler.RunAsync(CreateAsync, Loc["AppEventGrantsActionFailed"], "AppEventGrants.Create");

    private Task RevokeSafeAsync(long id) => ErrorHandler.RunAsync(() => RevokeAsync(id), Loc["AppEventGrantsActionFailed"], "AppEventGrants.Revoke");

    private Task ActivateSafeAsync(long id) => ErrorHandler.RunAsync(() => ActivateAsync(id), Loc["AppEventGrantsActionFailed"], "AppEventGrants.Activate");

    private Task CreateMissingSafeAsync(GrantRecipe recipe) => ErrorHandler.RunAsync(() => CreateMissingAsync(recipe), Loc["AppEventGrantsActionFailed"], "AppEventGrants.Recipe");

    private async Task LoadAsync()
    {
        _grants = await GrantStore.ListAsync(_showRevoked);
        _deliveries = await Deliveries.ListAsync();
        _subjects = await Subjects.ListAsync();
        _instances = await AppInstances.ListDeployedAsync();

        // Source apps: the apps of the deployed instances and the apps whose events the catalog
        // has seen.
        _sourceApps = _instances.Select(i => i.AppId).Concat(_subjects.Select(s => s.AppId))
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The recipes skip revoked grants themselves, so the list with or without them gives the
        // same recipes.
        var deployed = _instances.Select(i => (i.InstanceId, i.AppId)).ToList();
        _aggregatorAppId = AppEventGrantRecipes.ResolveAggregatorAppId(_grants,
            deployed.ToDictionary(d => d.InstanceId, d => d.AppId, StringComparer.OrdinalIgnoreCase));
        _recipes = AppEventGrantRecipes.Build(_subjects.Select(s => (s.AppId, s.EventType)), _grants, deployed);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>The event types the subject catalog has seen from the chosen source app.</summary>
    private IEnumerable<string> EventTypes => _subjects
        .Where(s => string.Equals(s.AppId, _sourceAppId, StringComparison.OrdinalIgnoreCase))
        .Select(s => s.EventType)
        .Distinct(StringComparer.Ordinal);

    private async Task CreateAsync()
    {
        if (string.IsNullOrWhiteSpace(_sourceAppId) || string.IsNullOrWhiteSpace(_eventTypeFilter)
            || string.IsNullOrWhiteSpace(_targetInstanceId))
        {
            Snackbar.Add(Loc["AppEventGrantsFieldsRequired"], Severity.Warning);
            return;
        }

        var auth = await AuthStateProvider.GetAuthenticationStateAsync();
        await GrantStore.CreateAsync(_sourceAppId, _eventTypeFilter, _targetInstanceId, auth.User?.Identity?.Name ?? "admin");
        _sourceAppId = _eventTypeFilter = _targetInstanceId = null;
        Snackbar.Add(Loc["AppEventGrantsCreated"], Severity.Success);
        await LoadAsync();
    }

    private async Task RevokeAsync(long id)
    {
        await GrantStore.RevokeAsync(id);
        Snackbar.Add(Loc["AppEventGrantsRevoked"], Severity.Info);
        await LoadAsync();
    }

    private async Task ActivateAsync(long id)
    {
        await GrantStore.ActivateAsync(id);
        Snackbar.Add(Loc["AppEventGrantsActivated"], Severity.Success);
        await LoadAsync();
    }

    private async Task CreateMissingAsync(GrantRecipe recipe)
    {
        var missing = AppEventGrantRecipes.MissingGrants(recipe);
        foreach (var (sourceAppId, eventType, targetInstanceId) in missing)
            await GrantStore.CreateAsync(sourceAppId, eventType, targetInstanceId, AppEventGrantRecipes.PresetCreatedBy);
        Snackbar.Add(Loc["AppEventGrantsRecipeCreated", missing.Count], Severity.Success);
        await LoadAsync();
    }

    /// <summary>
    /// The relay counts deliveries per source app and target instance, so a grant shows the
    /// counters of its pair (every source app's for a '*' source).
    /// </summary>
    private (long Count, DateTime? Last) DeliveriesOf(AppEventRelayGrant grant)
    {
        var rows = _deliveries.Where(d =>
            string.Equals(d.TargetInstanceId, grant.TargetInstanceId, StringComparison.OrdinalIgnoreCase)
            && (grant.SourceAppId == "*" || string.Equals(d.SourceAppId, grant.SourceAppId, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return (rows.Sum(d => d.DeliveredCount), rows.Max(d => d.LastDeliveryAtUtc));
    }

    private string AppOf(string instanceId) =>
        _instances.FirstOrDefault(i => string.Equals(i.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase))?.AppId ?? "";

    private string RecipeStateLabel(RecipeState state) => state switch
    {
        RecipeState.NotInstalled => Loc["AppEventGrantsRecipeNotInstalled"],
        RecipeState.NotEnabled => Loc["AppEventGrantsRecipeNotEnabled"],
        RecipeState.Partial => Loc["AppEventGrantsRecipePartial"],
        _ => Loc["AppEventGrantsRecipeActive"],
    };

    private static Color RecipeStateColor(RecipeState state) => state switch
    {
        RecipeState.Active => Color.Success,
        RecipeState.Partial => Color.Warning,
        _ => Color.Default,
    };
}
