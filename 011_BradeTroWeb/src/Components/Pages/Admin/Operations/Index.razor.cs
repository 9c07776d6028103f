/*
 * Shows recent operations on application instances in an admin page. The page builds its markup in
 * code instead of a template. On first load it fetches up to 200 recent operations and the list of
 * deployed instances, one after the other, and keeps both for the life of the page. Three nullable
 * filter fields are written by the filter selects and read by Filtered on every render, so
 * choosing a value re-renders the table with no reload. Every render helper wraps its output in a
 * region, so callers only need distinct sequence numbers per call and each helper can number its
 * own frames from zero.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Services.InstanceOperations;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Operations;

/// <summary>
/// Only users who pass the AdminOnly policy can open this route.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/instance-operations")]
public class Index : ComponentBase
{
    /// <summary>
    /// Property injection sets these before OnInitializedAsync runs, so the null! initialisers
    /// never reach page code.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private IAppInstanceRepository AppInstances { get; set; } = null!;
    [Inject] private IInstanceOperationService Operations { get; set; } = null!;

    /// <summary>
    /// Assigned only in OnInitializedAsync, so rows stay as loaded until the page is opened again.
    /// </summary>
    private List<InstanceOperation> _rows = [];
    /// <summary>
    /// Used only to build display labels; an instance that is missing here is shown by its raw id.
    /// </summary>
    private List<AppInstance> _deployedInstances = [];
    /// <summary>
    /// Stays true until both loads have settled, and while it does the body shows a progress bar
    /// instead of the table.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Each load has its own catch, so a failure in one does not blank the other. Exceptions are
    /// swallowed: failed operations show the empty-list text, and failed instances make labels fall
    /// back to raw ids.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The service is asked for at most 200 operations; no further paging or reloading
            // happens on this page.
            var rows = await Operations.ListRecentAsync(200);
            _rows = rows.ToList();
        }
        catch
        {
            _rows = [];
        }

        try
        {
            var instances = await AppInstances.ListDeployedAsync();
            _deployedInstances = instances.ToList();
        }
        catch
        {
            _deployedInstances = [];
        }

        // Cleared only after both awaits, so the first render during loading shows the progress
        // bar and the render after completion shows the data.
        _loading = false;
    }

    /// <summary>
    /// Options for the instance filter come from the loaded operations, not the deployed list, so
    /// operations of instances that are no longer deployed can still be filtered. Distinct is
    /// case-insensitive and keeps the first casing it meets, so "Crm-1" and "crm-1" become one
    /// entry. Recomputed on every read.
    /// </summary>
    private IEnumerable<string> _existingInstances =>
        _rows.Select(r => r.InstanceId)
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .OrderBy(s => s, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Linear search, run once for each select item and each table row. For example, a deployed
    /// instance with AppId "crm" and InstanceId "crm-1" is labelled "crm · crm-1", while an unknown
    /// id comes back unchanged.
    /// </summary>
    private string InstanceLabel(string instanceId)
    {
        var inst = _deployedInstances.FirstOrDefault(i =>
            string.Equals(i.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
        return inst is null ? instanceId : $"{inst.AppId} · {inst.InstanceId}";
    }

    /// <summary>
    /// Every value other than Install, Upgrade and Reinstall, including an undefined enum value,
    /// falls through to the Uninstall label.
    /// </summary>
    private string OperationLabel(InstanceOperationType t) => t switch
    {
        InstanceOperationType.Install => Loc["OperationsTypeInstall"],
        InstanceOperationType.Upgrade => Loc["OperationsTypeUpgrade"],
        InstanceOperationType.Reinstall => Loc["OperationsTypeReinstall"],
        _ => Loc["OperationsTypeUninstall"],
    };

    /// <summary>
    /// As with operations, any status that is not Running, Finished or Failed is labelled Expired.
    /// </summary>
    private string StatusLabel(InstanceOperationStatus s) => s switch
    {
        InstanceOperationStatus.Running => Loc["OperationsStatusRunning"],
        InstanceOperationStatus.Finished => Loc["OperationsStatusFinished"],
        InstanceOperationStatus.Failed => Loc["OperationsStatusFailed"],
        _ => Loc["OperationsStatusExpired"],
    };

    /// <summary>
    /// These colours are repeated by hand in RenderLegend, so a change here must be made there as
    /// well.
    /// </summary>
    private Color StatusColor(InstanceOperationStatus s) => s switch
    {
        InstanceOperationStatus.Running => Color.Success,
        InstanceOperationStatus.Finished => Color.Default,
        InstanceOperationStatus.Failed => Color.Error,
        _ => Color.Warning,
    };

    /// <summary>
    /// A running operation has no FinishedAt and is measured against the current time at render, so
    /// its value only moves when the page re-renders.
    /// </summary>
    private string DurationLabel(InstanceOperation op)
    {
        var end = op.FinishedAt ?? DateTimeOffset.UtcNow;
        var d = end - op.StartedAt;
        // Values are truncated, not rounded: 59.9 s shows "59s", 90 s shows "1m", 3599 s shows
        // "59m", and 5400 s gives TotalHours 1.5, shown as "1.5h".
        if (d.TotalSeconds < 60) return $"{(int)d.TotalSeconds}s";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes}m";
        return $"{d.TotalHours:F1}h";
    }

    /// <summary>
    /// Null or empty means no instance filter. Clearing the select sets these filter fields back to
    /// their default, which turns the filter off.
    /// </summary>
    private string? _filterInstance;
    private InstanceOperationType? _filterType;
    private InstanceOperationStatus? _filterStatus;

    /// <summary>
    /// Active filters combine with AND and stay lazy until RenderBody materialises them. The
    /// instance match ignores case, like the option list it is chosen from.
    /// </summary>
    private IEnumerable<InstanceOperation> Filtered()
    {
        IEnumerable<InstanceOperation> src = _rows;
        if (!string.IsNullOrEmpty(_filterInstance))
            src = src.Where(r => string.Equals(r.InstanceId, _filterInstance, StringComparison.OrdinalIgnoreCase));
        if (_filterType is { } t) src = src.Where(r => r.Type == t);
        if (_filterStatus is { } s) src = src.Where(r => r.Status == s);
        return src;
    }

    /// <summary>
    /// Sequence numbers are fixed per position so the renderer can match frames between renders.
    /// The page title, header and body share one numbering at this level.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title becomes the localised page title followed by " - MelneVex".
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, Loc["OperationsTitle"]);
            title.AddContent(1, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(2);
        builder.AddComponentParameter(3, "Row", true);
        builder.AddComponentParameter(4, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(5, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderHeader);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(8);
        builder.AddComponentParameter(9, "Outlined", true);
        builder.AddComponentParameter(10, "Class", "pa-3");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a back button to the apps list next to a caption, the heading and a subtitle.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudIconButton>(0);
            stack.AddComponentParameter(1, "Icon", Icons.Material.Filled.ArrowBack);
            stack.AddComponentParameter(2, "Href", "/admin/apps");
            stack.AddComponentParameter(3, "Title", Loc["Back"]);
            stack.CloseComponent();

            stack.OpenComponent<MudStack>(4);
            stack.AddComponentParameter(5, "Spacing", 0);
            stack.AddAttribute(6, "ChildContent", (RenderFragment)(titles =>
            {
                RenderText(titles, 0, Typo.caption, Loc["NavApps"], Color.Default);
                RenderText(titles, 1, Typo.h4, Loc["OperationsTitle"]);
                RenderText(titles, 2, Typo.body2, Loc["OperationsSubtitle"], Color.Secondary);
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Layout order is: filters, then exactly one of progress bar, empty text or table, then the
    /// legend, which is always shown. Filters are visible while loading, but the instance select
    /// has no options until rows arrive.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "Class", "mb-2");
        builder.AddComponentParameter(5, "Wrap", Wrap.Wrap);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderFilters);
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(7);
            builder.AddComponentParameter(8, "Indeterminate", true);
            builder.AddComponentParameter(9, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (!_rows.Any())
        {
            RenderText(builder, 10, Typo.body2, Loc["OperationsEmpty"], Color.Secondary, "mt-2");
        }
        else
        {
            // Materialised once so the count check and the table use the same list.
            var filtered = Filtered().ToList();
            // The no-match text appears above the table, which is still rendered with an empty
            // item list.
            if (filtered.Count == 0)
                RenderText(builder, 11, Typo.body2, Loc["OperationsNoMatch"], Color.Secondary, "mt-2");

            // The region lets RenderTable number its frames from zero without clashing with the
            // sequences already used in this method.
            builder.OpenRegion(12);
            RenderTable(builder, filtered);
            builder.CloseRegion();
        }

        builder.OpenComponent<MudStack>(13);
        builder.AddComponentParameter(14, "Row", true);
        builder.AddComponentParameter(15, "Spacing", 2);
        builder.AddComponentParameter(16, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(17, "Class", "mt-3");
        builder.AddComponentParameter(18, "Wrap", Wrap.Wrap);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)RenderLegend);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each select writes its value straight into a filter field. Because the callback is created
    /// with this component as receiver, the component re-renders after the change and Filtered
    /// picks up the new value.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Label", Loc["OperationsColInstance"]);
        builder.AddComponentParameter(2, "Clearable", true);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "Style", "max-width:240px");
        // The current filter is passed back in so the selection is kept across re-renders.
        builder.AddComponentParameter(7, "Value", _filterInstance);
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _filterInstance = value));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(items =>
        {
            // Item values are raw instance ids, which is what Filtered compares against; only the
            // shown text comes from InstanceLabel.
            foreach (var id in _existingInstances)
            {
                items.OpenComponent<MudSelectItem<string>>(0);
                items.AddComponentParameter(1, "Value", id);
                items.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, InstanceLabel(id))));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // The nullable type argument lets null stand for "no filter" when the select is cleared.
        builder.OpenComponent<MudSelect<InstanceOperationType?>>(10);
        builder.AddComponentParameter(11, "Label", Loc["OperationsColOperation"]);
        builder.AddComponentParameter(12, "Clearable", true);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "Margin", Margin.Dense);
        builder.AddComponentParameter(16, "Style", "max-width:180px");
        builder.AddComponentParameter(17, "Value", _filterType);
        builder.AddComponentParameter(18, "ValueChanged",
            EventCallback.Factory.Create<InstanceOperationType?>(this, value => _filterType = value));
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(items =>
        {
            // Sequences 0 to 3 only need to differ between calls, because each item opens its own
            // region.
            RenderTypeItem(items, 0, InstanceOperationType.Install);
            RenderTypeItem(items, 1, InstanceOperationType.Upgrade);
            RenderTypeItem(items, 2, InstanceOperationType.Reinstall);
            RenderTypeItem(items, 3, InstanceOperationType.Uninstall);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<InstanceOperationStatus?>>(20);
        builder.AddComponentParameter(21, "Label", Loc["OperationsColStatus"]);
        builder.AddComponentParameter(22, "Clearable", true);
        builder.AddComponentParameter(23, "Dense", true);
        builder.AddComponentParameter(24, "Variant", Variant.Outlined);
        builder.AddComponentParameter(25, "Margin", Margin.Dense);
        builder.AddComponentParameter(26, "Style", "max-width:180px");
        builder.AddComponentParameter(27, "Value", _filterStatus);
        builder.AddComponentParameter(28, "ValueChanged",
            EventCallback.Factory.Create<InstanceOperationStatus?>(this, value => _filterStatus = value));
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(items =>
        {
            RenderStatusItem(items, 0, InstanceOperationStatus.Running);
            RenderStatusItem(items, 1, InstanceOperationStatus.Finished);
            RenderStatusItem(items, 2, InstanceOperationStatus.Failed);
            RenderStatusItem(items, 3, InstanceOperationStatus.Expired);
        }));
        builder.CloseComponent();

        // An empty element that grows to fill the rest of the row after the selects.
        builder.AddMarkupContent(30, "<div class=\"flex-grow-1\"></div>");
    }

    /// <summary>
    /// Adds one option to the operation select; RenderStatusItem does the same for statuses.
    /// </summary>
    private void RenderTypeItem(RenderTreeBuilder builder, int sequence, InstanceOperationType type)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<InstanceOperationType?>>(0);
        builder.AddComponentParameter(1, "Value", (InstanceOperationType?)type);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, OperationLabel(type))));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderStatusItem(RenderTreeBuilder builder, int sequence, InstanceOperationStatus status)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<InstanceOperationStatus?>>(0);
        builder.AddComponentParameter(1, "Value", (InstanceOperationStatus?)status);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, StatusLabel(status))));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Below the Sm breakpoint the table switches to a stacked layout, where each cell is labelled
    /// by the DataLabel set in RenderCell.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder, List<InstanceOperation> items)
    {
        builder.OpenComponent<MudTable<InstanceOperation>>(0);
        builder.AddComponentParameter(1, "Items", items);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Elevation", 0);
        builder.AddComponentParameter(4, "Dense", true);
        builder.AddComponentParameter(5, "RowsPerPage", 15);
        builder.AddComponentParameter(6, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(7, "HeaderContent", (RenderFragment)(header =>
        {
            // Header order must match the order of cells in RenderRow, or columns will not line
            // up.
            RenderHeaderCell(header, 0, Loc["OperationsColStarted"]);
            RenderHeaderCell(header, 1, Loc["OperationsColInstance"]);
            RenderHeaderCell(header, 2, Loc["OperationsColOperation"]);
            RenderHeaderCell(header, 3, Loc["OperationsColStatus"]);
            RenderHeaderCell(header, 4, Loc["OperationsColIntent"]);
            RenderHeaderCell(header, 5, Loc["OperationsColStartedBy"]);
            RenderHeaderCell(header, 6, Loc["OperationsColDuration"]);
        }));
        // For each operation the table calls this fragment, which renders that row's cells through
        // RenderRow.
        builder.AddComponentParameter(8, "RowTemplate",
            (RenderFragment<InstanceOperation>)(op => row => RenderRow(row, op)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits seven cells in the header order, numbered 0 to 6.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, InstanceOperation op)
    {
        // StartedAt is converted to the local time zone of the process that renders the component,
        // then shown in a fixed year-first format.
        RenderCell(builder, 0, Loc["OperationsColStarted"], cell =>
            RenderText(cell, 0, Typo.body2, op.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")));

        RenderCell(builder, 1, Loc["OperationsColInstance"], cell =>
        {
            cell.OpenComponent<MudText>(0);
            cell.AddComponentParameter(1, "Typo", Typo.body2);
            cell.AddComponentParameter(2, "Style", "font-family:monospace;");
            cell.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenComponent<MudLink>(0);
                // Links each row to the setup page of its instance under /admin/apps.
                text.AddComponentParameter(1, "Href", "/admin/apps/" + op.InstanceId + "/setup");
                text.AddComponentParameter(2, "Typo", Typo.body2);
                text.AddAttribute(3, "ChildContent", (RenderFragment)(link => link.AddContent(0, InstanceLabel(op.InstanceId))));
                text.CloseComponent();
            }));
            cell.CloseComponent();
        });

        RenderCell(builder, 2, Loc["OperationsColOperation"], cell =>
            RenderText(cell, 0, Typo.body2, OperationLabel(op.Type)));

        // Only Expired chips get a hover hint; other statuses pass null and so get no title
        // attribute.
        RenderCell(builder, 3, Loc["OperationsColStatus"], cell =>
            RenderChip(cell, 0, StatusColor(op.Status), StatusLabel(op.Status),
                op.Status == InstanceOperationStatus.Expired ? Loc["OperationsExpiredHint"] : null));

        // Shows zero, one or two chips depending on the two flags; the cell is empty when neither
        // flag is set.
        RenderCell(builder, 4, Loc["OperationsColIntent"], cell =>
        {
            cell.OpenComponent<MudStack>(0);
            cell.AddComponentParameter(1, "Row", true);
            cell.AddComponentParameter(2, "Spacing", 1);
            cell.AddComponentParameter(3, "Wrap", Wrap.Wrap);
            cell.AddAttribute(4, "ChildContent", (RenderFragment)(chips =>
            {
                if (op.PreserveSsoIdentity)
                    RenderChip(chips, 0, Color.Info, Loc["OperationsIntentSso"], Loc["OperationsIntentSsoHint"]);
                if (op.KeepData)
                    RenderChip(chips, 1, Color.Secondary, Loc["OperationsIntentData"], Loc["OperationsIntentDataHint"]);
            }));
            cell.CloseComponent();
        });

        RenderCell(builder, 5, Loc["OperationsColStartedBy"], cell =>
            RenderText(cell, 0, Typo.body2, op.StartedBy));

        RenderCell(builder, 6, Loc["OperationsColDuration"], cell =>
            RenderText(cell, 0, Typo.body2, DurationLabel(op)));
    }

    /// <summary>
    /// A legend of status chips whose colours repeat those in StatusColor. Only the Expired chip
    /// carries the hover hint.
    /// </summary>
    private void RenderLegend(RenderTreeBuilder builder)
    {
        RenderText(builder, 0, Typo.button, Loc["OperationsLegend"] + ":", Color.Secondary);
        RenderChip(builder, 1, Color.Success, Loc["OperationsStatusRunning"]);
        RenderChip(builder, 2, Color.Default, Loc["OperationsStatusFinished"]);
        RenderChip(builder, 3, Color.Error, Loc["OperationsStatusFailed"]);
        RenderChip(builder, 4, Color.Warning, Loc["OperationsStatusExpired"], Loc["OperationsExpiredHint"]);
    }

    /// <summary>
    /// Like the other static helpers, this wraps its frames in a region opened at the caller's
    /// sequence.
    /// </summary>
    private static void RenderHeaderCell(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// DataLabel names the cell in the stacked small-screen layout; content is whatever fragment
    /// the row supplies.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder builder, int sequence, string label, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", label);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Null text renders an empty MudText. A null cssClass passes no extra class, and the colour
    /// defaults to Color.Default.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, Typo typo, string? text,
        Color color = Color.Default, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The title becomes an HTML attribute on the chip, which the browser shows as a tooltip. It is
    /// added only when a title is given; leaving out sequence 4 is allowed because sequences only
    /// need to increase.
    /// </summary>
    private static void RenderChip(RenderTreeBuilder builder, int sequence, Color color, string text, string? title = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Color", color);
        if (title is not null)
            builder.AddAttribute(4, "title", title);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
