/*
 * Loads recent audit entries from the audit log service, keeps only platform operations, and
 * exposes a filtered, newest-first list to the page's table. `Load` fills `_allEntries`, and
 * `ApplyFilters` derives `_filteredEntries` from it. Filtering runs only when `ApplyFilters` is
 * invoked, so changing `_searchText` or `_filterAction` alone does not change the list. `ClearOld`
 * purges entries older than 30 days, then reloads. `_loading` is shared by both loads and gates
 * the buttons and spinner.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Operations;

[Authorize(Policy = "AdminOnly")]
[Route("/admin/operations")]
public partial class OperationsLog : ComponentBase
{
    /// <summary>
    /// Cap passed to `GetRecentAsync`; the prefix filter runs afterwards, so fewer rows may remain.
    /// </summary>
    private const int LoadCount = 1000;

    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ILogger<OperationsLog> Logger { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IAuditLogService AuditLogService { get; set; } = default!;

    /// <summary>
    /// Dropdown choices, each with a label in `OperationActionLabel`; `secret.` actions pass
    /// `IsPlatformOperation` but are not offered here.
    /// </summary>
    private readonly List<string> _actionOptions = new()
    {
        "app.deployed", "app.deploy.failed",
        "app.recreate", "app.recreate.failed",
        "app.undeployed", "app.undeploy.failed",
        "minio.reconfigure", "minio.reconfigure.failed",
        "minio.export", "minio.export.failed",
        "infra.storageEndpoint",
    };

    /// <summary>
    /// Cleared and refilled in place by `Load`; the count line shows filtered size against this.
    /// </summary>
    private readonly List<AuditLogEntry> _allEntries = new();
    private List<AuditLogEntry> _filteredEntries = new();

    private string _searchText = "";
    private string _filterAction = "";
    private bool _loading;

    protected override async Task OnInitializedAsync()
    {
        await Load();
    }

    private async Task Load()
    {
        // While true, Refresh and clear buttons are disabled and a spinner replaces the table.
        _loading = true;
        try
        {
            var entries = await AuditLogService.GetRecentAsync(LoadCount);
            // Runs only after the fetch succeeds, so a failed load keeps the previous entries.
            _allEntries.Clear();
            _allEntries.AddRange(entries.Where(IsPlatformOperation));
            ApplyFilters();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load operations log");
            Snackbar.Add(Loc["LoadFailed"], Severity.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    private static bool IsPlatformOperation(AuditLogEntry e)
    {
        // Entries without an action are excluded rather than matched by prefix.
        if (e.Action is null) return false;
        return e.Action.StartsWith("app.", StringComparison.Ordinal)
            || e.Action.StartsWith("minio.", StringComparison.Ordinal)
            || e.Action.StartsWith("infra.", StringComparison.Ordinal)
            || e.Action.StartsWith("secret.", StringComparison.Ordinal);
    }

    private void ApplyFilters()
    {
        IEnumerable<AuditLogEntry> q = _allEntries;
        // Blank means all actions; otherwise the match is exact and case-sensitive.
        if (!string.IsNullOrWhiteSpace(_filterAction))
            q = q.Where(e => string.Equals(e.Action, _filterAction, StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // Whitespace is trimmed, so "  minio " matches "minio.export" case-insensitively; null
            // fields count as empty.
            var needle = _searchText.Trim();
            q = q.Where(e =>
                (e.Action ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                (e.ResourceType ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                (e.ResourceId ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                (e.Details ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase));
        }
        // Newest first by `Timestamp`; `ToList` snapshots the result so later changes to
        // `_allEntries` need another call.
        _filteredEntries = q.OrderByDescending(e => e.Timestamp).ToList();
    }

    private void ClearFilters()
    {
        _filterAction = "";
        _searchText = "";
        ApplyFilters();
    }

    private async Task ClearOld()
    {
        _loading = true;
        try
        {
            // The returned count feeds the success message.
            var removed = await AuditLogService.ClearOlderThanAsync(30);
            Snackbar.Add(string.Format(Loc["OperationsLogCleared"], removed), Severity.Success);
            // `Load` sets `_loading` false in its own finally before this method's finally runs.
            await Load();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to clear old operations log");
            Snackbar.Add(Loc["ClearFailed"], Severity.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    private static string FormatTime(DateTime ts) =>
        ts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Unknown actions, such as `secret.` ones, fall back to the raw action string.
    /// </summary>
    private string OperationActionLabel(string action) => action switch
    {
        "app.deployed" => Loc["OpsAppDeployed"],
        "app.deploy.failed" => Loc["OpsAppDeployFailed"],
        "app.recreate" => Loc["OpsAppRecreate"],
        "app.recreate.failed" => Loc["OpsAppRecreateFailed"],
        "app.undeployed" => Loc["OpsAppUninstalled"],
        "app.undeploy.failed" => Loc["OpsAppUninstallFailed"],
        "minio.reconfigure" => Loc["OpsMinioReconfigure"],
        "minio.reconfigure.failed" => Loc["OpsMinioReconfigureFailed"],
        "minio.export" => Loc["OpsMinioExport"],
        "minio.export.failed" => Loc["OpsMinioExportFailed"],
        "infra.storageEndpoint" => Loc["OpsInfraStorageEndpoint"],
        _ => action
    };
}
