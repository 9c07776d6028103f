/*
 * Renders the operational-alert page as a hand-written render tree, reading alerts from
 * OpsAlertService and sending user actions back to it. OnInitialized subscribes to the service's
 * change event and loads a snapshot into _notifications. After that, every reload comes through
 * OnAlertsChanged, which re-renders on the component's dispatcher. The three filter controls only
 * set fields, and FilteredNotifications applies those fields on every read; that result feeds both
 * the empty-state check and the card list. The mark and dismiss handlers only call the service,
 * and Dispose removes the handler that OnInitialized attached.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BradeTro.Web.Services.OpsAlerts;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Notifications;

/// <summary>
/// The page is reachable at /notifications, and only for users who satisfy the "UserOrAbove"
/// authorization policy.
/// </summary>
[Authorize(Policy = "UserOrAbove")]
[Route("/notifications")]
public class NotificationsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Both services are set by dependency injection before OnInitialized runs, so the null!
    /// defaults are not read by the methods below.
    /// </summary>
    [Inject] private Services.Portal.ILocalizationService Loc { get; set; } = null!;
    [Inject] private OpsAlertService NotificationSvc { get; set; } = null!;

    /// <summary>
    /// Snapshot from the last RefreshNotifications call, with no filters applied. The header
    /// buttons test this full list, while the body uses FilteredNotifications.
    /// </summary>
    private List<OpsAlert> _notifications = new();
    /// <summary>
    /// Null means no type filter. The clearable Type select sets this field, and clearing the
    /// select puts it back to null.
    /// </summary>
    private OpsAlertType? _filterType;
    private OpsAlertSeverity? _filterSeverity;
    /// <summary>
    /// When true, read alerts are hidden. The toggle button sets it, and the empty-state text
    /// depends on it.
    /// </summary>
    private bool _showUnreadOnly = false;

    /// <summary>
    /// SVG inner markup passed to MudBlazor Icon parameters. The toggle button shows UnreadOnlyIcon
    /// while checked and ShowAllIcon while unchecked.
    /// </summary>
    private const string UnreadOnlyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M22,8.98V18c0,1.1-0.9,2-2,2H4c-1.1,0-2-0.9-2-2V6c0-1.1,0.9-2,2-2h10.1C14.04,4.32,14,4.66,14,5 c0,1.48,0.65,2.79,1.67,3.71L12,11L4,6v2l8,5l5.3-3.32C17.84,9.88,18.4,10,19,10C20.13,10,21.16,9.61,22,8.98z M16,5 c0,1.66,1.34,3,3,3s3-1.34,3-3s-1.34-3-3-3S16,3.34,16,5z\"/></g>";
    private const string ShowAllIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/><path d=\"M12,19c0-3.87,3.13-7,7-7c1.08,0,2.09,0.25,3,0.68V6c0-1.1-0.9-2-2-2H4C2.9,4,2,4.9,2,6v12c0,1.1,0.9,2,2,2h8.08 C12.03,19.67,12,19.34,12,19z M4,6l8,5l8-5v2l-8,5L4,8V6z M17.34,22l-3.54-3.54l1.41-1.41l2.12,2.12l4.24-4.24L23,16.34L17.34,22z\"/></g>";
    private const string EmptyStateIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 22c1.1 0 2-.9 2-2h-4c0 1.1.9 2 2 2zm6-6v-5c0-3.07-1.63-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.64 5.36 6 7.92 6 11v5l-2 2v1h16v-1l-2-2zm-2 1H8v-6c0-2.48 1.51-4.5 4-4.5s4 2.02 4 4.5v6z\"/>";
    private const string JobViewIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,4H4C2.89,4,2,4.9,2,6v12c0,1.1,0.89,2,2,2h16c1.1,0,2-0.9,2-2V6C22,4.9,21.11,4,20,4z M20,18H4V8h16V18z M18,17h-6v-2 h6V17z M7.5,17l-1.41-1.41L8.67,13l-2.59-2.59L7.5,9l4,4L7.5,17z\"/></g>";

    /// <summary>
    /// Filters are combined with AND, and each is skipped while it is unset. For example, type
    /// Backup with severity Error and unread-only keeps just unread Backup errors. The query is
    /// deferred, so it is rebuilt from _notifications and the current filter fields on every read.
    /// </summary>
    private IEnumerable<OpsAlert> FilteredNotifications
    {
        get
        {
            var filtered = _notifications.AsEnumerable();

            if (_filterType.HasValue)
                filtered = filtered.Where(n => n.Type == _filterType.Value);

            if (_filterSeverity.HasValue)
                filtered = filtered.Where(n => n.Severity == _filterSeverity.Value);

            if (_showUnreadOnly)
                filtered = filtered.Where(n => !n.IsRead);

            // Newest first by Timestamp. OrderByDescending is stable, so alerts with equal
            // timestamps keep their order from the service list.
            return filtered.OrderByDescending(n => n.Timestamp);
        }
    }

    protected override void OnInitialized()
    {
        // Subscribing before the first load means any change raised after this point also triggers
        // a reload.
        NotificationSvc.OnAlertsChanged += OnAlertsChanged;
        RefreshNotifications();
    }

    private void OnAlertsChanged()
    {
        // The event may be raised outside the component's dispatcher. InvokeAsync runs the reload
        // and render there, where StateHasChanged is allowed.
        InvokeAsync(() =>
        {
            RefreshNotifications();
            // This is needed because the call does not come from a UI event callback, so Blazor
            // would not re-render on its own.
            StateHasChanged();
        });
    }

    private void RefreshNotifications()
    {
        // This replaces the whole list reference. Filters are reapplied at render time, so the
        // filter state survives a reload.
        _notifications = NotificationSvc.GetAll();
    }

    /// <summary>
    /// None of these four handlers touch _notifications. That list is reloaded only in
    /// OnInitialized and OnAlertsChanged, so a change shows up in the list once the service raises
    /// OnAlertsChanged.
    /// </summary>
    private void MarkRead(Guid id)
    {
        NotificationSvc.MarkAsRead(id);
    }

    private void MarkAllRead()
    {
        NotificationSvc.MarkAllAsRead();
    }

    private void DismissNotification(Guid id)
    {
        NotificationSvc.Dismiss(id);
    }

    private void ClearAll()
    {
        NotificationSvc.DismissAll();
    }

    /// <summary>
    /// Picks the largest fitting unit and truncates toward zero. For example, 45.9 minutes gives
    /// "45" plus the MinutesAgo text, 90 minutes gives "1" plus HoursAgo, and 30 hours gives "1"
    /// plus DaysAgo. A timestamp in the future has a negative difference, which falls under one
    /// minute and shows JustNow.
    /// </summary>
    private string GetRelativeTime(DateTime timestamp)
    {
        var diff = DateTime.UtcNow - timestamp;

        if (diff.TotalMinutes < 1)
            return Loc["JustNow"];
        if (diff.TotalMinutes < 60)
            return $"{(int)diff.TotalMinutes}{Loc["MinutesAgo"]}";
        if (diff.TotalHours < 24)
            return $"{(int)diff.TotalHours}{Loc["HoursAgo"]}";
        if (diff.TotalDays < 7)
            return $"{(int)diff.TotalDays}{Loc["DaysAgo"]}";

        // From seven days on, an absolute date and time is shown instead, using the culture's
        // formatting of the same timestamp value.
        return timestamp.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Returns the first "/admin/jobs/" followed by digits found anywhere in the message, as a
    /// relative path for the button link. For example, "Install failed, see /admin/jobs/42 for
    /// details" gives "/admin/jobs/42", while "/admin/jobs/abc" gives null. Null or blank messages
    /// return null before the regex runs.
    /// </summary>
    private static string? ExtractJobUrl(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        var match = System.Text.RegularExpressions.Regex.Match(message, @"/admin/jobs/\d+");
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Sequence numbers are constants tied to each call site, so the render diff can match frames
    /// between renders. Each nested RenderFragment lambda starts its own numbering at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", TextFragment(Loc["Notifications"]));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "window-page");

        RenderHeader(builder);
        builder.AddMarkupContent(5, "\n\n    ");
        RenderFilters(builder);

        // FilteredNotifications is evaluated here and again in RenderNotificationList. The empty
        // state also appears when alerts exist but the filters hide them all.
        if (!FilteredNotifications.Any())
            RenderEmptyState(builder);
        else
            RenderNotificationList(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Title on the left and bulk actions on the right, through SpaceBetween in a row stack.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(10);
        builder.AddComponentParameter(11, "Row", true);
        builder.AddComponentParameter(12, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(13, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(14, "Class", "mb-4");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(0);
            header.AddComponentParameter(1, "Typo", Typo.h3);
            header.AddAttribute(2, "ChildContent", TextFragment(Loc["Notifications"]));
            header.CloseComponent();
            header.AddMarkupContent(3, "\n        ");
            header.OpenComponent<MudStack>(4);
            header.AddComponentParameter(5, "Row", true);
            header.AddComponentParameter(6, "Spacing", 2);
            header.AddAttribute(7, "ChildContent", (RenderFragment)(actions =>
            {
                // The bulk buttons are hidden only when the unfiltered list is empty. If any
                // alerts exist, they stay visible even when the filters show nothing.
                if (!_notifications.Any())
                    return;

                actions.OpenComponent<MudButton>(0);
                actions.AddComponentParameter(1, "Variant", Variant.Text);
                actions.AddComponentParameter(2, "Color", Color.Primary);
                actions.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAllRead));
                // Mark-all is disabled when no alert in the full list is unread. Clear-all has no
                // such check.
                actions.AddComponentParameter(4, "Disabled", !_notifications.Any(n => !n.IsRead));
                actions.AddAttribute(5, "ChildContent", TextFragment(Loc["MarkAllReadBtn"]));
                actions.CloseComponent();
                actions.AddMarkupContent(6, "\n                ");
                actions.OpenComponent<MudButton>(7);
                actions.AddComponentParameter(8, "Variant", Variant.Text);
                actions.AddComponentParameter(9, "Color", Color.Error);
                actions.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAll));
                actions.AddAttribute(11, "ChildContent", TextFragment(Loc["ClearAll"]));
                actions.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each control writes its own filter field through a callback created with this component as
    /// receiver. Blazor therefore re-renders after the change, and FilteredNotifications is
    /// recomputed.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(20);
        builder.AddComponentParameter(21, "Row", true);
        builder.AddComponentParameter(22, "Spacing", 2);
        builder.AddComponentParameter(23, "Class", "mb-4");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(filters =>
        {
            filters.OpenComponent<MudSelect<OpsAlertType?>>(0);
            filters.AddComponentParameter(1, "Variant", Variant.Outlined);
            filters.AddComponentParameter(2, "Label", Loc["Type"]);
            filters.AddComponentParameter(3, "Clearable", true);
            filters.AddComponentParameter(4, "Style", "min-width: 150px;");
            filters.AddComponentParameter(5, "Value", _filterType);
            // The nullable item type lets Clearable push null back into _filterType, which
            // switches the filter off.
            filters.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<OpsAlertType?>(this, value => _filterType = value));
            filters.AddAttribute(7, "ChildContent", SelectItems<OpsAlertType?>(
                (OpsAlertType.System, Loc["OpsAlertTypeSystem"]),
                (OpsAlertType.Security, Loc["OpsAlertTypeSecurity"]),
                (OpsAlertType.Update, Loc["Update"]),
                (OpsAlertType.App, Loc["OpsAlertTypeApp"]),
                (OpsAlertType.Storage, Loc["OpsAlertTypeStorage"]),
                (OpsAlertType.Backup, Loc["OpsAlertTypeBackup"]),
                (OpsAlertType.Container, Loc["OpsAlertTypeContainer"])));
            filters.CloseComponent();
            filters.AddMarkupContent(8, "\n        ");

            filters.OpenComponent<MudSelect<OpsAlertSeverity?>>(9);
            filters.AddComponentParameter(10, "Variant", Variant.Outlined);
            filters.AddComponentParameter(11, "Label", Loc["Severity"]);
            filters.AddComponentParameter(12, "Clearable", true);
            filters.AddComponentParameter(13, "Style", "min-width: 150px;");
            filters.AddComponentParameter(14, "Value", _filterSeverity);
            filters.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<OpsAlertSeverity?>(this, value => _filterSeverity = value));
            filters.AddAttribute(16, "ChildContent", SelectItems<OpsAlertSeverity?>(
                (OpsAlertSeverity.Info, Loc["OpsAlertSeverityInfo"]),
                (OpsAlertSeverity.Warning, Loc["OpsAlertSeverityWarning"]),
                (OpsAlertSeverity.Error, Loc["OpsAlertSeverityError"]),
                (OpsAlertSeverity.Success, Loc["OpsAlertSeveritySuccess"])));
            filters.CloseComponent();
            filters.AddMarkupContent(17, "\n        ");

            filters.OpenComponent<MudToggleIconButton>(18);
            filters.AddComponentParameter(19, "T", "bool");
            filters.AddComponentParameter(20, "ToggledIcon", UnreadOnlyIcon);
            filters.AddComponentParameter(21, "Icon", ShowAllIcon);
            filters.AddComponentParameter(22, "Color", Color.Primary);
            // The tooltip names the action a click would perform: "show all" while unread-only is
            // on, and "show unread only" while it is off.
            filters.AddComponentParameter(23, "Title", _showUnreadOnly ? Loc["ShowAll"] : Loc["ShowUnreadOnly"]);
            filters.AddComponentParameter(24, "Toggled", _showUnreadOnly);
            filters.AddComponentParameter(25, "ToggledChanged", EventCallback.Factory.Create<bool>(this, value => _showUnreadOnly = value));
            filters.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shown whenever the filtered view is empty, whatever the reason.
    /// </summary>
    private void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(30);
        builder.AddComponentParameter(31, "Elevation", 2);
        builder.AddComponentParameter(32, "Class", "pa-8");
        builder.AddComponentParameter(33, "Style", "text-align: center;");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudIcon>(0);
            paper.AddComponentParameter(1, "Icon", EmptyStateIcon);
            paper.AddComponentParameter(2, "Size", Size.Large);
            paper.AddComponentParameter(3, "Color", Color.Default);
            paper.CloseComponent();
            paper.AddMarkupContent(4, "\n            ");
            paper.OpenComponent<MudText>(5);
            paper.AddComponentParameter(6, "Typo", Typo.h6);
            paper.AddComponentParameter(7, "Color", Color.Default);
            paper.AddComponentParameter(8, "Class", "mt-2");
            // The heading depends only on the unread toggle, not on the type or severity filters.
            // The AllCaughtUp line below is always shown.
            paper.AddAttribute(9, "ChildContent", TextFragment(_showUnreadOnly ? Loc["NoUnreadNotifications"] : Loc["NoNotifications"]));
            paper.CloseComponent();
            paper.AddMarkupContent(10, "\n            ");
            paper.OpenComponent<MudText>(11);
            paper.AddComponentParameter(12, "Typo", Typo.body2);
            paper.AddComponentParameter(13, "Color", Color.Default);
            paper.AddAttribute(14, "ChildContent", TextFragment(Loc["AllCaughtUp"]));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// All cards go into one vertical stack in FilteredNotifications order, so newest is on top.
    /// </summary>
    private void RenderNotificationList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(40);
        builder.AddComponentParameter(41, "Spacing", 2);
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(list =>
        {
            // Every card reuses the same sequence numbers, which is how Blazor expects the body of
            // a loop to be emitted.
            foreach (var notification in FilteredNotifications)
                RenderNotification(list, notification);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each card has a severity-colored avatar showing the type icon, with the body stack beside
    /// it. The flex and min-width settings let long text shrink within the row instead of widening
    /// it.
    /// </summary>
    private void RenderNotification(RenderTreeBuilder builder, OpsAlert notification)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-3");
        // A left accent border marks unread alerts. Read alerts get an empty style.
        builder.AddComponentParameter(3, "Style", !notification.IsRead ? "border-left: 3px solid var(--mud-palette-primary);" : "");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudStack>(0);
            card.AddComponentParameter(1, "Row", true);
            card.AddComponentParameter(2, "Spacing", 3);
            card.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Start);
            card.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudAvatar>(0);
                // The avatar color and icon come from the service's static helpers, keyed by
                // severity and by type.
                row.AddComponentParameter(1, "Color", OpsAlertService.GetSeverityColor(notification.Severity));
                row.AddComponentParameter(2, "Size", Size.Medium);
                row.AddComponentParameter(3, "Variant", Variant.Filled);
                row.AddAttribute(4, "ChildContent", (RenderFragment)(avatar =>
                {
                    avatar.OpenComponent<MudIcon>(0);
                    avatar.AddComponentParameter(1, "Icon", OpsAlertService.GetTypeIcon(notification.Type));
                    avatar.AddComponentParameter(2, "Size", Size.Small);
                    avatar.CloseComponent();
                }));
                row.CloseComponent();
                row.AddMarkupContent(5, "\n                        ");
                row.OpenComponent<MudStack>(6);
                row.AddComponentParameter(7, "Spacing", 1);
                row.AddComponentParameter(8, "Style", "flex: 1; min-width: 0;");
                row.AddAttribute(9, "ChildContent", (RenderFragment)(body => RenderNotificationBody(body, notification)));
                row.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The body is built in this order: a title row with a type chip and relative time, then the
    /// message, then an optional job link, then the per-alert actions.
    /// </summary>
    private void RenderNotificationBody(RenderTreeBuilder body, OpsAlert notification)
    {
        body.OpenComponent<MudStack>(0);
        body.AddComponentParameter(1, "Row", true);
        body.AddComponentParameter(2, "Justify", (Justify?)Justify.SpaceBetween);
        body.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        body.AddAttribute(4, "ChildContent", (RenderFragment)(titleRow =>
        {
            titleRow.OpenComponent<MudStack>(0);
            titleRow.AddComponentParameter(1, "Row", true);
            titleRow.AddComponentParameter(2, "Spacing", 2);
            titleRow.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
            titleRow.AddAttribute(4, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(0);
                title.AddComponentParameter(1, "Typo", Typo.subtitle1);
                // Unread titles are bold (600) and read titles are normal weight (400), matching
                // the border accent on the card.
                title.AddComponentParameter(2, "Style", "font-weight:" + (notification.IsRead ? "400" : "600"));
                title.AddAttribute(3, "ChildContent", TextFragment(notification.Title));
                title.CloseComponent();
                title.AddMarkupContent(4, "\n                                    ");
                title.OpenComponent<MudChip<OpsAlertType>>(5);
                title.AddComponentParameter(6, "Size", (Size?)Size.Small);
                title.AddComponentParameter(7, "Color", (Color?)OpsAlertService.GetSeverityColor(notification.Severity));
                title.AddComponentParameter(8, "Variant", (Variant?)Variant.Text);
                title.AddAttribute(9, "ChildContent", TextFragment(OpsAlertService.GetTypeLabel(notification.Type)));
                title.CloseComponent();
            }));
            titleRow.CloseComponent();
            titleRow.AddMarkupContent(5, "\n                                ");
            titleRow.OpenComponent<MudText>(6);
            titleRow.AddComponentParameter(7, "Typo", Typo.caption);
            titleRow.AddComponentParameter(8, "Color", Color.Default);
            titleRow.AddAttribute(9, "ChildContent", TextFragment(GetRelativeTime(notification.Timestamp)));
            titleRow.CloseComponent();
        }));
        body.CloseComponent();
        body.AddMarkupContent(5, "\n                            ");

        body.OpenComponent<MudText>(6);
        body.AddComponentParameter(7, "Typo", Typo.body2);
        body.AddComponentParameter(8, "Color", Color.Default);
        // The message is added as plain text, so pre-wrap is what keeps its line breaks and
        // repeated spaces visible.
        body.AddComponentParameter(9, "Style", "white-space: pre-wrap;");
        body.AddAttribute(10, "ChildContent", TextFragment(notification.Message));
        body.CloseComponent();

        // The job button appears only when the message contains a job path. Its Href is that
        // relative path, for example "/admin/jobs/42".
        var jobUrl = ExtractJobUrl(notification.Message);
        if (jobUrl != null)
        {
            body.OpenComponent<MudButton>(11);
            body.AddComponentParameter(12, "Variant", Variant.Outlined);
            body.AddComponentParameter(13, "Size", Size.Small);
            body.AddComponentParameter(14, "Color", Color.Primary);
            body.AddComponentParameter(15, "Href", jobUrl);
            body.AddComponentParameter(16, "StartIcon", JobViewIcon);
            body.AddComponentParameter(17, "Class", "mt-1");
            body.AddAttribute(18, "ChildContent", TextFragment(Loc["InstallJobView"]));
            body.CloseComponent();
        }

        body.OpenComponent<MudStack>(19);
        body.AddComponentParameter(20, "Row", true);
        body.AddComponentParameter(21, "Spacing", 1);
        body.AddComponentParameter(22, "Class", "mt-1");
        body.AddAttribute(23, "ChildContent", (RenderFragment)(actions =>
        {
            // Mark-read is offered only on unread alerts. Dismiss is always offered.
            if (!notification.IsRead)
            {
                actions.OpenComponent<MudButton>(0);
                actions.AddComponentParameter(1, "Variant", Variant.Text);
                actions.AddComponentParameter(2, "Size", Size.Small);
                actions.AddComponentParameter(3, "Color", Color.Primary);
                // The closure captures this iteration's notification, so each button acts on its
                // own Id.
                actions.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkRead(notification.Id)));
                actions.AddAttribute(5, "ChildContent", TextFragment(Loc["MarkRead"]));
                actions.CloseComponent();
            }

            actions.OpenComponent<MudButton>(6);
            actions.AddComponentParameter(7, "Variant", Variant.Text);
            actions.AddComponentParameter(8, "Size", Size.Small);
            actions.AddComponentParameter(9, "Color", Color.Error);
            actions.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissNotification(notification.Id)));
            actions.AddAttribute(11, "ChildContent", TextFragment(Loc["Dismiss"]));
            actions.CloseComponent();
        }));
        body.CloseComponent();
    }

    /// <summary>
    /// AddContent writes a text node, so markup in alert titles or messages is shown literally
    /// instead of being interpreted.
    /// </summary>
    private static RenderFragment TextFragment(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Builds the option list for a MudSelect from (value, label) pairs, in the order given. The
    /// value type T matches the select's nullable enum, so each item's value binds back to the
    /// select.
    /// </summary>
    private static RenderFragment SelectItems<T>(params (T Value, string Label)[] items) => builder =>
    {
        for (var i = 0; i < items.Length; i++)
        {
            // Whitespace markup goes only between items, never before the first. The loop reuses
            // sequence numbers 0–3 for each item.
            if (i > 0)
                builder.AddMarkupContent(0, "\n            ");

            builder.OpenComponent<MudSelectItem<T>>(1);
            builder.AddComponentParameter(2, "Value", items[i].Value);
            builder.AddAttribute(3, "ChildContent", TextFragment(items[i].Label));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Removes the handler attached in OnInitialized. Otherwise the service's event would keep a
    /// reference to this page and keep calling OnAlertsChanged after the page is gone.
    /// </summary>
    public void Dispose()
    {
        NotificationSvc.OnAlertsChanged -= OnAlertsChanged;
    }
}
