/*
 * Code-behind for the admin audit page. It loads two independent record sets at once: service API
 * call records from the agent client and stored audit entries from the audit log service. Filters
 * apply only to the stored entries, and the filtered list feeds both the table and the CSV export.
 * Clearing old records deletes from both sources and then reloads. The compliance report is
 * requested separately for its own date range and kept until the next successful generation.
 */
using System.Text;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Audit;

public partial class AuditLog
{
    /// <summary>
    /// API call records from the agent client; these are never filtered and are shown as loaded.
    /// </summary>
    private List<ApiAuditEntry> _logs = new();
    private List<AuditLogEntry> _auditEntries = new();
    /// <summary>
    /// Always derived from _auditEntries by ApplyFiltersToEntries; the activity table and ExportCsv
    /// read only this list.
    /// </summary>
    private List<AuditLogEntry> _filteredEntries = new();
    private bool _loading;
    private string? _error;
    /// <summary>
    /// Number of records requested from each source; the select only sets it, so it takes effect on
    /// the next LoadLogs.
    /// </summary>
    private int _count = 100;

    // Filters
    private string _searchText = "";
    private DateTime? _filterFromDate;
    private DateTime? _filterToDate;
    private string _filterAction = "";

    // Compliance report
    private DateTime? _reportFromDate = DateTime.UtcNow.AddDays(-30);
    /// <summary>
    /// Both report bounds are computed once, when the component is created, not when the report is
    /// generated.
    /// </summary>
    private DateTime? _reportToDate = DateTime.UtcNow;
    private bool _generatingReport;
    private ComplianceReport? _complianceReport;

    protected override async Task OnInitializedAsync()
    {
        await LoadLogs();
    }

    private async Task LoadLogs()
    {
        _loading = true;
        _error = null;
        try
        {
            // Load both in-memory agent API logs and database audit logs concurrently
            var apiTask = Agent.GetApiAuditLogsAsync(_count);
            var dbTask = AuditLogService.GetRecentAsync(_count);

            // If either task faults, awaiting WhenAll throws before any assignment, so the
            // previous lists remain but the error text replaces the tables.
            await Task.WhenAll(apiTask, dbTask);

            // Both tasks have completed at this point, so Result returns without blocking.
            _logs = apiTask.Result;
            _auditEntries = dbTask.Result;
            // Reapplying keeps the current filter settings across a refresh.
            ApplyFiltersToEntries();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[AuditLog] LoadLogs: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _error = "Failed to load audit logs: " + ex.Message;
            ErrorHandler.Report("Failed to load audit logs", "AuditLog.LoadLogs", ex: ex);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Each active filter narrows the same query, so conditions combine with AND; the query runs
    /// once at ToList.
    /// </summary>
    private void ApplyFiltersToEntries()
    {
        IEnumerable<AuditLogEntry> query = _auditEntries;

        // Filter by search text
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var search = _searchText.Trim();
            // Comparing with == true makes a null field count as no match instead of throwing.
            query = query.Where(e =>
                e.Action?.Contains(search, StringComparison.OrdinalIgnoreCase) == true ||
                e.UserId?.Contains(search, StringComparison.OrdinalIgnoreCase) == true ||
                e.Details?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);
        }

        // Filter by from date
        if (_filterFromDate.HasValue)
        {
            // Truncated to midnight so the whole From day is included.
            var from = _filterFromDate.Value.Date;
            query = query.Where(e => e.Timestamp >= from);
        }

        // Filter by to date
        if (_filterToDate.HasValue)
        {
            // Exclusive upper bound at the next midnight: choosing day N gives midnight of day
            // N+1, so an entry at 23:59 on day N still matches.
            var to = _filterToDate.Value.Date.AddDays(1);
            query = query.Where(e => e.Timestamp < to);
        }

        // Filter by action type
        if (!string.IsNullOrEmpty(_filterAction))
        {
            // Exact, case-insensitive match; an empty value, from the All item or from clearing
            // the select, skips this filter.
            query = query.Where(e =>
                e.Action.Equals(_filterAction, StringComparison.OrdinalIgnoreCase));
        }

        _filteredEntries = query.ToList();
    }

    /// <summary>
    /// The bound controls only update fields; filtering happens when this runs.
    /// </summary>
    private void ApplyFilters()
    {
        ApplyFiltersToEntries();
    }

    private void ClearFilters()
    {
        _searchText = "";
        _filterFromDate = null;
        _filterToDate = null;
        _filterAction = "";
        // Reapplying after the reset shows every loaded entry again.
        ApplyFiltersToEntries();
    }

    private async Task ClearOldLogs()
    {
        try
        {
            // Clear both in-memory and persisted logs concurrently
            await Task.WhenAll(
                Agent.ClearApiAuditLogsAsync(30),
                AuditLogService.ClearOlderThanAsync(30)
            );

            Snackbar.Add("Old audit logs cleared.", Severity.Success);
            await LoadLogs();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[AuditLog] ClearOldLogs: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to clear old audit logs", "AuditLog.ClearOldLogs", ex: ex);
        }
    }

    private async Task ExportCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Timestamp,User,Action,ResourceType,ResourceId,Details,IPAddress");

        foreach (AuditLogEntry log in _filteredEntries)
        {
            // Every field is quoted and inner quotes are doubled; a null field becomes an empty
            // quoted field, and the timestamp is written without time zone conversion.
            sb.AppendLine($"\"{log.Timestamp:yyyy-MM-dd HH:mm:ss}\",\"{EscapeCsv(log.UserId)}\",\"{EscapeCsv(log.Action)}\",\"{EscapeCsv(log.ResourceType)}\",\"{EscapeCsv(log.ResourceId)}\",\"{EscapeCsv(log.Details)}\",\"{EscapeCsv(log.IpAddress)}\"");
        }

        var bytes = Encoding.UTF8.GetBytes(sb.ToString());

        try
        {
            // The JavaScript function receives the file name, MIME type and UTF-8 bytes; the name
            // carries the current UTC day.
            await JS.InvokeVoidAsync("downloadFile", $"audit-log-{DateTime.UtcNow:yyyy-MM-dd}.csv", "text/csv", bytes);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[AuditLog] ExportCsv: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to trigger CSV download", "AuditLog.ExportCsv", ex: ex);
        }
    }

