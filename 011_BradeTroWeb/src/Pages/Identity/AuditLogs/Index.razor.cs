/*
 * Renders the audit trail page directly on a RenderTreeBuilder and fetches its rows through a
 * MediatR query. BuildRenderTree lays out a title, a header and a paper that holds the filter row
 * and the results. Each part is drawn by a helper that wraps its output in a region, so it can
 * number its own frames from zero. The fields _selectedCategory, _searchTerm and _page are shared
 * state: the inputs write them, LoadLogs reads them to build ListAuditLogsQuery, and the answer
 * goes into _result, which RenderResults reads. Data loads once on initialisation and again only
 * when Search or a pager button is clicked.
 */
using MelneVex.Identity.Application.Audit.DTOs;
using MelneVex.Identity.Application.Audit.Queries;
using MelneVex.Identity.Application.Users.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Services.Services;
using MediatR;
using MudBlazor;

using Microsoft.Extensions.Logging;
namespace BradeTro.Web.Pages.Identity.AuditLogs;

/// <summary>
/// Access requires the UsersManage authorization policy, and the page is served at
/// /admin/audit-logs.
/// </summary>
[Authorize(Policy = "UsersManage")]
[Route("/admin/audit-logs")]
public class Index : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISender Sender { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILogger<Index> Logger { get; set; } = default!;

