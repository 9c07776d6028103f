/*
 * Backs the admin page of dead-lettered app events, the page the relay's ops alerts name. LoadAsync
 * reads the violations under the status, reason and app filters, the open counts (in total and per
 * app) and the stored relay policies; the apps listed with their mode are those with a stored
 * policy, an open violation or one of the latest rows under no filter. A row click opens
 * ViolationPayloadDialog; Replay and Dismiss go through AppEventReplayService and say the delivered
 * count or the refusal; the mode toggle stores Enforce or Observe through the policy store. Every
 * action reloads the page.
 */
using BradeTro.Web.Services.AppEvents;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.AppEvents;

[Authorize(Policy = "AdminOnly")]
[Route("/admin/app-events/violations")]
public partial class Violations
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private IAppEventViolationRepository Repository { get; set; } = default!;
    [Inject] private IAppEventPolicyStore Policies { get; set; } = default!;
    [Inject] private AppEventReplayService Replay { get; set; } = default!;

    private IReadOnlyList<AppEventViolation> _violations = Array.Empty<AppEventViolation>();
    private IReadOnlyDictionary<string, int> _openByApp = new Dictionary<string, int>();
    private Dictionary<string, AppEventPolicyMode> _modes = new(StringComparer.OrdinalIgnoreCase);
    private List<string> _apps = [];
    private int _openCount;
    private bool _loading = true;

    /// <summary>The filters; null is "all".</summary>
    private AppEventViolationStatus? _status;
    private AppEventViolationReason? _reason;
    private string? _app;

    protected override Task OnInitializedAsync() => LoadSafe();

    private Task LoadSafe() => ErrorHandler.RunAsync(LoadAsync, Loc["AppEventViolationsLoadFailed"], "AppEventViolations.Load");

    private async Task LoadAsync()
    {
        try
        {
            _violations = await Repository.ListAsync(_status, _reason, _app);
            _openCount = await Repository.CountOpenAsync();
            _openByApp = await Repository.CountOpenByAppAsync();
            _modes = (await Policies.ListAsync()).ToDictionary(p => p.AppId, p => p.Mode, StringComparer.OrdinalIgnoreCase);
            // The apps come from the unfiltered rows, so that a filter hides no app's policy or item.
            var recent = _status is null && _reason is null && _app is null ? _violations : await Repository.ListAsync();
            _apps = _modes.Keys.Concat(_openByApp.Keys).Concat(recent.Select(v => v.AppId))
                .Where(a => !string.IsNullOrEmpty(a))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        finally
        {
            _loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>The filter selects hold names, "" standing for all.</summary>
    private Task FilterStatusAsync(string value)
    {
        _status = Enum.TryParse<AppEventViolationStatus>(value, out var status) ? status : null;
        return LoadSafe();
    }

    private Task FilterReasonAsync(string value)
    {
        _reason = Enum.TryParse<AppEventViolationReason>(value, out var reason) ? reason : null;
        return LoadSafe();
    }

    private Task FilterAppAsync(string value)
    {
        _app = string.IsNullOrEmpty(value) ? null : value;
        return LoadSafe();
    }

    private string AllOr(string value) => string.IsNullOrEmpty(value) ? Loc["AppEventViolationsAll"] : value;

    /// <summary>An app without a stored policy runs under the default, Enforce.</summary>
    private AppEventPolicyMode ModeOf(string appId) =>
        _modes.TryGetValue(appId, out var mode) ? mode : AppEventPolicy.Default;

    private Task SetModeAsync(string appId, AppEventPolicyMode mode) => ErrorHandler.RunAsync(async () =>
    {
        await Policies.SetAsync(appId, mode);
        Snackbar.Add(Loc["AppEventViolationsPolicySet", appId, mode], Severity.Success);
        await LoadAsync();
    }, Loc["AppEventViolationsActionFailed"], "AppEventViolations.SetMode");

    private Task ReplayAsync(AppEventViolation violation) => ErrorHandler.RunAsync(async () =>
    {
        var delivered = await Replay.ReplayAsync(violation.Id);
        if (delivered is null)
            Snackbar.Add(Loc["AppEventViolationsReplayRefused"], Severity.Warning);
        else
            Snackbar.Add(Loc["AppEventViolationsReplayed", delivered.Value], Severity.Success);
        await LoadAsync();
    }, Loc["AppEventViolationsActionFailed"], "AppEventViolations.Replay");

    private Task DismissAsync(AppEventViolation violation) => ErrorHandler.RunAsync(async () =>
    {
        if (await Replay.DismissAsync(violation.Id, null))
            Snackbar.Add(Loc["AppEventViolationsDismissed"], Severity.Info);
        else
            Snackbar.Add(Loc["AppEventViolationsDismissRefused"], Severity.Warning);
        await LoadAsync();
    }, Loc["AppEventViolationsActionFailed"], "AppEventViolations.Dismiss");

    private async Task OpenPayloadAsync(AppEventViolation violation)
    {
        var options = new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true, CloseButton = true };
        await DialogService.ShowAsync<ViolationPayloadDialog>(Loc["AppEventViolationsPayloadTitle"],
            new DialogParameters { ["Violation"] = violation }, options);
    }

    private static Color StatusColor(AppEventViolationStatus status) => status switch
    {
        AppEventViolationStatus.Open => Color.Warning,
        AppEventViolationStatus.Replayed => Color.Success,
        _ => Color.Default,
    };
}