    /// <summary>
    /// For example, say "hi" becomes say ""hi"".
    /// </summary>
    private static string? EscapeCsv(string? value) => value?.Replace("\"", "\"\"");

    private async Task GenerateComplianceReport()
    {
        _generatingReport = true;
        try
        {
            // An empty picker falls back to the 30 days ending now.
            DateTime from = _reportFromDate ?? DateTime.UtcNow.AddDays(-30);
            DateTime to = _reportToDate ?? DateTime.UtcNow;

            // Assigned only on success, so a failed call leaves the previous report on screen.
            _complianceReport = await ComplianceReportService.GenerateReportAsync(from, to);
            Snackbar.Add("Compliance report generated.", Severity.Success);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[AuditLog] GenerateComplianceReport: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to generate compliance report", "AuditLog.GenerateComplianceReport", ex: ex);
        }
        finally
        {
            _generatingReport = false;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other action gets the default color.
    /// </summary>
    private Color GetColorForAction(string action) => action switch
    {
        "Create" => Color.Success,
        "Update" => Color.Info,
        "Delete" => Color.Error,
        "Start" => Color.Success,
        "Stop" => Color.Warning,
        "Restart" => Color.Warning,
        "Login" => Color.Primary,
        "Logout" => Color.Default,
        _ => Color.Default
    };

    private Color GetColorForMethod(string method) => method switch
    {
        "GET" => Color.Info,
        "POST" => Color.Success,
        "DELETE" => Color.Error,
        "PUT" => Color.Warning,
        "PATCH" => Color.Warning,
        _ => Color.Default
    };

    /// <summary>
    /// Codes below 300 count as success, 300 to 399 as warning, anything higher as error.
    /// </summary>
    private Color GetColorForStatus(int code) => code switch
    {
        < 300 => Color.Success,
        >= 300 and < 400 => Color.Warning,
        _ => Color.Error
    };

    /// <summary>
    /// 500 ms or less is default, 501 to 1000 is warning, so 750 shows as warning; above 1000 is
    /// error.
    /// </summary>
    private Color GetColorForResponseTime(int ms) => ms switch
    {
        <= 500 => Color.Default,
        <= 1000 => Color.Warning,
        _ => Color.Error
    };

    /// <summary>
    /// A null or unknown auth type falls through to the default color.
    /// </summary>
    private Color GetColorForAuth(string? authType) => authType switch
    {
        "Bearer" => Color.Primary,
        "AgentKey" => Color.Tertiary,
        _ => Color.Default
    };
}