    /// <summary>
    /// Null until the first query returns, and RenderResults shows a spinner while it is null.
    /// Later loads replace it without clearing it first, so the previous page stays on screen while
    /// the next one is fetched.
    /// </summary>
    private PagedResult<AuditLogDto>? _result;
    /// <summary>
    /// An empty string means no category filter. It matches the value of the All categories option,
    /// and LoadLogs turns it into null in the query.
    /// </summary>
    private string _selectedCategory = "";
    private string _searchTerm = "";
    /// <summary>
    /// One-based page number sent with the query. PrevPage never lowers it below 1.
    /// </summary>
    private int _page = 1;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, Loc["AuditLogs"]);
            title.AddContent(1, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "window-page");

        // The region lets RenderHeader number its frames from 0 without clashing with the sequence
        // numbers 0 to 8 used in this method.
        builder.OpenRegion(4);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenComponent<MudPaper>(5);
        builder.AddComponentParameter(6, "Elevation", 2);
        builder.AddComponentParameter(7, "Class", "pa-4");
        // This fragment runs when MudPaper renders. Its builder has its own sequence space, so
        // numbering restarts at 0.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenRegion(0);
            RenderFilters(paper);
            paper.CloseRegion();

            paper.OpenRegion(1);
            RenderResults(paper);
            paper.CloseRegion();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "Class", "mb-4");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudIcon>(0);
            stack.AddComponentParameter(1, "Icon", Icons.Material.Filled.History);
            stack.AddComponentParameter(2, "Size", Size.Large);
            stack.AddComponentParameter(3, "Color", Color.Primary);
            stack.CloseComponent();

            stack.OpenComponent<MudText>(4);
            stack.AddComponentParameter(5, "Typo", Typo.h4);
            stack.AddComponentParameter(6, "Class", "ml-2");
            stack.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["AuditLogs"])));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "mb-3");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            // Each filter control sits in its own grid cell. The sequences 0, 1 and 2 become the
            // region numbers inside RenderGridItem.
            RenderGridItem(grid, 0, item =>
            {
                item.OpenComponent<MudSelect<string>>(0);
                item.AddComponentParameter(1, "Variant", Variant.Outlined);
                item.AddComponentParameter(2, "Margin", Margin.Dense);
                item.AddComponentParameter(3, "Label", Loc["Category"]);
                item.AddComponentParameter(4, "Dense", true);
                item.AddComponentParameter(5, "Value", _selectedCategory);
                // Choosing a category only stores the value; no query runs until the Search button
                // calls LoadLogs. The callback is created with this as receiver, so the page
                // re-renders afterwards and the select shows the new value.
                item.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _selectedCategory = value; }));
                item.AddAttribute(7, "ChildContent", (RenderFragment)(select =>
                {
                    // The empty value is the no-filter choice. The other values are sent as
                    // Category exactly as written, while only the labels are localized.
                    RenderCategoryItem(select, 0, "", Loc["AllCategories"]);
                    RenderCategoryItem(select, 1, "Authentication", Loc["Authentication"]);
                    RenderCategoryItem(select, 2, "User", Loc["UserManagement"]);
                    RenderCategoryItem(select, 3, "Role", Loc["RoleManagement"]);
                    RenderCategoryItem(select, 4, "Client", Loc["ClientManagement"]);
                    RenderCategoryItem(select, 5, "MFA", "MFA");
                }));
                item.CloseComponent();
            });

            RenderGridItem(grid, 1, item =>
            {
                item.OpenComponent<MudTextField<string>>(0);
                item.AddComponentParameter(1, "Variant", Variant.Outlined);
                item.AddComponentParameter(2, "Margin", Margin.Dense);
                item.AddComponentParameter(3, "Placeholder", "Search actor email...");
                item.AddComponentParameter(4, "Adornment", Adornment.Start);
                item.AddComponentParameter(5, "AdornmentIcon", Icons.Material.Filled.Search);
                item.AddComponentParameter(6, "Value", _searchTerm);
                // Like the category, the text is only stored and is applied on the next Search
                // click. An empty box is sent as null.
                item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _searchTerm = value; }));
                item.CloseComponent();
            });

            RenderGridItem(grid, 2, item =>
            {
                item.OpenComponent<MudButton>(0);
                item.AddComponentParameter(1, "Variant", Variant.Outlined);
                item.AddComponentParameter(2, "Color", Color.Primary);
                // Reloads with the current filters, starting again from page 1.
                item.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _page = 1; return LoadLogs(); }));
                item.AddComponentParameter(4, "StartIcon", Icons.Material.Filled.Search);
                item.AddAttribute(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, Loc["Search"])));
                item.CloseComponent();
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// MudBlazor's grid has 12 columns, so xs 12 with md 3 makes each cell full width on small
    /// screens and a quarter of the row from md upward.
    /// </summary>
    private static void RenderGridItem(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", 3);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each option gets its own region, so the fixed numbering 0 to 2 inside does not collide
    /// between options.
    /// </summary>
    private static void RenderCategoryItem(RenderTreeBuilder builder, int sequence, string value, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one of three mutually exclusive states: a spinner while _result is null, a message
    /// when the page has no items, or the table plus pager. Each branch uses its own sequence
    /// numbers (0–3, 4–9, 10 onward), so the diff never matches frames from one branch against
    /// another.
    /// </summary>
    private void RenderResults(RenderTreeBuilder builder)
    {
        if (_result == null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "display: flex; justify-content: center; padding: 40px;");
            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (!_result.Items.Any())
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "text-align: center; padding: 40px 0;");
            builder.OpenComponent<MudText>(6);
            builder.AddComponentParameter(7, "Typo", Typo.body1);
            builder.AddComponentParameter(8, "Color", Color.Default);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(0, Loc["NoAuditLogsFound"])));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // Copies _result into a local. The fragments below run later, when the child components
        // render, and all of them then use this same non-null instance even if _result is
        // reassigned.
        var result = _result;

        builder.OpenComponent<MudTable<AuditLogDto>>(10);
        builder.AddComponentParameter(11, "Items", (IEnumerable<AuditLogDto>)result.Items);
        builder.AddComponentParameter(12, "Dense", true);
        builder.AddComponentParameter(13, "Hover", true);
        builder.AddComponentParameter(14, "Elevation", 0);
        builder.AddAttribute(15, "HeaderContent", (RenderFragment)(header =>
        {
            RenderHeaderCell(header, 0, Loc["Time"]);
            RenderHeaderCell(header, 1, Loc["Category"]);
            RenderHeaderCell(header, 2, Loc["Action"]);
            RenderHeaderCell(header, 3, Loc["Actor"]);
            RenderHeaderCell(header, 4, Loc["Target"]);
            RenderHeaderCell(header, 5, "IP");
        }));
        // MudTable calls this once per item. The outer lambda receives the log, and the inner one
        // writes that row's cells.
        builder.AddAttribute(16, "RowTemplate", (RenderFragment<AuditLogDto>)(log => row =>
        {
            // ToLocalTime uses the time zone of the process doing the rendering, which under
            // Blazor Server is the server, not the browser.
            RenderTextCell(row, 0, log.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));

            // The category cell is built inline as a chip rather than through RenderTextCell. Its
            // sequence 1 sits between the text cells' region numbers 0 and 3.
            row.OpenComponent<MudTd>(1);
            row.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudChip<string>>(0);
                cell.AddComponentParameter(1, "Color", (Color?)Color.Default);
                cell.AddComponentParameter(2, "Size", (Size?)Size.Small);
                cell.AddAttribute(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, log.Category)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            RenderTextCell(row, 3, log.Action);
            // Shows the first non-null of the e-mail and the user id, or the literal "System" if
            // both are null.
            RenderTextCell(row, 4, log.ActorEmail ?? log.ActorUserId ?? "System");
            // For example, TargetType "Role" with TargetId "7" gives "Role:7". A null TargetId
            // still gives "Role:", because concatenating null adds nothing. A null TargetType
            // gives a dash.
            RenderTextCell(row, 5, log.TargetType != null ? log.TargetType + ":" + log.TargetId : "—");
            RenderTextCell(row, 6, log.IpAddress, muted: true);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(17);
        builder.AddComponentParameter(18, "Row", true);
        builder.AddComponentParameter(19, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(20, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(21, "Class", "mt-3");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudText>(0);
            pager.AddComponentParameter(1, "Typo", Typo.caption);
            pager.AddComponentParameter(2, "Color", Color.Default);
            pager.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
                text.AddContent(0, $"Page {result.Page} of {result.TotalPages} ({result.TotalCount} total)")));
            pager.CloseComponent();

            pager.OpenComponent<MudStack>(4);
            pager.AddComponentParameter(5, "Row", true);
            pager.AddComponentParameter(6, "Spacing", 1);
            pager.AddAttribute(7, "ChildContent", (RenderFragment)(buttons =>
            {
                // Previous is disabled on page 1 or below. Next is disabled once Page reaches
                // TotalPages, which also covers a TotalPages of 0 or 1.
                RenderPagerButton(buttons, 0, PrevPage, result.Page <= 1, "StartIcon", Icons.Material.Filled.ChevronLeft, Loc["Previous"]);
                RenderPagerButton(buttons, 1, NextPage, result.Page >= result.TotalPages, "EndIcon", Icons.Material.Filled.ChevronRight, Loc["Next"]);
            }));
            pager.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderHeaderCell(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, title)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Color is set to Color.Default only when muted is true; otherwise MudText's own default
    /// applies. A null value renders as empty content.
    /// </summary>
    private static void RenderTextCell(RenderTreeBuilder builder, int sequence, string? value, bool muted = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(0);
            cell.AddComponentParameter(1, "Typo", Typo.caption);
            if (muted)
            {
                cell.AddComponentParameter(2, "Color", Color.Default);
            }
            cell.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// iconParameter names the MudButton parameter that receives the icon, so Previous puts its
    /// chevron at the start and Next puts its chevron at the end.
    /// </summary>
    private void RenderPagerButton(RenderTreeBuilder builder, int sequence, Func<Task> onClick, bool disabled, string iconParameter, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Default);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(5, "Disabled", disabled);
        builder.AddComponentParameter(6, iconParameter, icon);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The first render can happen while this await is pending, and that is when the null _result
    /// shows the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadLogs();
    }

    private async Task LoadLogs()
    {
        // Empty strings become null so the query carries no filter for them. The page size is
        // fixed at 50.
        var query = new ListAuditLogsQuery(
            Category: string.IsNullOrEmpty(_selectedCategory) ? null : _selectedCategory,
            SearchTerm: string.IsNullOrEmpty(_searchTerm) ? null : _searchTerm,
            Page: _page,
            PageSize: 50);
        _result = await Sender.Send(query);
    }

    private async Task PrevPage()
    {
        // The guard keeps the page at 1 or above. The reload still runs even when the page is
        // already 1.
        if (_page > 1) _page--;
        await LoadLogs();
    }

    private async Task NextPage()
    {
        // Nothing here caps the value. Only the Next button, disabled on the last page, keeps it
        // within TotalPages.
        _page++;
        await LoadLogs();
    }
}
